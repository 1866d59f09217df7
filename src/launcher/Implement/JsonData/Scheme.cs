using System.Collections.Generic;

namespace Launcher.Implement.JsonData
{
    /// <summary>
    /// scheme.json: a version and every file that belongs to it.
    /// </summary>
    public class Scheme
    {
        public string version;
        public List<SchemeFile> files = new List<SchemeFile>();
    }

    public class SchemeFile
    {
        /// <summary>
        /// The folder below the game's root; empty for the root itself.
        /// </summary>
        public string directory;
        public string file;
        /// <summary>
        /// What Util.CreateFileHash gives for the file.
        /// </summary>
        public string hash;
    }
}
