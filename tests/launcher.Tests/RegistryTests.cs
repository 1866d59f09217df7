/*
 * Exercises three uses of the current user's registry: the URL scheme registered during an update
 * pass, a CLIENT_VERSION value read when scheme.json gives no version, and a saved device id. Each
 * test writes to real HKCU keys and removes what it set in a finally block or through disposal.
 */
using System.IO;
using Launcher.App.Event;
using Microsoft.Win32;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>
    /// What the launcher keeps in the current user's registry (Mono keeps it in a folder of its own).
    /// </summary>
    public class RegistryTests
    {
        private const string ProgramKey = @"Software\AlraNo";
        private const string SchemeKey = @"Software\Classes\nsuslimited.alrano.example";

        [Fact]
        public void ThePass_RegistersTheUrlScheme_WithTheLaunchersAbsolutePath()
        {
            // Clears any earlier registration so that only the pass itself can have written the
            // command; passing false keeps a missing key from throwing.
            Registry.CurrentUser.DeleteSubKeyTree(SchemeKey, false);
            using (var game = new GameFolder())
            {
                game.RunPass();
                using (var command = Registry.CurrentUser.OpenSubKey(SchemeKey + @"\shell\open\command"))
                {
                    // The default value quotes the launcher's path and passes the link as "%1",
                    // the shell's placeholder for the invoked URL.
                    Assert.Equal("\"" + Path.Combine(GameFolder.Root, "AlranoHub.exe") + "\" \"%1\"", command.GetValue(string.Empty));
                }
            }
        }

        [Fact]
        public void ClientVersion_IsReadFromTheRegistry_WhenSchemeJsonHasNone()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(ProgramKey))
            using (var game = new GameFolder())
            {
                key.SetValue("CLIENT_VERSION", "1.0.0");
                try
                {
                    game.ServerFile("v1", "Data/a.txt", "a");
                    // The server offers 1.0.0, which matches the registry value, so the pass
                    // completes without ever entering Downloading.
                    game.Serve("v1", "1.0.0", new[] { 18611, 18613 });
                    GameFolder.Local("scheme.json", "{\"files\":[]}");

                    Assert.Equal(LauncherState.ProcessCompleted, game.RunPass());
                    Assert.DoesNotContain(LauncherState.Downloading, game.States);
                }
                finally
                {
                    key.DeleteValue("CLIENT_VERSION");
                }
            }
        }

        [Fact]
        public void DeviceId_ReturnsTheSavedCid()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(ProgramKey + @"\Core"))
            {
                key.SetValue("CID", "saved-cid");
                try
                {
                    Assert.Equal("saved-cid", launcher.DeviceId.GetDeviceUniqueIdentifier());
                }
                finally
                {
                    key.DeleteValue("CID");
                }
            }
        }
    }
}
