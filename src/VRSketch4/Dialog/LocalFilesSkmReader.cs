/*
 * Finds directories holding .skm files under configured root paths and reads the embedded
 * thumbnail PNG from each file, both away from the calling thread. Initialize stores the root
 * paths in static state. LoadAndWaitDirectoryNames must finish before GetSkmDirNames or
 * GetSkmFiles are called, because both read the list it fills, and GetSkmFiles takes an index into
 * that list. TriggerLoadThumbnails hands the bytes back through each PendingLoading, which the
 * consumer polls under the same lock.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog {
    public class LocalFilesSkmReader : ISkmReader {
        /// <summary>
        /// Root paths to search, shared by all instances; null means nothing is searched and the
        /// directory list comes back empty.
        /// </summary>
        static string[] skm_directories;

        /* For local files */
        public static void Initialize(string[] skm_directories) {
            LocalFilesSkmReader.skm_directories = skm_directories;
        }

        /// <summary>
        /// Filled by LoadAndWaitDirectoryNames with every searched directory that directly holds at
        /// least one .skm file, in the order they were reached: a parent comes before its
        /// subdirectories.
        /// </summary>
        List<string> all_skm_dirs;

        public IEnumerable<string> GetSkmDirNames() => all_skm_dirs.Select(Path.GetFileName);

        public List<string> GetSkmFiles(int dirindex) => ListSkmFiles(all_skm_dirs[dirindex]);

        // static members

        static List<string> ListSkmFiles(string directory) {
            // Matches the extension case-insensitively, so 'A.SKM' counts. Any failure reading the
            // directory, such as a missing folder or denied access, is swallowed and gives an
            // empty list.
            var result = new List<string>();
            try {
                foreach (string filename in Directory.GetFiles(directory))
                    if (filename.ToLower().EndsWith(".skm"))
                        result.Add(filename);
            }
            catch { }
            return result;
        }

        public IEnumerable LoadAndWaitDirectoryNames() {
            // 'all_skm_dirs' is a list of directories, but 'skm_directories' is the path of directories to search
            var bkgnd_thread = new BkgndThread.Compute<List<string>>(() => {
                var result = new List<string>();
                var found_dirs = new HashSet<string>();
                Action<string[]> search_rec = null;
                search_rec = (string[] directories) => {
                    foreach (string _directory in directories) {
                        // On Windows, backslashes become forward slashes, so the same folder
                        // spelled with either separator is recorded in one form and deduplicated
                        // by found_dirs.
                        string directory = Environment.OSVersion.Platform == PlatformID.Win32NT ? _directory.Replace('\\', '/') : _directory;
                        // Skips a directory already visited, whether it was listed twice among the
                        // roots or reached again from a parent root.
                        if (!found_dirs.Add(directory))
                            continue;
                        if (ListSkmFiles(directory).Count > 0)
                            result.Add(directory);
                        string[] subdirs;
                        try {
                            subdirs = Directory.GetDirectories(directory);
                        }
                        catch {
                            // An unreadable directory simply ends that branch of the recursion.
                            subdirs = Array.Empty<string>();
                        }
                        search_rec(subdirs);
                    }
                };
                if (skm_directories != null)
                    search_rec(skm_directories);
                return result;
            });
            // Yields null until the background computation answers, so the caller must drive the
            // enumeration to its end before all_skm_dirs is set.
            while (!bkgnd_thread.TryGetAnswer(out all_skm_dirs))
                yield return null;
        }

        public void TriggerLoadThumbnails(List<MaterialSkmContent.PendingLoading> pending) {
            var separate_loader = new BkgndThread.Dispatcher();
            separate_loader.Schedule(() => {
                foreach (var pend in pending) {
                    var ms = new MemoryStream();
                    try {
                        // Process-wide SharpZipLib setting for decoding entry names, set before
                        // each archive is opened.
                        ZipStrings.UseUnicode = true;
                        using (ZipFile zipFile = new ZipFile(pend.filepath)) {
                            // The entry name lookup ignores case.
                            int index = zipFile.FindEntry("doc_thumbnail.png", true);
                            var zipStream = zipFile.GetInputStream(index);
                            var buffer = new byte[16384];
                            while (true) {
                                int n = zipStream.Read(buffer, 0, buffer.Length);
                                if (n == 0)
                                    break;
                                ms.Write(buffer, 0, n);
                            }
                        }
                    }
                    catch (Exception e) {
                        Debug.LogWarning(e);
                        // On any failure the stream is emptied, so the pending entry still gets a
                        // non-null, empty array and its consumer stops waiting for it.
                        ms.SetLength(0);
                    }
                    // Pairs with the lock in MaterialSkmContent.LoadSkmFiles, which polls this
                    // field from another thread.
                    lock (pend) {
                        pend.bytes = ms.ToArray();
                    }
                }
            });
        }

    }
}
