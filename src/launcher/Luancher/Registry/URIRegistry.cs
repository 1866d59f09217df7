using System;
using Microsoft.Win32;

namespace Launcher.Luancher.Registry
{
    /// <summary>
    /// Registers URL schemes under the current user's classes.
    /// </summary>
    public class URIRegistry : IDisposable
    {
        private readonly RegistryKey _classes = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes");

        /// <summary>
        /// Opening a scheme: URL runs the commands, joined by spaces, with the URL as their last argument.
        /// </summary>
        public void GenerateSubKeys(string scheme, string[] commands)
        {
            using (var key = _classes.CreateSubKey(scheme))
            using (var command = key.CreateSubKey(@"shell\open\command"))
            {
                key.SetValue(string.Empty, "URL:" + scheme);
                key.SetValue("URL Protocol", string.Empty);
                command.SetValue(string.Empty, string.Join(" ", commands) + " \"%1\"");
            }
        }

        public void Dispose()
        {
            _classes.Dispose();
        }
    }
}
