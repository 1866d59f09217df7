using System.Configuration;

namespace Launcher.Networking
{
    /// <summary>
    /// The update hosts, from the appSettings of App.config. Every host has a first and a second
    /// address (keys ending in 1st and 2nd); Use2nd chooses between them.
    /// </summary>
    public static class Domains
    {
        public static bool Use2nd { get; set; }

        /// <summary>
        /// The update API's base.
        /// </summary>
        public static string Api => Get("Api");

        public static class Akamai
        {
            /// <summary>
            /// The CDN base of the update packages and schemes.
            /// </summary>
            public static string Update => Get("Update");

            /// <summary>
            /// The CDN base of the config files, such as maintenance.txt.
            /// </summary>
            public static string Config => Get("Config");
        }

        private static string Get(string name)
        {
            return ConfigurationManager.AppSettings[name + (Use2nd ? "2nd" : "1st")];
        }
    }
}
