using System;
using System.IO;
using Launcher.Implement.Log;
using Newtonsoft.Json;

namespace Launcher.Implement.JsonData
{
    public static class JsonDataUtils
    {
        /// <summary>
        /// Reads a JSON file; false when it is missing or cannot be read as T.
        /// </summary>
        public static bool TryCreate<T>(string path, out T data)
        {
            data = default(T);
            return File.Exists(path) && TryDeserialize(File.ReadAllText(path), out data);
        }

        public static bool TryDeserialize<T>(string json, out T data)
        {
            try
            {
                data = JsonConvert.DeserializeObject<T>(json);
                return data != null;
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                data = default(T);
                return false;
            }
        }
    }
}
