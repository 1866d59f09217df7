namespace Launcher.Networking.ApiConf
{
    /// <summary>
    /// p22: which package brings the client up to date.
    /// </summary>
    public static class PCUpdateInfo
    {
        public class Request : ApiRequest
        {
            public override string Path => "/p22";

            /// <summary>
            /// The client's version.
            /// </summary>
            public string version;

            public Request(string version)
            {
                this.version = version;
            }
        }

        public class Response
        {
            /// <summary>
            /// The package to download, without .zip; empty when the client is up to date.
            /// </summary>
            public string file;
            /// <summary>
            /// The full package of the served version.
            /// </summary>
            public string version;
            /// <summary>
            /// The CDN folder that the packages and scheme.json.gz lie in.
            /// </summary>
            public string hash;
            /// <summary>
            /// A client at or above this version asks v_check_url2 instead.
            /// </summary>
            public string v_check;
            public string v_check_url2;
        }
    }
}
