namespace VRSketch4
{
    /* The setting "unity_cloud_server" (PlayerPrefs, read with MessageBox.ReadRegistry): the base URL of one
     * server that stands for all the cloud servers, e.g. "http://127.0.0.1:8765" for stubs/CloudServer.
     * Each fixed address of the program goes through Rebase(), so that it stays the address while the
     * setting is unset.  NetworkConn.cloud_base_url starts from it too; SketchUp's "setconfig cloud_server"
     * still sets that one.
     */
    public static class CloudServerSetting
    {
        public const string KEY = "unity_cloud_server";

        // 'url' on the server of the setting: same path and query, ws/wss for a ws/wss url
        public static string Rebase(string url)
        {
            string server = MessageBox.ReadRegistry(KEY, "").Trim().TrimEnd('/');
            int host = url.IndexOf("://");
            if (server == "" || host < 0)
                return url;
            if (url.StartsWith("ws") && server.StartsWith("http"))
                server = "ws" + server.Substring(4);
            int path = url.IndexOfAny(new[] { '/', '?' }, host + 3);
            return server + (path < 0 ? "" : url.Substring(path));
        }
    }
}
