/*
 * Downloads and applies a client update, then starts the client executable while a small WinForms
 * window shows progress. App's pass runs on a thread-pool thread: it registers a URI scheme, reads
 * the local scheme.json version, and asks the update API (p22) for update info. If a package is
 * named, it downloads and unpacks it into temp folders and moves each entry under the install
 * root. After launching the client, it compares the local and remote file lists to delete dropped
 * files and re-hashes every remote file, persisting a flag that changes the next run's package
 * choice. Every step reports through ProgressEventController, which Program drains from a UI
 * timer.
 */
using Launcher.Implement.Compression;
using Launcher.Implement.JsonData;
using Launcher.Implement.Log;
using Launcher.Luancher.Registry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Launcher.Networking;
using Launcher.App.Event;
using Launcher.Networking.ApiConf;
using Launcher.Info;
using Launcher.Implement;

namespace Launcher.App
{
    /// <summary>
    /// Runs one launcher pass; a failure at any step reports a specific LauncherState and ends the
    /// pass, and any exception is reported as CaughtException plus an error message box.
    /// </summary>
    public class App
    {
        private const string DirNameTmp = "tmp";
        /// <summary>
        /// Two sibling folders under the root: "tmp" receives unpacked entries and "tmp_comp"
        /// receives the downloaded zip.
        /// </summary>
        private const string DirNameTmpComp = DirNameTmp + "_comp";
        /// <summary>
        /// Guards _appLaunched, because LaunchApp is reached from two paths in _Run.
        /// </summary>
        private object _appLaunchLock = new object();

        /// <summary>
        /// App 런처 상태 제어 인터페이스
        /// </summary>
        public readonly ProgressEventController Control = new ProgressEventController();

        /// <summary>
        /// 실행 파일을 이미 실행했는지 여부
        /// </summary>
        bool _appLaunched = false;

        /// <summary>
        /// 런처 시작 함수
        /// </summary>
        public void Run(object stateInfo)
        {
            // The named mutex is opened for the length of the pass and disposed when _Run returns;
            // its created flag is discarded.
            using (var mutex = new Mutex(false, "48C46A12-645C-467D-AD2B-A296AA6B7018-AlraNo", out var _))
            {
                _Run(stateInfo);
            }
        }

        /// <summary>
        /// 런처 시작 함수
        /// </summary>
        private void _Run(object stateInfo)
        {
            var sw = new Stopwatch();
            sw.Start();

            try
            {
                const string scheme = "nsuslimited.alrano.example";
                // All target, temp and scheme paths are built from this directory.
                var root = Util.CurrentDirectory;

                var setting = new Setting(root);
                // Seeds the domain choice with the one saved last time; TryP22 may flip it and
                // store the result back.
                Domains.Use2nd = setting.UseSecond;

                using (var reg = new URIRegistry())
                {
                    // 런처 실행 경로 획득
                    var reg_subkeys = new List<string>();
                    var assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                    if (assemblyPath != null)
                    {
                        // 절대경로로 등록해야 명령어 인자가 추가됨
                        var launcherPath = Path.Combine(assemblyPath, "AlranoHub.exe");
                        // The path is quoted so a path with spaces survives as a single command
                        // token.
                        reg_subkeys.Add("\"" + launcherPath + "\"");
                    }

                    reg.GenerateSubKeys(scheme, reg_subkeys.ToArray());
                }

                Control.NotifyStateChange(this, LauncherState.CheckApp);

                var version = string.Empty;

                var src = root.FullName + @"\";
                // scheme.json 파일로부터 버젼 정보를 읽어온다.
                if (JsonDataUtils.TryCreate(Path.Combine(src, "scheme.json"), out Scheme localScheme))
                {
                    // An empty version in the local scheme falls back to the registry value; with
                    // no readable scheme.json the version stays empty and localScheme is null, so
                    // later no files are deleted.
                    version = string.IsNullOrEmpty(localScheme.version) ? RegistryHelper.GetString("CLIENT_VERSION") : localScheme.version;
                }

                Control.NotifyStateChange(this, LauncherState.ApiRequest);

                // When p22 fails on both domains, a maintenance notice still lets the client start
                // and the pass ends as completed; any other p22 failure ends the pass as
                // ApiRequestFailed.
                var errOccurred = false;
                // p22
                if (!TryP22(setting, version, out var pcUpdateInfo))
                {
                    // 점검 중인지 확인
                    if (CheckMaintenance(out var maintenance) && maintenance.InMaintenance)
                    {
                        LaunchApp();

                        Control.NotifyStateChange(this, LauncherState.ProcessCompleted);
                        return;
                    }

                    errOccurred = true;
                }

                if (errOccurred)
                {
                    Logger.LogError("p22 error.");

                    Control.NotifyStateChange(this, LauncherState.ApiRequestFailed);
                    return;
                }

                // Saves the domain that answered, plus earlier settings, before any download.
                setting.WriteAll();

                var file = pcUpdateInfo.file;
                var preserveFile = false;
                // When the previous pass found missing or mismatched files, the archive is named
                // by the response's version field instead of its file field.
                if (setting.CheckFiles)
                {
                    file = pcUpdateInfo.version;
                }

                // 업데이트
                if (!string.IsNullOrEmpty(file))
                {
                    Control.NotifyStateChange(this, LauncherState.Downloading);

                    // Both temp folders come from Util.InitTempDirectory under the root and are
                    // deleted after a successful copy, except for the case handled at the end of
                    // the loop.
                    var tempRoot = Util.InitTempDirectory(root.FullName, DirNameTmp);
                    var tempRootGzip = Util.InitTempDirectory(root.FullName, DirNameTmpComp);

                    // The archive lives under a folder named by the response hash; the same hash
                    // later locates scheme.json.gz.
                    var zipUrl = $"{Domains.Akamai.Update}/{pcUpdateInfo.hash}/{file}.zip";

                    // zip 파일을 다운로드한다
                    var downloadPath = Path.Combine(tempRootGzip, file + ".zip");
                    if (!Downloader.Run(zipUrl, downloadPath, OnDownloadProgressChanged))
                    {
                        Logger.LogError("download failed. " + zipUrl);

                        Control.NotifyStateChange(this, LauncherState.DownloadingFailed);
                        return;
                    }

                    Control.NotifyStateChange(this, LauncherState.DecompressFiles);

                    // Unpacks the zip into tmp and returns the relative entry names that drive the
                    // copy loop.
                    if (!CompressionUtils.TryDecompress(downloadPath, tempRoot, out var decompressedFiles))
                    {
                        Logger.LogError("decompress zip failed. " + zipUrl);

                        Control.NotifyStateChange(this, LauncherState.DecompressFilesFailed);
                        return;
                    }

                    var maxFileCount = decompressedFiles.Count;

                    for (var i = 0; i < maxFileCount; i++)
                    {
                        // A gzip entry keeps its folder but loses ".gz"; for example
                        // "data/a.dll.gz" is written as "data/a.dll" under the root after being
                        // decompressed.
                        var fileName = decompressedFiles[i].Replace(".gz", string.Empty);

                        var pathSource = Path.Combine(tempRoot, decompressedFiles[i]);
                        var pathTarget = Path.Combine(root.FullName, fileName);

                        // Both paths are resolved so an entry containing ".." cannot read outside
                        // tmp or write outside the root; one bad entry stops the whole pass.
                        if (!IsInsideDirectory(tempRoot, pathSource) || !IsInsideDirectory(root.FullName, pathTarget))
                        {
                            Logger.LogError("invalid file path. " + decompressedFiles[i]);

                            Control.NotifyStateChange(this, LauncherState.FailedToReplaceFile);
                            return;
                        }

                        var decompress = decompressedFiles[i].Contains(".gz");
                        // The listed names are compared with the whole relative entry name, so
                        // only a root-level "launcher.exe" stays in tmp instead of being moved.
                        if (_fileNamesPreserveInTemp.Contains(fileName))
                        {
                            preserveFile = true;
                        }
                        else
                        {
                            // Replacing deletes the old target first and the temp source
                            // afterwards; any failure stops the pass before the client starts.
                            if (!TryDecompressOrCopy(pathSource, pathTarget, decompress, true))
                            {
                                Control.NotifyStateChange(this, LauncherState.FailedToReplaceFile);
                                return;
                            }
                        }

                        // Progress is measured in entries, not bytes; with 4 entries the reports
                        // are 25, 50, 75 and 100.
                        var percent = (i + 1) / (float)maxFileCount * 100;
                        Control.NotifyProgressChanged(this, percent);
                    }

                    // A kept entry still sits in tmp, so that folder is left in place for it.
                    if (!preserveFile)
                    {
                        // 임시 경로 삭제
                        Util.DeleteDirectory(tempRoot);
                    }
                    Util.DeleteDirectory(tempRootGzip);
                }

                // The client starts before the scheme checks, so deleting and verifying files run
                // while it is already open.
                LaunchApp();
                Control.NotifyStateChange(this, LauncherState.MinimizeApp);

                // scheme.json을 다운받는다.
                if (!TryGetRemoteScheme(Domains.Akamai.Update, pcUpdateInfo.hash, out var remoteScheme))
                {
                    Control.NotifyStateChange(this, LauncherState.FailedToLoadScheme);
                    return;
                }

                // local scheme과 remote scheme
                TryGetDeleteFiles(root, localScheme, remoteScheme, out var deleteFiles);

                // These are paths listed locally but absent from the remote scheme; each deletion
                // is attempted on its own and its result is not checked.
                foreach (string deleteFile in deleteFiles)
                {
                    Util.TryDeleteFile(deleteFile);
                }

                // 무결성 재확인
                CheckFilesState(setting, root, remoteScheme, preserveFile);

                // Saves CheckFiles and any reasons gathered by CheckFilesState for the next pass.
                setting.WriteAll();

                Util.AddRemoveRuleRecursive(root);
                 
                Logger.Log("start success!");
                Control.NotifyStateChange(this, LauncherState.ProcessCompleted);
            }
            catch (Exception e)
            {
                // Any exception ends the pass here; the client may or may not have been started by
                // then.
                Control.NotifyStateChange(this, LauncherState.CaughtException);
                Control.NotifyMessageBox(this, e.Message, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// True only when the maintenance text was fetched and parsed; the caller then checks
        /// InMaintenance itself.
        /// </summary>
        private bool CheckMaintenance(out MaintenanceInfo info)
        {
            if (!MaintenanceInfo.TryDeserialize(Api.GetTextAsync(Domains.Akamai.Config + "/maintenance.txt"), out info))
                return false;

            return true;
        }

        /// <summary>
        /// Posts the request on the current domain, and on failure flips Domains.Use2nd and posts
        /// once more. If v_check is present, both versions parse, and the local version is not
        /// below it, a second post to v_check_url2 replaces the response; for example local "1.2.0"
        /// with v_check "1.1.0" triggers that post, while local "1.0.0" keeps the first answer.
        /// </summary>
        private bool TryP22(Setting setting, string version, out PCUpdateInfo.Response pcUpdateInfo)
        {
            var request = new PCUpdateInfo.Request(version);
            if (!Api.Post(request, out pcUpdateInfo))
            {
                Domains.Use2nd = !Domains.Use2nd;
                if (!Api.Post(request, out pcUpdateInfo))
                    return false;
            }
            // Records whichever domain answered, so the next pass starts with it.
            setting.UseSecond = Domains.Use2nd;

            if (string.IsNullOrEmpty(pcUpdateInfo.v_check) ||
                !Util.TryParseVersion(version, out var local_v_num) ||
                !Util.TryParseVersion(pcUpdateInfo.v_check, out var remote_v_num) ||
                local_v_num < remote_v_num)
                return true;

            return Api.Post(request, pcUpdateInfo.v_check_url2, out pcUpdateInfo);
        }

        // 파일 대치
        private bool TryDecompressOrCopy(string pathSource, string pathTarget, bool decompressYn, bool deleteTargetFileYn)
        {
            // Deleting first means File.Copy below never hits an existing target.
            if (deleteTargetFileYn)
            {
                if (!Util.TryDeleteFile(pathTarget))
                    return Logger.LogError("delete file failed. " + pathTarget);
            }

            if (decompressYn)
            {
                if (!CompressionUtils.TryDecompress(pathSource, pathTarget))
                    return Logger.LogError("decompress failed. " + pathSource + " " + pathTarget);
            }
            else
            {
                // Nested entries may need folders that do not exist yet under the root.
                Directory.CreateDirectory(Path.GetDirectoryName(pathTarget));
                File.Copy(pathSource, pathTarget);
            }

            // The overall result is whether the temp source could be removed after the copy or
            // decompress.
            return Util.TryDeleteFile(pathSource);
        }

        /// <summary>
        /// Builds the set of local-scheme paths minus remote-scheme paths; the SortedSet collapses
        /// duplicates. Missing schemes yield an empty set.
        /// </summary>
        private static bool TryGetDeleteFiles(DirectoryInfo root, Scheme localScheme, Scheme remoteScheme, out SortedSet<string> deleteFiles)
        {
            deleteFiles = new SortedSet<string>();

            if (localScheme == null || remoteScheme == null)
                return true;

            try
            {
                var rootPath = root.FullName;

                foreach (var fileInfo in localScheme.files)
                {
                    var localPath = Path.Combine(rootPath, fileInfo.directory, fileInfo.file);
                    // A local entry that resolves outside the root is logged and never becomes a
                    // deletion target.
                    if (!IsInsideDirectory(rootPath, localPath))
                    {
                        Logger.LogError("invalid file path. " + localPath);
                        continue;
                    }

                    deleteFiles.Add(localPath);
                }

                foreach (var fileInfo in remoteScheme.files)
                {
                    // Paths are built exactly as above, so a remote entry cancels a local one only
                    // when the combined strings match.
                    deleteFiles.Remove(Path.Combine(rootPath, fileInfo.directory, fileInfo.file));
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks each remote-scheme file for presence and hash. Any miss or mismatch sets
        /// CheckFiles so the next pass downloads the version package; an exception leaves
        /// CheckFiles unchanged.
        /// </summary>
        private static void CheckFilesState(Setting setting, DirectoryInfo root, Scheme remoteScheme, bool preserveTemp)
        {
            if (root == null || remoteScheme == null)
            {
                Logger.LogError(string.Format("{0} {1}", root == null ? "null" : "not null", remoteScheme == null ? "null" : "not null"));
                return;
            }

            var forceCheck = false;
            try
            {
                var rootPath = root.FullName;
                foreach (var fileInfo in remoteScheme.files)
                {
                    // A preserved file that was kept in tmp this pass is verified at its tmp
                    // location rather than under the root.
                    var filePath = preserveTemp && _fileNamesPreserveInTemp.Contains(fileInfo.file) ? Path.Combine(rootPath, DirNameTmp, fileInfo.directory, fileInfo.file) : Path.Combine(rootPath, fileInfo.directory, fileInfo.file);
                    if (!File.Exists(filePath))
                    {
                        forceCheck = true;
                        // Reason code 0 marks a missing file; code 1 below marks a hash mismatch,
                        // with the detail "expected/actual".
                        setting.AddReason(new Setting.CheckFileReason(fileInfo.file, 0));
                    }
                    else
                    {
                        var fileHash = Util.CreateFileHash(filePath);
                        if (!fileHash.Equals(fileInfo.hash))
                        {
                            forceCheck = true;
                            setting.AddReason(new Setting.CheckFileReason(fileInfo.file, 1, $"{fileInfo.hash}/{fileHash}"));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return;
            }

            setting.CheckFiles = forceCheck;
        }

        private static bool IsInsideDirectory(string baseDir, string path)
        {
            // The trailing separator stops prefix matches between sibling folders: base "C:\game"
            // becomes "C:\game\", so "C:\gamex\a.dll" is rejected while "C:\game\a.dll" passes.
            // The comparison ignores case.
            var basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryGetRemoteScheme(string akamaiUrl, string hash, out Scheme remoteScheme)
        {
            remoteScheme = null;
            var schemeUrl = $"{akamaiUrl}/{hash}/scheme.json.gz";
            // The gzip-compressed scheme is downloaded into memory rather than to disk.
            if (!Downloader.Run(schemeUrl, false, out var schemeData, null))
                return Logger.LogError("download failed! url:" + schemeUrl);

            if (!CompressionUtils.TryDecompress(schemeData, out var schemeDataDecompressed))
                return Logger.LogError("decompress failed!");

            // A deserialize failure returns the logger's result after recording the error.
            return JsonDataUtils.TryDeserialize(schemeDataDecompressed, out remoteScheme) || Logger.LogError("json_scheme_deserialize failed!");
        }

        private void LaunchApp()
        {
            lock (_appLaunchLock)
            {
                // Only the first call can start the client; later calls from either path do
                // nothing.
                if (_appLaunched)
                    return;

                try
                {
                    var alranoPath = Util.CurrentDirectory.FullName + "\\AlraNo.exe";
                    if (File.Exists(alranoPath))
                    {
                        var currentProcess = Process.GetCurrentProcess();
                        // The launcher's own process id goes first in the arguments, followed by
                        // fixed 540x960 screen-size options.
                        Process.Start(new ProcessStartInfo(alranoPath) { WindowStyle = ProcessWindowStyle.Normal, Arguments = Convert.ToString(currentProcess.Id) + " -screen-width 540 -screen-height 960" });
                        
                    }
                    // The flag is set even when AlraNo.exe is missing, but stays unset if
                    // Process.Start throws, so a later call can retry.
                    _appLaunched = true;
                }
                catch (Exception e)
                {
                    Logger.LogException(e);
                }
            }
        }

        /// <summary>
        /// Entries kept in tmp instead of being replaced under the root, matched by exact relative
        /// name.
        /// </summary>
        private static readonly List<string> _fileNamesPreserveInTemp = new List<string>()
        {
            "launcher.exe"
        };

        private void OnDownloadProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
        {
            // Displays the transfer progress.
            Console.WriteLine("Downloaded: {0}% ({1} bytes out of {2})",
                e.ProgressPercentage,
                e.BytesReceived,
                e.TotalBytesToReceive);

            // Download percentage drives the same progress bar that the copy loop later reuses.
            Control.NotifyProgressChanged(this, e.ProgressPercentage);
        }
    }

    public static class Program
    {
        /// <summary>
        /// Shows the pass's state and progress in a window while App runs it on the thread pool.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();

            var app = new App();
            var form = new Form { Text = "AlraNo", Width = 420, Height = 120, FormBorderStyle = FormBorderStyle.FixedDialog };
            // The label starts with the controller's RecentState before any change arrives.
            var state = new Label { Dock = DockStyle.Top, Text = app.Control.RecentState.ToString() };
            var progress = new ProgressBar { Dock = DockStyle.Bottom };
            form.Controls.Add(state);
            form.Controls.Add(progress);

            // MinimizeApp minimizes the window once the client has started; ProcessCompleted
            // closes it, which ends Application.Run and Main.
            app.Control.StateChanged += (sender, e) =>
            {
                state.Text = e.State.ToString();
                if (e.State == LauncherState.MinimizeApp)
                    form.WindowState = FormWindowState.Minimized;
                else if (e.State == LauncherState.ProcessCompleted)
                    form.Close();
            };
            // Ratio is clamped to the bar's 0–100 range, for example 150.7 becomes 100 and -3
            // becomes 0.
            app.Control.ProgressChanged += (sender, e) => progress.Value = Math.Max(0, Math.Min(100, (int)e.Ratio));
            app.Control.MessageBox += (sender, e) => MessageBox.Show(form, e.Message, form.Text, MessageBoxButtons.OK, e.Icon);

            // Control.InvokeAll is called every 100 ms on the UI thread through this WinForms
            // timer.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) => app.Control.InvokeAll();
            timer.Start();

            // The pass runs on a thread-pool thread so the form's message loop can keep running.
            ThreadPool.QueueUserWorkItem(app.Run);
            Application.Run(form);
        }
    }
}
