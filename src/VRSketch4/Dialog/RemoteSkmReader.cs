/*
 * Gets the .skm directory listing and file thumbnails over the network connection instead of the
 * file system. Requests are KSkmLoad messages: an empty name asks for the listing, and a file path
 * asks for that file's thumbnail. Replies arrive through CommandSkmLoaded, which either rebuilds
 * the static directory list and marks it valid, or hands bytes to the PendingLoading registered
 * for that path. State is static, so every instance sees the same listing until Initialize
 * invalidates it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog {
    public class RemoteSkmReader : ISkmReader {
        static bool all_skm_dirs_valid = false;
        static readonly Dictionary<string, MaterialSkmContent.PendingLoading> pendings = new Dictionary<string, MaterialSkmContent.PendingLoading>();
        public static void Initialize() {
            all_skm_dirs_valid = false;
        }

        /// <summary>
        /// Empty until a listing reply has arrived.
        /// </summary>
        public IEnumerable<string> GetSkmDirNames() {
            if (!all_skm_dirs_valid)
                return Array.Empty<string>();
            return all_skm_dirs.Select(skmd => GetFolderName(skmd.dirpath));
        }

        public List<string> GetSkmFiles(int dirindex) {
            var skmdir = all_skm_dirs[dirindex];
            // Rebuilds full paths; dirpath keeps its trailing separator, so plain concatenation is
            // enough.
            return skmdir.basenames.Select(basename => skmdir.dirpath + basename).ToList();
        }

        [Serializable]
        class KSkmLoad {
            public string name;
            public string cmd = "skm_load";
        }
        public IEnumerable LoadAndWaitDirectoryNames() {
            if (!all_skm_dirs_valid) {
                var msg = new KSkmLoad { name = "" };
                // If the request cannot be sent, the enumeration ends with the list still invalid.
                bool b = SceneLoader.Get<NetworkConn>().ExecuteDirectOperation(msg);
                if (!b)
                    yield break;
                // Waits, with no timeout, for CommandSkmLoaded to receive an empty name.
                while (!all_skm_dirs_valid)
                    yield return null;
            }
            Debug.Assert(all_skm_dirs != null);
        }

        public void TriggerLoadThumbnails(List<MaterialSkmContent.PendingLoading> pending) {
            foreach (var p in pending) {
                // Registered before sending so the reply can find it. A second request for the
                // same path replaces the earlier entry, which then never receives bytes.
                lock (pendings) {
                    pendings[p.filepath] = p;
                }
                var msg = new KSkmLoad { name = p.filepath };
                SceneLoader.Get<NetworkConn>().ExecuteDirectOperation(msg);
            }
        }


        static List<SkmDirectory> all_skm_dirs;

        static IEnumerable<string> DecodeLines(byte[] rawdata) {
            int startindex = 0, end;
            // Splits on '\n' and decodes each line as UTF-8. Text after the last newline is not
            // returned, so 'a\nb' yields only 'a'.
            while ((end = Array.IndexOf(rawdata, (byte)'\n', startindex)) >= 0) {
                yield return Encoding.UTF8.GetString(rawdata, startindex, end - startindex);
                startindex = end + 1;
            }
        }

        class SkmDirectory {
            internal string dirpath;
            internal List<string> basenames = new List<string>();
        }

        /// <summary>
        /// Splits after the last '/' or '\', keeping the separator in dirpath: '/x/y/a.skm' gives
        /// '/x/y/' and 'a.skm'. With no separator, dirpath is empty and basename is the whole path.
        /// </summary>
        static void SplitPath(string filepath, out string dirpath, out string basename) {
            int index = filepath.LastIndexOf('/');
            int x = filepath.LastIndexOf('\\');
            if (x > index)
                index = x;
            basename = filepath.Substring(index + 1);
            dirpath = filepath.Substring(0, index + 1);
        }

        static string GetFolderName(string dirpath) {
            // Trims trailing separators first, so '/x/y/' gives 'y'.
            SplitPath(dirpath.TrimEnd('/', '\\'), out string _, out string b);
            return b;
        }

        static void LoadSkmDirectories(byte[] rawdata) {
            SkmDirectory last_skmdir = null;
            string last_dirpath = null;
            all_skm_dirs = new List<SkmDirectory>();
            foreach (string filepath in DecodeLines(rawdata)) {
                SplitPath(filepath, out string dirpath, out string basename);
                // Only consecutive lines with the same directory are grouped; a directory that
                // reappears later gets a second entry.
                if (last_dirpath != dirpath) {
                    last_dirpath = dirpath;
                    last_skmdir = new SkmDirectory { dirpath = dirpath };
                    all_skm_dirs.Add(last_skmdir);
                }
                last_skmdir.basenames.Add(basename);
            }
            // Set only once the list is complete, which releases LoadAndWaitDirectoryNames.
            all_skm_dirs_valid = true;
        }

        public static void CommandSkmLoaded(QCommand command) {
            if (string.IsNullOrEmpty(command.name)) {
                LoadSkmDirectories(command._rawdata);
            }
            else {
                MaterialSkmContent.PendingLoading pend = null;
                // Removes the entry so each path receives its bytes once; replies with no
                // registered entry are ignored.
                lock (pendings) {
                    if (pendings.TryGetValue(command.name, out pend))
                        pendings.Remove(command.name);
                }
                if (pend != null) {
                    lock (pend) {
                        pend.bytes = command._rawdata;
                    }
                }
            }
        }

    }
}
