/*
 * Serves content-addressed command payloads from a local disk cache while incoming commands are
 * being handed over. A "cache" command carries a 20-byte checksum followed by JSON for the real
 * command. If a file named after the checksum exists, its bytes become the command's data and it
 * is queued at once. Otherwise a request for data is sent and the command is held until an
 * "fcache" reply delivers the bytes, which are also written to disk. Commands arriving during that
 * wait are kept in order behind it. Done flushes pending skip counts and trims the cache on a
 * background thread.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using IO = System.IO;

namespace VRSketch4 {
    public class EarlyCache {

        /// <summary>
        /// Checksum bytes turn into 40 hex characters, which form the cache filename.
        /// </summary>
        const int CHECKSUM_LENGTH = 20;
        public delegate void DataSender(object obj);
        private DataSender data_sender;
        Queue<MoreWaiting> more_waiting_in_queue = new Queue<MoreWaiting>();
        /// <summary>
        /// A null cmd means nothing is waiting for data. Th_Enqueue uses this to choose its branch.
        /// </summary>
        MoreWaiting waiting_for_cache_data;
        int skip_count;
        string cache_dir;
        DateTime utc_start_time;

        /// <summary>
        /// Outgoing requests all use cmd "fcache". The constructor sends a KCacheReqGet with get
        /// left at 0.
        /// </summary>
        [Serializable] public class KCacheReqSkip { public int skip; public string cmd = "fcache"; }
        [Serializable] public class KCacheReqGet { public int get; public string cmd = "fcache"; }
        [Serializable] public class KCacheReqSkipGet { public int skip; public int get; public string cmd = "fcache"; }

        private struct MoreWaiting {
            public QCommand cmd;
            public string wait_hash;
        }

        public EarlyCache(DataSender data_sender) {
            cache_dir = IO.Path.Combine(Application.persistentDataPath, "lcache");
            if (!IO.Directory.Exists(cache_dir)) IO.Directory.CreateDirectory(cache_dir);
            this.data_sender = data_sender;
            data_sender(new KCacheReqGet());
            utc_start_time = DateTime.UtcNow;
        }

        /// <summary>
        /// On return, command is replaced by the command decoded from the JSON after the checksum.
        /// wait_hash is null on a cache hit, or the hash whose data was requested.
        /// </summary>
        void ReplyToIncomingCacheMessageMessage(ref QCommand command, out string wait_hash) {
            if (command._rawdata.Length < CHECKSUM_LENGTH) throw new Exception("'cache' command too short");

            string hash = Checksum2Hash(command._rawdata);
            string cmd_json = Encoding.UTF8.GetString(command._rawdata, CHECKSUM_LENGTH, command._rawdata.Length - CHECKSUM_LENGTH);
            command = new QCommand();
            GenericThreadConnection.FromJsonOverwrite(cmd_json, command);

            if (TryLoadFromCache(hash, out command._rawdata)) {
                wait_hash = null;
                skip_count++;
                // Hits are reported in batches: every 16 consecutive hits send one skip message.
                if (skip_count >= 16) {
                    data_sender(new KCacheReqSkip() { skip = skip_count });
                    skip_count = 0;
                }
            } else {
                wait_hash = hash;
                // Pending hits ride along with the request. For example, three hits then a miss
                // sends {skip=3, get=1}.
                data_sender(
                    skip_count <= 0
                        ? (object)new KCacheReqGet { get = 1 }
                        : (object)new KCacheReqSkipGet { skip = skip_count, get = 1 }
                );
                skip_count = 0;
            }
        }

        public void Th_Enqueue(QCommand command, BoundedSizeQueue<QCommand> in_queue) {
            if (waiting_for_cache_data.cmd == null) {
                string wait_hash = null;
                if (command.cmd == "cache") {
                    ReplyToIncomingCacheMessageMessage(ref command, out wait_hash);
                } else if (command.cmd == "fcache") {
                    throw new Exception("not expecting a 'fcache' message at this point");
                }
                // A miss is held back rather than queued, so later commands cannot overtake it.
                if (wait_hash != null) {
                    waiting_for_cache_data.wait_hash = wait_hash;
                    waiting_for_cache_data.cmd = command;
                } else {
                    in_queue.LockEnqueue(command);
                }
            } else {
                if (command.cmd == "fcache") {
                    var tmp = waiting_for_cache_data.cmd;
                    waiting_for_cache_data.cmd = null;
                    tmp._rawdata = command._rawdata;
                    in_queue.LockEnqueue(tmp);
                    WriteCache(waiting_for_cache_data.wait_hash, command._rawdata);
                    // Held commands with no hash are released in arrival order. The first one with
                    // a hash becomes the new waiting entry; its data request was already sent when
                    // it arrived.
                    while (more_waiting_in_queue.Count > 0) {
                        var next_waiting = more_waiting_in_queue.Dequeue();
                        if (next_waiting.wait_hash != null) {
                            waiting_for_cache_data = next_waiting;
                            break;
                        }
                        in_queue.LockEnqueue(next_waiting.cmd);
                    }
                } else if (command.cmd == "cache") {
                    string wait_hash; ReplyToIncomingCacheMessageMessage(ref command, out wait_hash);
                    more_waiting_in_queue.Enqueue(new MoreWaiting { wait_hash = wait_hash, cmd = command });
                } else {
                    more_waiting_in_queue.Enqueue(new MoreWaiting { wait_hash = null, cmd = command });
                }
            }
        }

        public void Done() {
            // Done must only be called when no command is still waiting for data.
            if (waiting_for_cache_data.cmd != null) throw new Exception("'cache': unexpected waiting_for_cache_data");
            if (skip_count > 0) {
                data_sender(new KCacheReqSkip() { skip = skip_count });
                skip_count = 0;
            }
            BkgndThread.Start(Th_CleanupCache);
        }
        #region Cache Implementation

        private string Checksum2Hash(byte[] rawdata) {
            StringBuilder hash = new StringBuilder(CHECKSUM_LENGTH * 2);
            for (int i = 0; i < CHECKSUM_LENGTH; i++) hash.AppendFormat("{0:x2}", rawdata[i]);
            return hash.ToString();
        }
        private string GetCacheFilename(string hash) {
            return IO.Path.Combine(cache_dir, hash);
        }
        /// <summary>
        /// A file that exists but cannot be read is treated as a miss.
        /// </summary>
        private bool TryLoadFromCache(string hash, out byte[] data) {
            string filename = GetCacheFilename(hash);
            if (IO.File.Exists(filename)) {
                try {
                    data = IO.File.ReadAllBytes(filename);
                    return true;
                } catch { }
            }
            data = null; return false;
        }
        private void WriteCache(string hash, byte[] data) {
            string filename = GetCacheFilename(hash);
            try {
                if (IO.File.Exists(filename)) IO.File.Delete(filename);
                // The data is written under a '~' name and then renamed, so a partial write never
                // appears under the hash name. Failures are ignored and only cost a later miss.
                IO.File.WriteAllBytes(filename + '~', data);
                IO.File.Move(filename + '~', filename);
            } catch { }
        }
        private void Th_CleanupCache() {
            List<IO.FileInfo> files = new List<IO.FileInfo>(); long fullsize = 0;
            try {
                foreach (string filepath in IO.Directory.GetFiles(cache_dir)) {
                    try {
                        var fi = new IO.FileInfo(filepath); files.Add(fi); fullsize += fi.Length;
                    } catch { }
                }
            } catch { }
            // Trimming starts only above 128 MB. The least recently accessed files are deleted
            // first until the total drops below 120 MB.
            if (fullsize > 128 * 1000 * 1000) {
                files.Sort((fi1, fi2) => fi1.LastAccessTimeUtc.CompareTo(fi2.LastAccessTimeUtc));
                for (int i = 0; i < files.Count; i++) {
                    var fi = files[i];
                    // Because the list is sorted, once a file accessed during this run is reached,
                    // all remaining files are newer too, so none of them are deleted.
                    if (fi.LastAccessTimeUtc > utc_start_time) break;
                    fullsize -= fi.Length; try { IO.File.Delete(fi.FullName); } catch { }
                    if (fullsize < 120 * 1000 * 1000) break;
                }
            }
        }
        #endregion
    } // Earlycache
} // End VRSketch4
