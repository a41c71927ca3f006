/*
 * Views a cloud model: LoadRemoteModel hands this object to NetworkConn as its connection, starts
 * Download on a worker task, and opens the shared session. Download pushes bytes into 'incoming',
 * first from the cache and then from the HTTP response. NetworkConn's reader pulls them through
 * Receive, which blocks until bytes arrive. Shutdown, from any path, sets the shared
 * 'disconnected' flag, which stops the download loop, closes the link, and ends the stream so the
 * reader gets 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;
using VRSketch4;

namespace VRSketchCloud
{
    /* A cloud model: a model that SketchUp published on the cloud server, viewed (not edited) here.
     * Its URL is <base>/m/<hash>; a GET of it gives the model as the byte stream that SketchUp would
     * send (the wire protocol of GenericThreadConnection), which this object serves to NetworkConn as an
     * IBinaryConnection.  The bytes are kept in <persistentDataPath>/cloud_models/<hash> (".part" while
     * incomplete); a partial download goes on with "Range: bytes=<size>-".
     * The people viewing the same model share a session (SessionLink at <base>/cloudsession/m/<hash>):
     * their positions as binary messages, and the notes as text: {"cmd":"note"|"note_del","col":c,"f":[6 numbers]}.
     */
    public class CloudNetworking : MonoBehaviour, IBinaryConnection
    {
        /// <summary>
        /// A single HttpClient shared by every instance.
        /// </summary>
        static readonly HttpClient http = new HttpClient();

        readonly IncomingBytes incoming = new IncomingBytes();
        SessionLink link;
        /// <summary>
        /// Volatile because Shutdown writes it on the main thread while the download task reads it
        /// between chunks.
        /// </summary>
        volatile bool disconnected;
        bool told_no_sketchup;

        /// <summary>
        /// Null until the session's welcome message creates the MultiPlayer, and again after
        /// shutdown.
        /// </summary>
        public MultiPlayer multiplayer => link?.multiplayer;

        static string CacheFile(string hash)
        {
            string dir = Path.Combine(Application.persistentDataPath, "cloud_models");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, hash);
        }

        static string HashOf(string url)
        {
            return url.Substring(url.TrimEnd('/').LastIndexOf('/') + 1).TrimEnd('/');
        }

        public static bool IsValidRemoteModel(string base_url, string url)
        {
            string prefix = base_url.TrimEnd('/') + "/m/";
            return url.StartsWith(prefix) && url.Length > prefix.Length && url.IndexOf('/', prefix.Length) < 0;
        }

        public static bool TryGetCachedSize(string hash, out long size, out bool complete)
        {
            string file = CacheFile(hash);
            // A complete file takes priority; otherwise the ".part" size is reported, and an empty
            // or absent file counts as no cache.
            complete = File.Exists(file);
            if (!complete)
                file += ".part";
            size = File.Exists(file) ? new FileInfo(file).Length : 0;
            return size > 0;
        }

        public void LoadRemoteModel(string base_url, string url)
        {
            string hash = HashOf(url);
            SceneLoader.Get<NetworkConn>().AcceptedCloudConnection(this, this, false);
            // Runs off the main thread; Receive waits until this task adds bytes.
            Task.Run(() => Download(url, hash));

            link = new SessionLink(base_url, "cloudsession/m/" + hash, transform);
            // Binary messages arrive on the network thread, so they are moved to the main thread
            // before MultiPlayer is touched.
            link.on_binary = data => SceneLoader.OneShotEvent(() =>
            {
                if (multiplayer != null)
                    multiplayer.CloudPlayerPosition(data, unserialize_tools: true);
            });
            link.on_text = (msg, text) =>
            {
                if (msg.cmd == "note" || msg.cmd == "note_del")
                    CloudNote.MessageNote(GenericThreadConnection.FromJson<SCommand>(text));
            };
        }

        async Task Download(string url, string hash)
        {
            string file = CacheFile(hash), part = file + ".part";
            try
            {
                if (File.Exists(file))
                {
                    incoming.Add(File.ReadAllBytes(file));
                    return;
                }
                long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                // Cached partial bytes are queued first, so the reader still sees the stream from
                // its start. Then a Range request asks for the rest: having 1000 bytes sends
                // "bytes=1000-".
                if (have > 0)
                    incoming.Add(File.ReadAllBytes(part));

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                if (have > 0)
                    request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(have, null);
                using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    // A full 200 response would resend the start of the stream, duplicating bytes
                    // already queued.
                    if (have > 0 && response.StatusCode != System.Net.HttpStatusCode.PartialContent)
                        throw new IOException("the server did not continue the partial download");
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    using (var output = new FileStream(part, FileMode.Append))
                    {
                        var buffer = new byte[65536];
                        int n;
                        while (!disconnected && (n = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, n);
                            // The chunk is copied because the buffer is reused on the next read.
                            incoming.Add(buffer.AsSpan(0, n).ToArray());
                        }
                    }
                }
                // The file is renamed only after a full read; a stopped download stays ".part" to
                // be resumed later.
                if (!disconnected)
                    File.Move(part, file);
            }
            catch (Exception e)
            {
                Debug.LogWarning("cloud model download: " + e.Message);
                if (!disconnected)
                    NetworkConn.ReportGenericNetworkError();
                // Ends the byte stream, so the reader's Receive returns 0.
                Shutdown();
            }
        }

        public bool IsDisconnected()
        {
            return disconnected;
        }

        public void SendPositionUpdate()
        {
            // Nothing is sent until the welcome message has given this client an id.
            if (multiplayer != null && link.my_id >= 0 && multiplayer.TryGetPositionUpdate(out byte[] rawdata, true, false, out _))
                link.Send(link.WithMyId(rawdata));
        }

        public void CloudExecuteOperations(List<object> operations)
        {
            // Each operation goes out as its own JSON text message; without a link, nothing is
            // sent.
            foreach (var op in operations)
                link?.Send(JsonUtility.ToJson(op));
        }

        public void Shutdown()
        {
            // A second call does nothing; OnDestroy also calls it.
            if (disconnected)
                return;
            disconnected = true;
            link?.Shutdown();
            incoming.End();
        }

        void OnDestroy()
        {
            Shutdown();
        }

        int IBinaryConnection.Receive(byte[] input, int start, int stop)
        {
            return incoming.Receive(input, start, stop);
        }

        // what the app would send to SketchUp: a cloud model has no SketchUp behind it, so it goes nowhere
        void IBinaryConnection.SendAll(byte[] rawdata)
        {
            // Logged only on the first send, to avoid a message for every packet.
            if (!told_no_sketchup)
                Debug.Log("cloud model: no SketchUp receives the " + rawdata.Length + " bytes sent to it");
            told_no_sketchup = true;
        }
    }
}
