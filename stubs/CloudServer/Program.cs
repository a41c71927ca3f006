// Plain stand-in for the cloud server of VR Sketch: the model files of a folder, the sessions, the voice relay, no accounts.
//
//   dotnet run --project stubs/CloudServer -- [port] [folder]      (port 8765, folder "." unless given)
//
// One base URL, http://127.0.0.1:<port>, stands for all the program's cloud servers (the PlayerPrefs key
// "unity_cloud_server", or SketchUp's "setconfig cloud_server", points the program at it):
//   GET /models                           the model list (CloudModelDlg.ModelList) of the folder
//   GET|HEAD /m/<file>                    a model file: the byte stream that SketchUp would send (the wire
//                                         protocol of GenericThreadConnection); "Range: bytes=a-[b]" gives 206
//   GET /warehouse/suggest?q=, /warehouse/search?q=&page=n      WarehouseData's search, 8 models a page
//   /checkout/... and any path naming register, purchase, licence, payment, subscription or entitlement:
//                                         {"success":false,...,"error":"not paid / not registered"}, always
//   WebSockets /cloudsession/d1, /cloudsession/m/<file>, /collab/<code>: Sessions.cs; / and UDP <port>: Voice.cs
// A model is a file of the folder, neither hidden nor a picture; its "hash" is its file name, its name that
// without extension; "<name>.png" or ".jpg" beside it is its warehouse thumbnail.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CloudServer
{
    static class Program
    {
        public static int Port = 8765;
        public static string Folder;
        const int PAGE = 8;
        static readonly Regex refused = new(@"checkout|regist|purchase|licen[cs]e|payment|subscri|entitle", RegexOptions.IgnoreCase);

        static async Task<int> Main(string[] args)
        {
            Folder = Path.GetFullPath(args.Length > 1 ? args[1] : ".");
            if (args.Length > 0 && !int.TryParse(args[0], out Port) || !Directory.Exists(Folder))
            {
                Console.Error.WriteLine("usage: CloudServer [port] [folder of model files]");
                return 2;
            }
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            listener.Prefixes.Add($"http://localhost:{Port}/");
            listener.Start();
            Voice.StartUdp(Port);
            Console.WriteLine($"cloud server stand-in on http://127.0.0.1:{Port}, {ModelFiles().Length} model(s) in {Folder}");
            while (true)
            {
                var ctx = await listener.GetContextAsync();
                _ = Task.Run(() => Handle(ctx));
            }
        }

        public static string ToJson(object obj) => JsonSerializer.Serialize(obj);

        static async Task Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string path = Uri.UnescapeDataString(req.Url.AbsolutePath);
            string[] parts = path.Trim('/').Split('/');
            try
            {
                if (req.IsWebSocketRequest)
                {
                    await Sessions.Accept(ctx, parts);
                    return;
                }
                string range = req.Headers["Range"];
                Console.WriteLine($"{req.HttpMethod} {req.Url.PathAndQuery}{(range != null ? "  Range: " + range : "")}");
                if (parts.Length == 1 && parts[0] == "models")
                    Reply(ctx, 200, "application/json", ToJson(ModelList()));
                else if (parts.Length == 2 && parts[0] == "m")
                    await ServeFile(ctx, parts[1]);
                else if (parts.Length == 2 && parts[0] == "warehouse")
                    Warehouse(ctx, parts[1]);
                else if (refused.IsMatch(path))
                    Reply(ctx, 200, "application/json", ToJson(new { success = false, paid = false, registered = false,
                                                                   error = "not paid / not registered" }));
                else
                    Reply(ctx, 404, "text/plain", "not found\n");
            }
            catch (Exception e)
            {
                Console.WriteLine($"{path}: {e.GetType().Name}: {e.Message}");
                try { ctx.Response.Abort(); } catch (Exception) { }
            }
        }

        static void Reply(HttpListenerContext ctx, int status, string type, string text)
        {
            var data = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type + "; charset=utf-8";
            ctx.Response.ContentLength64 = data.Length;
            if (ctx.Request.HttpMethod != "HEAD")
                ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        // the models of the folder
        static bool IsPicture(string name) => Regex.IsMatch(name, @"\.(png|jpe?g)$", RegexOptions.IgnoreCase);

        public static string[] ModelFiles() => Directory.GetFiles(Folder).Select(Path.GetFileName)
            .Where(n => !n.StartsWith(".") && !IsPicture(n)).OrderBy(n => n, StringComparer.Ordinal).ToArray();

        static string FileOf(string name)
        {
            if (name == "" || name.StartsWith(".") || name.IndexOfAny(new[] { '/', '\\' }) >= 0)
                return null;
            string file = Path.Combine(Folder, name);
            return File.Exists(file) ? file : null;
        }

        // CloudModelDlg.ModelList: the folder's models are the demo models; no account (not registered)
        public static object ModelList() => new
        {
            demo_models = ModelFiles().Select(f => new { name = Path.GetFileNameWithoutExtension(f), hash = f }).ToArray(),
            account_models = new object[0],
        };

        static async Task ServeFile(HttpListenerContext ctx, string name)
        {
            string file = FileOf(name);
            if (file == null)
            {
                Reply(ctx, 404, "text/plain", "no such model\n");
                return;
            }
            var res = ctx.Response;
            long size = new FileInfo(file).Length, start = 0, end = size - 1;
            res.Headers["Accept-Ranges"] = "bytes";
            string range = ctx.Request.Headers["Range"];
            if (range != null)
            {
                var m = Regex.Match(range.Trim(), @"^bytes=(\d*)-(\d*)$");
                bool ok = m.Success && (m.Groups[1].Value != "" || m.Groups[2].Value != "");
                if (ok && m.Groups[1].Value == "")                // "bytes=-n": the last n bytes
                    start = Math.Max(0, size - long.Parse(m.Groups[2].Value));
                else if (ok)
                {
                    start = long.Parse(m.Groups[1].Value);
                    if (m.Groups[2].Value != "")
                        end = Math.Min(end, long.Parse(m.Groups[2].Value));
                }
                if (!ok || start >= size || start > end)
                {
                    res.Headers["Content-Range"] = $"bytes */{size}";
                    Reply(ctx, 416, "text/plain", "range not satisfiable\n");
                    return;
                }
                res.StatusCode = 206;
                res.Headers["Content-Range"] = $"bytes {start}-{end}/{size}";
            }
            res.ContentType = "application/octet-stream";
            res.ContentLength64 = end - start + 1;
            if (ctx.Request.HttpMethod != "HEAD")
            {
                using var input = File.OpenRead(file);
                input.Position = start;
                var buffer = new byte[65536];
                for (long left = end - start + 1; left > 0;)
                {
                    int n = await input.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, left));
                    if (n <= 0)
                        break;
                    await res.OutputStream.WriteAsync(buffer, 0, n);
                    left -= n;
                }
            }
            res.Close();
        }

        // the warehouse service of WarehouseData: the folder's models, searched by name
        static void Warehouse(HttpListenerContext ctx, string what)
        {
            string q = ctx.Request.QueryString["q"] ?? "";
            var found = ModelFiles().Where(f => Path.GetFileNameWithoutExtension(f).Contains(q, StringComparison.OrdinalIgnoreCase));
            if (what == "suggest")
            {
                var names = found.Select(Path.GetFileNameWithoutExtension).Distinct().Take(10);
                Reply(ctx, 200, "text/plain", string.Join("\n", names));
                return;
            }
            if (what != "search")
            {
                Reply(ctx, 404, "text/plain", "not found\n");
                return;
            }
            int.TryParse(ctx.Request.QueryString["page"], out int page);
            string base_url = ctx.Request.Url.GetLeftPart(UriPartial.Authority);
            var models = found.Skip(Math.Max(0, page) * PAGE).Take(PAGE).Select(f =>
            {
                string stem = Path.GetFileNameWithoutExtension(f);
                string thumb = new[] { ".png", ".jpg", ".jpeg" }.Select(ext => stem + ext).FirstOrDefault(t => FileOf(t) != null);
                return new
                {
                    id = f, name = stem, author = "cloud server stand-in", size = new FileInfo(FileOf(f)).Length,
                    thumbnail = thumb != null ? base_url + "/m/" + Uri.EscapeDataString(thumb) : "",
                };
            }).ToArray();
            Reply(ctx, 200, "application/json", ToJson(new { models }));
        }
    }
}
