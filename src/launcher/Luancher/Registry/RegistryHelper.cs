namespace Launcher.Luancher.Registry
{
    /// <summary>
    /// String values under the current user's key of the program.
    /// </summary>
    public static class RegistryHelper
    {
        private const string KeyPath = @"Software\AlraNo";

        public static string GetString(string name)
        {
            return GetString(KeyPath, name);
        }

        /// <summary>
        /// Values that belong to the machine rather than the game, such as the saved device id.
        /// </summary>
        public static class Core
        {
            public static string GetString(string name)
            {
                return RegistryHelper.GetString(KeyPath + @"\Core", name);
            }
        }

        private static string GetString(string keyPath, string name)
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath))
            {
                return key?.GetValue(name) as string;
            }
        }
    }
}
