/*
 * Runs the warehouse page's model searches and suggestion queries, keeping one SearchResult per
 * query until ClearTemporaryStorage(). GetSearchResult returns a cached result, and each
 * QueryNextPage call on it asks for one more page. Public pages are fetched by HTTP through
 * GetBytes, which works on a pool thread and hands its outcome back through
 * SceneLoader.OneShotEvent. Private pages go to SketchUp, and CommandReply routes the reply to the
 * one waiting PrivateSearchResult. In both cases AddModels appends the models and calls the last
 * on_done. Thumbnails load separately per model and reach the model through SetThumbnail.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;

namespace VRSketch4.Dialog
{
    /* The model search of the warehouse page.  Public models come from the warehouse service of the
     * cloud server (NetworkConn.cloud_base_url):
     *   GET <base>/warehouse/suggest?q=<text>         text: one suggestion per line
     *   GET <base>/warehouse/search?q=<text>&page=<n>  JSON {"models":[{"id","name","author","size","thumbnail"}]}
     *                                                  (size in bytes, thumbnail: URL of a PNG/JPG, absolute or
     *                                                  from <base>); an empty page is the end
     * The private models (the user's own, listed by SketchUp) are asked with {"cmd":"private_warehouse",
     * "page":n} and come back as "private_warehouse_reply": id = page, names = [id, name, author, ...],
     * v = [size, ...], one per model.  Results stay in memory until ClearTemporaryStorage().
     */
    public static class WarehouseData
    {
        /// <summary>
        /// One client is shared by every request, both the pages and the thumbnails.
        /// </summary>
        static readonly HttpClient http = new HttpClient();
        /// <summary>
        /// The key is "W:" or "P:" followed by the query, so the same text has separate public and
        /// private results.
        /// </summary>
        static readonly Dictionary<string, SearchResult> results = new Dictionary<string, SearchResult>();
        /// <summary>
        /// GetBytes reads this when a request starts and compares it again when the reply is
        /// handled, so a reply is dropped if ClearTemporaryStorage ran in between.
        /// </summary>
        static int generation;      // replies of an older generation are dropped

        public class WarehouseModel
        {
            public string source;       // "warehouse", "private" or "component"
            public string id, name, author;
            public long model_size;
            public byte[] thumbnail_data;
            /// <summary>
            /// This is one-shot: SetThumbnail clears it before calling it.
            /// </summary>
            public Action thumbnail_ready_callback;

            /// <summary>
            /// The callback is taken and cleared before it is invoked, so a callback that installs
            /// a new one keeps it. A callback set after the data has arrived is never called from
            /// here, so the caller must also check thumbnail_data.
            /// </summary>
            internal void SetThumbnail(byte[] data)
            {
                thumbnail_data = data;
                var callback = thumbnail_ready_callback;
                thumbnail_ready_callback = null;
                callback?.Invoke();
            }
        }

        [Serializable] class JModel { public string id, name, author, thumbnail; public long size; }
        [Serializable] class JPage { public JModel[] models; }

        public class SearchResult
        {
            public readonly string query;
            /// <summary>
            /// A new array replaces this one on each page, so a caller holding the old array keeps
            /// a snapshot that does not change.
            /// </summary>
            public WarehouseModel[] models = new WarehouseModel[0];
            /// <summary>
            /// requested_pages minus got_pages is the number of pages in flight. Failed sets
            /// requested_pages back to got_pages, so the failed page is asked for again on the next
            /// call.
            /// </summary>
            public int requested_pages, got_pages;
            /// <summary>
            /// Each QueryNextPage call overwrites these, so only the latest caller hears about
            /// every page still pending.
            /// </summary>
            protected Action on_done, on_error;

            internal SearchResult(string query)
            {
                this.query = query;
            }

            public virtual void QueryNextPage(Action on_done, Action on_error)
            {
                this.on_done = on_done;
                this.on_error = on_error;
                // Pages are numbered from 0: the first call asks for page 0 and leaves
                // requested_pages at 1.
                int page = requested_pages++;
                string url = BaseUrl() + "search?q=" + Uri.EscapeDataString(query) + "&page=" + page;
                Get(url, text => GotPage(JsonUtility.FromJson<JPage>(text)), Failed);
            }

            void GotPage(JPage page)
            {
                var list = new List<WarehouseModel>();
                // A null 'models' counts as an empty page, and it still increments got_pages.
                foreach (var jm in page.models ?? new JModel[0])
                {
                    var mdl = new WarehouseModel { source = "warehouse", id = jm.id, name = jm.name, author = jm.author,
                                                   model_size = jm.size };
                    list.Add(mdl);
                    // A relative thumbnail such as "/t/a.png" becomes the base URL without its
                    // trailing '/' followed by "/t/a.png". Errors are ignored, so the model simply
                    // keeps thumbnail_data null.
                    if (!string.IsNullOrEmpty(jm.thumbnail))
                        GetBytes(jm.thumbnail.Contains("://") ? jm.thumbnail :
                                 SceneLoader.Get<NetworkConn>().cloud_base_url.TrimEnd('/') + "/" + jm.thumbnail.TrimStart('/'),
                                 mdl.SetThumbnail, _ => { });
                }
                AddModels(list);
            }

            /// <summary>
            /// Shared by the public and private searches: it appends the models, counts one more
            /// page received and reports to the current on_done.
            /// </summary>
            protected void AddModels(List<WarehouseModel> new_models)
            {
                var all = new List<WarehouseModel>(models);
                all.AddRange(new_models);
                models = all.ToArray();
                got_pages++;
                on_done?.Invoke();
            }

            protected void Failed(string error)
            {
                // Drops the claim on every page not yet received, so the next call asks again from
                // the first missing page.
                requested_pages = got_pages;
                Debug.LogWarning("warehouse: " + error);
                NetworkConn.ReportGenericNetworkError();
                on_error?.Invoke();
            }
        }

        public class PrivateSearchResult : SearchResult
        {
            /// <summary>
            /// Only one private page can wait at a time. A newer QueryNextPage on any
            /// PrivateSearchResult replaces this, and the older request's reply is then checked
            /// against the newer one.
            /// </summary>
            static PrivateSearchResult waiting;

            internal PrivateSearchResult(string query) : base(query) { }

            public override void QueryNextPage(Action on_done, Action on_error)
            {
                this.on_done = on_done;
                this.on_error = on_error;
                // The page number is requested_pages before the increment, so it uses the same
                // 0-based numbering as the public search.
                var msg = new KPrivateWarehouse { page = requested_pages };
                requested_pages++;
                waiting = this;
                // When the message is not sent, Failed runs later through OneShotEvent rather than
                // inside this call. It also sets requested_pages back.
                if (!SceneLoader.Get<NetworkConn>().ExecuteDirectOperation(msg))
                    SceneLoader.OneShotEvent(() => Failed("not connected to SketchUp"));
            }

            public static void CommandReply(QCommand command)
            {
                var result = waiting;
                // Only the next expected page is accepted: after pages 0 and 1 have arrived, only
                // id 2 is taken. Any other reply is ignored and leaves 'waiting' set.
                if (result == null || command.id != result.got_pages)
                    return;
                waiting = null;
                var list = new List<WarehouseModel>();
                var names = command.names ?? new string[0];
                // Names are read in groups of three, and an incomplete trailing group is dropped.
                // Model k takes its size from v[k], or 0 if v is missing or too short. For
                // example, 7 names give 2 models, sized from v[0] and v[1].
                for (int i = 0; i + 2 < names.Length; i += 3)
                    list.Add(new WarehouseModel
                    {
                        source = "private", id = names[i], name = names[i + 1], author = names[i + 2],
                        model_size = command.v != null && i / 3 < command.v.Length ? (long)command.v[i / 3] : 0,
                    });
                result.AddModels(list);
            }
        }

        [Serializable] class KPrivateWarehouse
        {
            public string cmd = "private_warehouse";
            public int page;
        }

        static string BaseUrl()
        {
            return SceneLoader.Get<NetworkConn>().cloud_base_url.TrimEnd('/') + "/warehouse/";
        }

        public static SearchResult GetSearchResult(string query, bool private_models)
        {
            string key = (private_models ? "P:" : "W:") + query;
            if (!results.TryGetValue(key, out var result))
                results[key] = result = private_models ? new PrivateSearchResult(query) : new SearchResult(query);
            return result;
        }

        // 'callback(error, text)' gets the suggestions, one per line, or the error message; from any thread
        public static void QuerySuggestions(string value, Action<bool, string> callback)
        {
            // An empty value is answered at once, in the calling thread, without a request.
            if (value == "")
            {
                callback(false, "");
                return;
            }
            Get(BaseUrl() + "suggest?q=" + Uri.EscapeDataString(value), text => callback(false, text),
                error => callback(true, error));
        }

        public static void ClearTemporaryStorage()
        {
            // SearchResult objects that callers still hold stay usable. The generation bump makes
            // replies still in flight for them get dropped.
            results.Clear();
            generation++;
        }

        // HTTP GET in the background; the answer is handled in the main thread
        static void Get(string url, Action<string> on_text, Action<string> on_error)
        {
            // The body is decoded as UTF-8.
            GetBytes(url, data => on_text(System.Text.Encoding.UTF8.GetString(data)), on_error);
        }

        static void GetBytes(string url, Action<byte[]> on_data, Action<string> on_error)
        {
            int gen = generation;
            Task.Run(async () =>
            {
                byte[] data = null;
                string error = null;
                try
                {
                    using (var response = await http.GetAsync(url))
                    {
                        // The body is read even on an error status. In that case the error text is
                        // reported and the data discarded.
                        data = await response.Content.ReadAsByteArrayAsync();
                        if (!response.IsSuccessStatusCode)
                            error = (int)response.StatusCode + " " + response.ReasonPhrase;
                    }
                }
                catch (Exception e)
                {
                    error = e.Message;
                }
                // The generation check is done when the queued callback runs, not on the pool
                // thread.
                SceneLoader.OneShotEvent(() =>
                {
                    if (gen != generation)
                        return;
                    if (error != null)
                        on_error(error);
                    else
                        on_data(data);
                });
            });
        }
    }
}
