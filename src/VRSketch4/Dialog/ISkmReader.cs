/*
 * Declares an internal reader that exposes directory names both as an untyped sequence and as
 * strings, lists files by directory index, and triggers thumbnail loading for pending entries.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog {
  interface ISkmReader {
    IEnumerable LoadAndWaitDirectoryNames();    
    IEnumerable<string> GetSkmDirNames();
    List<string> GetSkmFiles(int dirindex);
    void TriggerLoadThumbnails(List<MaterialSkmContent.PendingLoading> pending);
  }
}
