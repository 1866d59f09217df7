using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Launcher.App;
using Launcher.App.Event;
using Stubs.UpdateServer;

namespace Launcher.Tests
{
    /// <summary>
    /// The launcher's folder, which is the test's output folder, as a game folder for one test; and
    /// the update server's stand-ins that the test starts. Everything is removed again afterwards.
    /// </summary>
    public sealed class GameFolder : IDisposable
    {
        public static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string[] Made = { "Data", "New", "tmp", "tmp_comp", "scheme.json", "setting.json", "old.txt", "AlraNo.args.txt" };

        private readonly string _servers = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
        private readonly List<UpdateServer> _running = new List<UpdateServer>();

        public List<LauncherState> States { get; } = new List<LauncherState>();
        public List<float> Progress { get; } = new List<float>();

        public GameFolder()
        {
            Clean();
        }

        /// <summary>
        /// Writes a file of the served version into the server folder named folder.
        /// </summary>
        public string ServerFile(string folder, string file, string content)
        {
            Write(Path.Combine(_servers, folder, file), content);
            return Path.Combine(_servers, folder);
        }

        public void Serve(string folder, string version, int[] ports, string vCheck = null, string vCheckUrl2 = null)
        {
            Directory.CreateDirectory(Path.Combine(_servers, folder));
            foreach (var port in ports)
                _running.Add(new UpdateServer(port, Path.Combine(_servers, folder), version, vCheck, vCheckUrl2));
        }

        /// <summary>
        /// Writes a file into the game folder.
        /// </summary>
        public static void Local(string file, string content)
        {
            Write(Path.Combine(Root, file), content);
        }

        private static void Write(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        public static string Read(string file)
        {
            var path = Path.Combine(Root, file);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        /// <summary>
        /// Runs one update pass as the program does, then the notices it queued.
        /// </summary>
        public LauncherState RunPass(Action<App.App> subscribe = null)
        {
            var app = new App.App();
            subscribe?.Invoke(app);
            app.Control.StateChanged += (sender, e) => States.Add(e.State);
            app.Control.ProgressChanged += (sender, e) => Progress.Add(e.Ratio);
            app.Run(null);
            app.Control.InvokeAll();
            return States[States.Count - 1];
        }

        /// <summary>
        /// The arguments the game's stand-in was started with; null when it did not start in time.
        /// </summary>
        public static string GameArguments()
        {
            for (var i = 0; i < 100 && Read("AlraNo.args.txt") == null; i++)
                Thread.Sleep(100);
            Thread.Sleep(100);
            return Read("AlraNo.args.txt");
        }

        public void Dispose()
        {
            // A pass that got as far as MinimizeApp or ProcessCompleted started the game's stand-in:
            // its file is awaited, so that it cannot appear in the next test's folder.
            if (States.Contains(LauncherState.MinimizeApp) || States.Contains(LauncherState.ProcessCompleted))
                GameArguments();
            _running.ForEach(server => server.Dispose());
            if (Directory.Exists(_servers))
                Directory.Delete(_servers, true);
            Clean();
        }

        private static void Clean()
        {
            foreach (var name in Made)
            {
                var path = Path.Combine(Root, name);
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
                File.Delete(path);
            }
        }
    }
}
