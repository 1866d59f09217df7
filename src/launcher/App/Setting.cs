using System;
using System.Collections.Generic;
using System.IO;
using Launcher.Implement.Log;
using Newtonsoft.Json;

namespace Launcher.App
{
    /// <summary>
    /// The launcher's settings, kept as JSON in setting.json in the game's root.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Setting
    {
        private readonly string _path;

        /// <summary>
        /// The second hosts answered last time.
        /// </summary>
        [JsonProperty]
        public bool UseSecond { get; set; }

        /// <summary>
        /// A file was missing or changed: the next pass downloads the full package.
        /// </summary>
        [JsonProperty]
        public bool CheckFiles { get; set; }

        [JsonProperty]
        public List<CheckFileReason> Reasons { get; } = new List<CheckFileReason>();

        public Setting(DirectoryInfo root)
        {
            _path = Path.Combine(root.FullName, "setting.json");
            try
            {
                if (File.Exists(_path))
                    JsonConvert.PopulateObject(File.ReadAllText(_path), this);
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        public void AddReason(CheckFileReason reason)
        {
            Reasons.Add(reason);
        }

        public void WriteAll()
        {
            File.WriteAllText(_path, JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        /// <summary>
        /// Why CheckFiles was set: code 0, the file is missing; 1, its hash differs (detail: expected/found).
        /// </summary>
        public class CheckFileReason
        {
            public string file;
            public int code;
            public string detail;

            public CheckFileReason(string file, int code, string detail = null)
            {
                this.file = file;
                this.code = code;
                this.detail = detail;
            }
        }
    }
}
