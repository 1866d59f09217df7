/*
 * Drives whole update passes through a GameFolder, then checks the states reached, the files on
 * disk, the setting.json flags and the arguments the game was started with. Each test serves a
 * version from a named server folder on chosen ports, seeds local files and scheme.json, and runs
 * one or two passes. The cases cover host failover, upgrades and up-to-date runs, deletion of
 * dropped files, integrity failures that force a full download on the next pass, exceptions shown
 * as message boxes, and the maintenance and VCheck paths.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Launcher.App.Event;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests
{
    /// <summary>
    /// The update pass through App.Run, against the update server's stand-in on the ports of this
    /// project's App.config: API hosts 18611 and 18612, CDN hosts 18613 and 18614.
    /// </summary>
    public class UpdatePassTests
    {
        /// <summary>
        /// Each pair is an API port followed by a CDN port, matching the first and second hosts
        /// named above.
        /// </summary>
        private static readonly int[] First = { 18611, 18613 };
        private static readonly int[] Second = { 18612, 18614 };
        /// <summary>
        /// The local scheme at 1.0.0 lists Data/a.txt with an empty hash; the tests compare its
        /// version against the one the server serves.
        /// </summary>
        private const string OldScheme = "{\"version\":\"1.0.0\",\"files\":[{\"directory\":\"Data\",\"file\":\"a.txt\",\"hash\":\"\"}]}";

        /// <summary>
        /// The file is re-read on every access, so each assertion sees setting.json as the latest
        /// pass left it.
        /// </summary>
        private static JObject Settings => JObject.Parse(GameFolder.Read("setting.json"));

        [Fact]
        public void NoHostAnswers_EndsInApiRequestFailed()
        {
            using (var game = new GameFolder())
            {
                Assert.Equal(LauncherState.ApiRequestFailed, game.RunPass());
                Assert.Equal(new[] { LauncherState.CheckApp, LauncherState.ApiRequest, LauncherState.ApiRequestFailed }, game.States.ToArray());
                Assert.Contains("p22 error.", GameFolder.Read("launcher.log"));
            }
        }

        [Fact]
        public void OlderVersion_ReplacesFilesAndStartsTheGame()
        {
            using (var game = new GameFolder())
            {
                game.ServerFile("v1.1", "Data/a.txt", "new a");
                game.ServerFile("v1.1", "New/b.txt", "b");
                game.Serve("v1.1", "1.1.0", First);
                GameFolder.Local("Data/a.txt", "old a");
                GameFolder.Local("scheme.json", OldScheme);

                Assert.Equal(LauncherState.ProcessCompleted, game.RunPass());
                Assert.Contains(LauncherState.Downloading, game.States);
                Assert.Equal("new a", GameFolder.Read("Data/a.txt"));
                Assert.Equal("b", GameFolder.Read("New/b.txt"));
                Assert.Equal("1.1.0", (string)JObject.Parse(GameFolder.Read("scheme.json"))["version"]);
                // The final ProgressChanged ratio reaches 100 once every file is in place.
                Assert.Equal(100, game.Progress[game.Progress.Count - 1]);
                // The game is started with the launcher's process id, followed by a 540 by 960
                // screen size.
                Assert.Equal(Process.GetCurrentProcess().Id + " -screen-width 540 -screen-height 960", GameFolder.GameArguments());
                Assert.False((bool)Settings["CheckFiles"]);
            }
        }

        [Fact]
        public void CurrentVersion_StartsTheGameWithoutDownload()
        {
            using (var game = new GameFolder())
            {
                game.ServerFile("v1", "Data/a.txt", "a");
                game.Serve("v1", "1.0.0", First);
                GameFolder.Local("Data/a.txt", "a");
                GameFolder.Local("scheme.json", OldScheme);

                Assert.Equal(LauncherState.ProcessCompleted, game.RunPass());
                Assert.DoesNotContain(LauncherState.Downloading, game.States);
                Assert.NotNull(GameFolder.GameArguments());
                Assert.False((bool)Settings["CheckFiles"]);
            }
        }

        [Fact]
        public void AnExceptionInThePass_PutsItsMessageBeforeTheUser()
        {
            using (var game = new GameFolder())
            {
                var messages = new List<MessageBoxEventArgs>();
                game.ServerFile("v1.1", "Data/a.txt", "new a");
                game.Serve("v1.1", "1.1.0", First);
                // A plain file named tmp occupies the path the pass unpacks into, so writing the
                // download fails and the pass ends in CaughtException.
                GameFolder.Local("tmp", "a file where the pass unpacks into a folder");

                // The hook subscribes to MessageBox before the pass runs, so the single error
                // notice is captured.
                Assert.Equal(LauncherState.CaughtException, game.RunPass(app => app.Control.MessageBox += (sender, e) => messages.Add(e)));
                Assert.Equal(MessageBoxIcon.Error, Assert.Single(messages).Icon);
                Assert.False(string.IsNullOrEmpty(messages[0].Message));
            }
        }

        [Fact]
        public void FilesTheNewSchemeNoLongerLists_AreDeleted()
        {
            using (var game = new GameFolder())
            {
                game.ServerFile("v1", "Data/a.txt", "a");
                game.Serve("v1", "1.0.0", First);
                GameFolder.Local("Data/a.txt", "a");
                GameFolder.Local("old.txt", "old");
                // Adds a root-level old.txt, with an empty directory, to the old scheme; the
                // served 1.0.0 package holds only Data/a.txt.
                GameFolder.Local("scheme.json", OldScheme.Replace("]}", ",{\"directory\":\"\",\"file\":\"old.txt\",\"hash\":\"\"}]}"));

                Assert.Equal(LauncherState.ProcessCompleted, game.RunPass());
                Assert.False(File.Exists(Path.Combine(GameFolder.Root, "old.txt")));
                Assert.True(File.Exists(Path.Combine(GameFolder.Root, "Data", "a.txt")));
            }
        }

        [Fact]
        public void ChangedOrMissingFile_SetsCheckFiles_AndTheNextPassDownloadsTheFullPackage()
        {
            using (var game = new GameFolder())
            {
                game.ServerFile("v1", "Data/a.txt", "a");
                game.ServerFile("v1", "Data/c.txt", "c");
                game.Serve("v1", "1.0.0", First);
                // The versions match, so nothing is downloaded, but a.txt's content differs and
                // c.txt is missing locally.
                GameFolder.Local("Data/a.txt", "changed");
                GameFolder.Local("scheme.json", OldScheme);

                Assert.Equal(LauncherState.ProcessCompleted, game.RunPass());
                Assert.DoesNotContain(LauncherState.Downloading, game.States);
                Assert.True((bool)Settings["CheckFiles"]);
                // Reasons lists a.txt with code 1 and the absent c.txt with code 0, in that order.
                Assert.Equal(new[] { "a.txt/1", "c.txt/0" }, new[] { Settings["Reasons"][0], Settings["Reasons"][1] }.Select(r => r["file"] + "/" + r["code"]));

                game.States.Clear();
                // With CheckFiles set, the second pass downloads the full package even though the
                // versions match, then clears the flag.
                Assert.Equal(LauncherState.ProcessCompleted, game.RunPass());
                Assert.Contains(LauncherState.Downloading, game.States);
                Assert.Equal("a", GameFolder.Read("Data/a.txt"));
                Assert.Equal("c", GameFolder.Read("Data/c.txt"));
                Assert.False((bool)Settings["CheckFiles"]);
            }
        }

        [Fact]
        public void FirstApiHostDown_TheSecondServes_AndIsSaved()
        {
            using (var game = new GameFolder())
            {
                game.ServerFile("v1", "Data/a.txt", "a");
                // Only the second pair of ports answers, and UseSecond in setting.json records
                // that the second host worked.
                game.Serve("v1", "1.0.0", Second);

                Assert.Equal(LauncherState.ProcessCompleted, game.RunPass());
                Assert.Equal("a", GameFolder.Read("Data/a.txt"));
                Assert.True((bool)Settings["UseSecond"]);
            }
        }

        [Fact]
        public void BothApiHostsDown_InMaintenance_StillStartsTheGame()
        {
            using (var game = new GameFolder())
            {
                // Only the CDN ports serve, with a maintenance file that sets InMaintenance, yet
                // the pass still completes and launches the game.
                game.ServerFile("cdn", "maintenance.txt", "{\"InMaintenance\": true}");
                game.Serve("cdn", "1.0.0", new[] { 18613, 18614 });

                Assert.Equal(LauncherState.ProcessCompleted, game.RunPass());
                Assert.NotNull(GameFolder.GameArguments());
            }
        }

        [Fact]
        public void VersionAtOrAboveVCheck_AsksVCheckUrl2()
        {
            using (var game = new GameFolder())
            {
                // The first API host answers 1.0.0 with a VCheck of 1.0.0 and a second URL on port
                // 18615. Because the version is at or above VCheck, the pass asks that URL, which
                // serves 2.0.0 with the new a.txt.
                game.Serve("v1", "1.0.0", new[] { 18611 }, "1.0.0", "http://127.0.0.1:18615/p22");
                game.ServerFile("v2", "Data/a.txt", "from url2");
                game.Serve("v2", "2.0.0", new[] { 18615, 18613 });
                GameFolder.Local("scheme.json", OldScheme);

                Assert.Equal(LauncherState.ProcessCompleted, game.RunPass());
                Assert.Equal("from url2", GameFolder.Read("Data/a.txt"));
            }
        }
    }
}
