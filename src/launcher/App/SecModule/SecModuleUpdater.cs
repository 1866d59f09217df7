/*
 * Keeps module files under a root directory matching a signed remote manifest. Run fetches the
 * manifest and its signature from the base URLs; when that fails, it falls back to the last
 * accepted signed copy on disk. Modules are then visited in ordinal id order. Each is resolved and
 * its current hash is compared with the declared hash, and only online and within a 90-second
 * budget shared by the whole pass does TryUpdate download or reuse a cached gzip, decompress it,
 * check it and swap it in behind a backup. Per-key index marks in index.json are fed to every
 * signature check and rewritten only after a fetched manifest is accepted. Each HTTP fetch records
 * its attempts in _lastFetch for RUM reporting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

using implement.Log;
using implement.Networking;
using implement.Rum;
using implement.SecModule;
using implement.Security;

using Newtonsoft.Json;

namespace launcher.App.SecModule
{
    /// <summary>
    ///   Keeps the declared security modules up to date. The remote manifest must carry a valid
    ///   signature and each downloaded payload must match the hashes inside it. A replaced file
    ///   must also carry a valid Authenticode signature from a pinned signer.
    /// </summary>
    public class SecModuleUpdater
    {
        /// <summary>
        /// Measured by _stopwatch from the start of Run. It is checked before each module update,
        /// before each HTTP attempt and after each body chunk, and it also caps every request
        /// timeout.
        /// </summary>
        static private readonly TimeSpan Budget = TimeSpan.FromSeconds(90);
        static private readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
        static private readonly TimeSpan ManifestRequestTimeout = TimeSpan.FromSeconds(10);
        private const string RumMinor = "SecModule";
        /// <summary>
        /// Both suffixes are appended to the module's full path. For a module at X.dll, the payload
        /// is staged as X.dll.secmodule.new and the old file becomes X.dll.secmodule.bak during the
        /// swap.
        /// </summary>
        private const string SuffixNew = ".secmodule.new";
        private const string SuffixBak = ".secmodule.bak";
        /// <summary>
        /// Cached payloads live under the local directory in this folder, named by their declared
        /// gzip hash plus ".gz".
        /// </summary>
        private const string CacheDirName = "cache";
        /// <summary>
        /// With 5 attempts and a 500 ms delay, a locked target is retried with at most 4 sleeps,
        /// about 2 seconds in total.
        /// </summary>
        private const int ReplaceRetryCount = 5;
        private const int ReplaceRetryDelayMs = 500;
        private const string IndexFileName = "index.json";

        // Attempts of the last fetch; reported to RUM when that fetch failed.
        private sealed class FetchTrace
        {
            public string Uri;
            public int HttpStatus;
            public WebExceptionStatus? WebStatus;
            public Exception Exception;
            /// <summary>
            /// Starts when the trace is created, at the beginning of a TryHttpGet call, so the
            /// reported Duration spans every attempt of that fetch.
            /// </summary>
            public readonly Stopwatch Elapsed = Stopwatch.StartNew();
            public readonly List<string> Attempts = new List<string>();
        }

        private readonly string _root;
        private readonly string _site;
        private readonly IList<SigningPublicKey> _keys;
        private readonly long _floorIndex;
        private readonly string[] _baseUrls;
        private readonly Stopwatch _stopwatch = new Stopwatch();
        private readonly Action _onDownloading;
        private readonly Action<int> _onProgress;

        /// <summary>
        /// Replaced by each TryHttpGet call, so RumFetchFailed reports whichever fetch ran last.
        /// </summary>
        private FetchTrace _lastFetch;

        /// <summary>
        /// Null keys or base URLs become empty arrays. With no base URLs, every fetch fails with
        /// "no cdn host" and Run falls back to the local manifest.
        /// </summary>
        public SecModuleUpdater(string root, string site, IList<SigningPublicKey> keys, long floorIndex, string[] baseUrls, Action onDownloading = null, Action<int> onProgress = null)
        {
            _root = root;
            _site = site;
            _keys = keys ?? new SigningPublicKey[0];
            _floorIndex = floorIndex;
            _baseUrls = baseUrls ?? new string[0];
            _onDownloading = onDownloading;
            _onProgress = onProgress;
        }

        private bool IsOverBudget { get { return _stopwatch.Elapsed >= Budget; } }

        /// <summary>
        ///   Runs the whole update pass. Never throws: startup must not block on SecModules, and a
        ///   failure in the manifest or in one module leaves everything already installed in place.
        /// </summary>
        public SecModuleResult Run()
        {
            // Restarted at the start of each pass, so the budget applies per Run call, not per
            // instance.
            _stopwatch.Restart();
            HashSet<string> managed = SecModuleFiles.NewPathSet();
            HashSet<string> verified = SecModuleFiles.NewPathSet();

            try
            {
                bool online = true;
                SecModuleManifest manifest;
                string error;
                bool notDeployed;
                if (!TryFetchManifest(out manifest, out error, out notDeployed))
                {
                    if (notDeployed)
                    {
                        Logger.Log("SecModule - manifest not deployed (404).");
                        Rum("Manifest", EventState.Failed, LogLevel.INFO, "not deployed (404)");
                    }
                    else
                    {
                        Logger.LogWarning("SecModule - manifest unavailable. " + error);
                        RumFetchFailed("Manifest", LogLevel.WARNING, error);
                    }
                    online = false;
                    // Offline with no valid local copy, nothing is managed or verified.
                    if (!TryLoadLocalSigned(out manifest))
                        return SecModuleResult.Empty;
                }

                // The ordinal order makes runs repeatable: when the budget runs out, the modules
                // skipped are always those later in this order.
                foreach (string id in manifest.modules.Keys.OrderBy(delegate(string k) { return k; }, StringComparer.Ordinal))
                {
                    SecModuleEntry entry = manifest.modules[id];

                    string fullPath;
                    string resolveError;
                    if (!SecModuleFiles.TryResolve(_root, entry, out fullPath, out resolveError))
                    {
                        Logger.LogError("SecModule - " + id + " rejected. " + resolveError);
                        Rum("Validate", EventState.Failed, LogLevel.ERROR, id + " " + resolveError);
                        continue;
                    }
                    // Added before any hash check, so a module whose update fails still counts as
                    // managed but not as verified.
                    managed.Add(fullPath);
                    // Leftovers are handled first, so a backup moved back into place is what gets
                    // hashed next.
                    RecoverLeftovers(fullPath);

                    string currentSha = SecModuleFiles.Sha256File(fullPath);
                    // The hex strings must match exactly, including letter case.
                    if (string.Equals(currentSha, entry.dllSha256, StringComparison.Ordinal))
                    {
                        Logger.Log("SecModule - " + id + " " + entry.version + " up to date.");
                        verified.Add(fullPath);
                        continue;
                    }
                    // Offline, a file with the wrong hash is left untouched and is not reported as
                    // verified.
                    if (!online)
                        continue;
                    if (IsOverBudget)
                    {
                        Rum("Update", EventState.Failed, LogLevel.WARNING, id + " skipped - time budget exceeded");
                        continue;
                    }

                    if (TryUpdate(id, entry, fullPath, currentSha))
                        verified.Add(fullPath);
                }

                // Pruning follows only a freshly fetched manifest, so offline runs keep every
                // cached payload.
                if (online)
                    PruneCache(manifest);
            }
            catch (Exception excp)
            {
                // The sets keep whatever was added before the exception, and they are still
                // returned below.
                Logger.LogException(excp);
                RumExtensions.Append(new RumLogData(RumMinor, "Run", EventState.Exception, LogLevel.EXCEPTION).AddException(excp));
            }

            Logger.Log("SecModule - done. managed=" + managed.Count + " verified=" + verified.Count + " " + _stopwatch.ElapsedMilliseconds + "ms");
            return new SecModuleResult(managed, verified);
        }

        #region Manifest

        private bool TryFetchManifest(out SecModuleManifest manifest, out string error, out bool notDeployed)
        {
            manifest = null;

            // The raw bytes of the signed document are what the signature is checked over, so the
            // exact bytes that ship to disk are exact bytes that were verified.
            byte[] documentBytes;
            // Both documents are capped at 262144 bytes with the shorter manifest timeout and no
            // progress callbacks. notDeployed is decided by this first fetch alone.
            if (!TryHttpGet("/module/guard/alrano/modules.json", 262144, ManifestRequestTimeout, false, out documentBytes, out error, out notDeployed))
                return false;

            byte[] signatureBytes;
            bool missingSig;
            if (!TryHttpGet("/module/guard/alrano/modules.sig", 262144, ManifestRequestTimeout, false, out signatureBytes, out error, out missingSig))
            {
                // A 404 on the signature gives only a fixed message. Any other failure keeps the
                // fetch error after the prefix. notDeployed stays false because the document
                // itself was fetched.
                error = (missingSig ? "manifest unsigned (sig 404)" : "sig fetch failed. ") + (missingSig ? string.Empty : error);
                return false;
            }

            Dictionary<string, IndexMark> marks = LoadMarks();
            string signerKid;
            IndexMark signerMark;
            // The callback gives the verifier the stored mark for a key id, or a zero mark when
            // none is stored.
            if (!SecModuleFiles.TryVerifySigned(documentBytes, signatureBytes, _site, _keys, _floorIndex, delegate(string kid) { return Mark(marks, kid); }, out manifest, out signerKid, out signerMark, out error))
            {
                Logger.LogError("SecModule - manifest rejected. " + error);
                Rum("Verify", EventState.Failed, LogLevel.ERROR, error);
                return false;
            }

            // Accepted only now: a document that fails any of its checks must not be able to
            // overwrite the cached copy that the next offline run falls back to.
            try
            {
                string manifestPath = SecModuleFiles.LocalManifestPath(_root);
                Directory.CreateDirectory(Path.GetDirectoryName(manifestPath));
                // The signature is written before the document, and the signer's mark is saved
                // only after both writes succeed.
                WriteAtomic(SecModuleFiles.LocalSigPath(_root), signatureBytes);
                WriteAtomic(manifestPath, documentBytes);
                marks[signerKid] = signerMark;
                SaveMarks(marks);
            }
            catch (Exception excp)
            {
                // Persistence errors are only logged; the verified manifest is still used for this
                // run.
                Logger.LogException(excp);
            }

            Logger.Log("SecModule - manifest " + manifest.updatedAt + " index=" + signerMark.Index + " kid=" + signerKid + " modules=" + manifest.modules.Count);
            return true;
        }

        /// <summary>
        /// Verifies the cached pair with the same site, keys, floor and stored marks as a fetched
        /// one, but never updates the marks. It returns false when either file is missing.
        /// </summary>
        private bool TryLoadLocalSigned(out SecModuleManifest manifest)
        {
            manifest = null;
            try
            {
                string manifestPath = SecModuleFiles.LocalManifestPath(_root);
                string sigPath = SecModuleFiles.LocalSigPath(_root);
                if (!File.Exists(manifestPath) || !File.Exists(sigPath))
                    return false;

                Dictionary<string, IndexMark> marks = LoadMarks();
                string signerKid;
                IndexMark signerMark;
                string error;
                if (SecModuleFiles.TryVerifySigned(File.ReadAllBytes(manifestPath), File.ReadAllBytes(sigPath), _site, _keys, _floorIndex, delegate(string kid) { return Mark(marks, kid); }, out manifest, out signerKid, out signerMark, out error))
                    return true;

                Logger.LogWarning("SecModule - local manifest ignored. " + error);
                Rum("Verify", EventState.Failed, LogLevel.WARNING, "local " + error);
            }
            catch (Exception excp)
            {
                Logger.LogException(excp);
            }
            // Guarantees a null manifest on every false return, including after an exception.
            manifest = null;
            return false;
        }

        /// <summary>
        /// A null or unknown key id yields IndexMark(0, null), the same value LoadMarks leaves for
        /// entries it drops.
        /// </summary>
        static private IndexMark Mark(Dictionary<string, IndexMark> marks, string kid)
        {
            IndexMark mark;
            return ((kid != null) && marks.TryGetValue(kid, out mark)) ? mark : new IndexMark(0, null);
        }

        /// <summary>
        /// Reads index.json as a map from key id to mark. A missing file gives an empty map. A read
        /// or parse error is logged and returns whatever entries were copied before it.
        /// </summary>
        private Dictionary<string, IndexMark> LoadMarks()
        {
            Dictionary<string, IndexMark> marks = new Dictionary<string, IndexMark>(StringComparer.Ordinal);
            try
            {
                string path = Path.Combine(SecModuleFiles.LocalDirectory(_root), IndexFileName);
                if (!File.Exists(path))
                    return marks;

                Dictionary<string, IndexMark> loaded = JsonConvert.DeserializeObject<Dictionary<string, IndexMark>>(File.ReadAllText(path));
                if (loaded != null)
                {
                    foreach (KeyValuePair<string, IndexMark> pair in loaded)
                    {
                        // Marks with Index 0 or below are dropped, so they behave exactly like
                        // absent keys.
                        if (pair.Value.Index > 0)
                            marks[pair.Key] = pair.Value;
                    }
                }
            }
            catch (Exception excp)
            {
                Logger.LogException(excp);
            }
            return marks;
        }

        private void SaveMarks(Dictionary<string, IndexMark> marks)
        {
            // Written as UTF-8 without a byte order mark through the same temp-file swap used for
            // the manifest.
            WriteAtomic(Path.Combine(SecModuleFiles.LocalDirectory(_root), IndexFileName), new System.Text.UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(marks)));
        }

        #endregion

        #region Update

        private bool TryUpdate(string id, SecModuleEntry entry, string fullPath, string currentSha)
        {
            string pathNew = fullPath + SuffixNew;
            string pathBak = fullPath + SuffixBak;
            // Names the step that failed in log and RUM messages; it advances as each step starts.
            string stage = "download";

            try
            {
                string gzPath = Path.Combine(SecModuleFiles.LocalDirectory(_root), CacheDirName, entry.gzSha256 + ".gz");
                // A verified cached payload skips both the download and the _onDownloading
                // callback.
                if (!IsCachedGz(gzPath, entry))
                {
                    if (_onDownloading != null)
                        _onDownloading.Invoke();

                    byte[] gzBytes;
                    string error;
                    bool notDeployed;
                    // The declared gzip size is the byte cap, so a body longer than declared is
                    // refused, and progress percentages are relative to that size.
                    if (!TryHttpGet("/" + entry.path, entry.gzSize, RequestTimeout, true, out gzBytes, out error, out notDeployed))
                    {
                        Logger.LogError("SecModule - " + id + " " + stage + " failed. " + error);
                        RumFetchFailed("Update", LogLevel.ERROR, id + " " + stage + " " + error);
                        return false;
                    }
                    // A payload is cached only after its size and hash match, and IsCachedGz
                    // checks both again before any later reuse.
                    if (gzBytes.Length != entry.gzSize || !string.Equals(SecModuleFiles.Sha256(gzBytes), entry.gzSha256, StringComparison.Ordinal))
                    {
                        return Fail(id, stage, "gz mismatch size=" + gzBytes.Length);
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(gzPath));
                    WriteAtomic(gzPath, gzBytes);
                }

                stage = "decompress";
                Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                // The output is opened with FileMode.CreateNew, which throws if a stale staging
                // file exists.
                TryDelete(pathNew);

                long written;
                if (!TryDecompress(gzPath, pathNew, entry.dllSize, out written))
                    return Fail(id, stage, "decompress failed size=" + written);

                // TryDecompress only stops output from growing past the declared size. A short
                // stream, such as 900 bytes decoded where 1000 were declared, is caught here by
                // the size check.
                if (written != entry.dllSize || !string.Equals(SecModuleFiles.Sha256File(pathNew), entry.dllSha256, StringComparison.Ordinal))
                {
                    TryDelete(pathNew);
                    // The cached gzip is deleted too, so the next update downloads it again
                    // instead of decoding the same bytes.
                    TryDelete(gzPath);
                    return Fail(id, stage, "dll mismatch size=" + written);
                }

                stage = "signature";
                string signatureError;
                // The Authenticode and pinned-signer check runs on the staged file before it can
                // replace anything.
                if (!AuthenticodeVerifier.Verify(pathNew, out signatureError))
                {
                    TryDelete(pathNew);
                    return Fail(id, stage, signatureError);
                }

                stage = "replace";
                string replaceError;
                if (!TryReplace(pathNew, fullPath, pathBak, out replaceError))
                {
                    TryDelete(pathNew);
                    // The backup is moved back only when the swap left no file at the target; an
                    // intact old target is kept as it is.
                    if (!File.Exists(fullPath))
                        Restore(fullPath, pathBak);
                    return Fail(id, stage, replaceError);
                }

                stage = "verify";
                // The installed file is hashed again, because the swap could leave a different
                // file in place than the one checked.
                if (!string.Equals(SecModuleFiles.Sha256File(fullPath), entry.dllSha256, StringComparison.Ordinal))
                {
                    Restore(fullPath, pathBak);
                    return Fail(id, stage, "hash mismatch after replace - restored");
                }

                // The backup is kept until the installed hash has been confirmed.
                TryDelete(pathBak);
                // Logs the first 12 characters of the old and new hashes, or "(none)" when there
                // was no current hash.
                string from = string.IsNullOrEmpty(currentSha) ? "(none)" : currentSha.Substring(0, 12);
                Logger.Log("SecModule - " + id + " replaced " + from + " -> " + entry.dllSha256.Substring(0, 12) + " (" + entry.version + ")");
                Rum("Update", EventState.Succeeded, LogLevel.INFO, id + " " + entry.version + " " + from + "->" + entry.dllSha256.Substring(0, 12));
                return true;
            }
            catch (Exception excp)
            {
                Logger.LogException(excp);
                TryDelete(pathNew);
                // Restore does nothing when no backup exists, for example after a failure during
                // download.
                Restore(fullPath, pathBak);
                return Fail(id, stage, excp.Message);
            }
        }

        /// <summary>
        /// Always returns false, so each failing step can return it directly.
        /// </summary>
        private bool Fail(string id, string stage, string error)
        {
            Logger.LogError("SecModule - " + id + " " + stage + " failed. " + error);
            Rum("Update", EventState.Failed, LogLevel.ERROR, id + " " + stage + " " + error);
            return false;
        }

        static private bool IsCachedGz(string gzPath, SecModuleEntry entry)
        {
            try
            {
                // Any I/O error counts as a cache miss, which leads to a fresh download.
                return File.Exists(gzPath) && new FileInfo(gzPath).Length == entry.gzSize && string.Equals(SecModuleFiles.Sha256File(gzPath), entry.gzSha256, StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        ///   Decodes the gzip payload. The decoded size is capped at the size the signed manifest
        ///   promised, so a corrupt or hostile stream can never grow past the declared budget on disk.
        /// </summary>
        static private bool TryDecompress(string gzPath, string target, long expectedSize, out long written)
        {
            written = 0;
            using (FileStream input = new FileStream(gzPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (System.IO.Compression.GZipStream decoder = new System.IO.Compression.GZipStream(input, System.IO.Compression.CompressionMode.Decompress))
            using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write))
            {
                byte[] buffer = new byte[81920];
                int read;
                while ((read = decoder.Read(buffer, 0, buffer.Length)) > 0)
                {
                    written += read;
                    // The check runs before the write, so at most expectedSize bytes reach disk.
                    // For example, with expectedSize 100000 and full 81920-byte reads, the second
                    // read brings written to 163840 and returns false after only the first chunk
                    // was written.
                    if (written > expectedSize)
                        return false;
                    output.Write(buffer, 0, read);
                }
            }
            return true;
        }

        /// <summary>
        /// Swaps source into target, keeping the old target at backup, or simply moves source there
        /// when no target exists, in which case no backup is made.
        /// </summary>
        static private bool TryReplace(string source, string target, string backup, out string error)
        {
            error = null;
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    if (File.Exists(target))
                    {
                        FileAttributes attributes = File.GetAttributes(target);
                        if ((attributes & FileAttributes.ReadOnly) != 0)
                            File.SetAttributes(target, attributes & ~FileAttributes.ReadOnly);

                        TryDelete(backup);
                        // An earlier backup is removed first, so the backup left behind is the
                        // file just replaced. The final true argument tells File.Replace to ignore
                        // metadata merge errors.
                        File.Replace(source, target, backup, true);
                    }
                    else
                    {
                        File.Move(source, target);
                    }
                    return true;
                }
                catch (Exception excp) when ((excp is IOException || excp is UnauthorizedAccessException) && attempt < ReplaceRetryCount)
                {
                    System.Threading.Thread.Sleep(ReplaceRetryDelayMs);
                }
                catch (Exception excp)
                {
                    error = excp.GetType().Name + " " + excp.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Runs before each module is hashed. If a target is missing but its backup exists, the
        /// backup becomes the target. Staging and backup files are then removed in every case.
        /// </summary>
        static private void RecoverLeftovers(string fullPath)
        {
            string pathBak = fullPath + SuffixBak;
            try
            {
                if (!File.Exists(fullPath) && File.Exists(pathBak))
                    File.Move(pathBak, fullPath);
            }
            catch (Exception excp)
            {
                Logger.LogException(excp);
            }
            TryDelete(fullPath + SuffixNew);
            TryDelete(pathBak);
        }

        /// <summary>
        /// Puts the backup back in place of whatever is at the target; it does nothing when there
        /// is no backup.
        /// </summary>
        static private void Restore(string fullPath, string pathBak)
        {
            try
            {
                if (!File.Exists(pathBak))
                    return;

                TryDelete(fullPath);
                File.Move(pathBak, fullPath);
            }
            catch (Exception excp)
            {
                Logger.LogException(excp);
            }
        }

        private void PruneCache(SecModuleManifest manifest)
        {
            try
            {
                string cacheDirectory = Path.Combine(SecModuleFiles.LocalDirectory(_root), CacheDirName);
                if (!Directory.Exists(cacheDirectory))
                    return;

                // Kept names are compared ignoring case, and null entries or entries without a
                // gzip hash add nothing. If the cache holds A.gz and B.gz but the manifest lists
                // only A's hash, B.gz is deleted.
                HashSet<string> keep = new HashSet<string>(manifest.modules.Values.Where(delegate(SecModuleEntry e) { return (e != null) && (e.gzSha256 != null); }).Select(delegate(SecModuleEntry e) { return e.gzSha256 + ".gz"; }), StringComparer.OrdinalIgnoreCase);
                // Only top-level files are considered; subdirectories are left alone.
                foreach (string file in Directory.GetFiles(cacheDirectory))
                {
                    if (!keep.Contains(Path.GetFileName(file)))
                        TryDelete(file);
                }
            }
            catch (Exception excp)
            {
                Logger.LogException(excp);
            }
        }

        #endregion

        #region Http

        /// <summary>
        /// Tries every base URL in order, repeated for ApiConfig.RetryCount rounds, and returns on
        /// the first success. On failure, error describes the last attempt.
        /// </summary>
        private bool TryHttpGet(string urlPath, long maxBytes, TimeSpan requestTimeout, bool reportProgress, out byte[] data, out string error, out bool notFound)
        {
            data = null;
            error = "no cdn host";
            // Starts true only when at least one base URL exists, so an empty list is never
            // reported as not deployed.
            notFound = _baseUrls.Length > 0;

            FetchTrace trace = _lastFetch = new FetchTrace();
            for (int loop = 0; loop < ApiConfig.RetryCount; loop++)
            {
                foreach (string baseUrl in _baseUrls)
                {
                    if (IsOverBudget)
                    {
                        error = "time budget exceeded";
                        // Running out of time is reported as a connectivity failure, not as a 404.
                        notFound = false;
                        return false;
                    }

                    // Trailing slashes are trimmed from the base, so joining with a path that
                    // starts with "/" gives exactly one slash.
                    string url = baseUrl.TrimEnd('/') + urlPath;
                    Stopwatch elapsed = Stopwatch.StartNew();
                    int status;
                    Exception exception;
                    if (TryHttpGetOnce(url, maxBytes, requestTimeout, reportProgress, out data, out error, out status, out exception))
                    {
                        notFound = false;
                        return true;
                    }

                    // Only a 404 from every attempt counts as "not deployed"; any other failure
                    // is treated as a connectivity problem.
                    if (status != 404)
                        notFound = false;

                    trace.Uri = url;
                    trace.HttpStatus = status;
                    trace.WebStatus = (exception as WebException)?.Status;
                    trace.Exception = exception;
                    // Each entry holds the host, then either "HTTP n" or, when no status came
                    // back, the web status name, the exception type or the error, and then the
                    // elapsed milliseconds.
                    trace.Attempts.Add(string.Format("{0} {1} {2}ms", HostOf(url), (status == 0) ? ((trace.WebStatus.HasValue ? trace.WebStatus.Value.ToString() : null) ?? exception?.GetType().Name ?? error) : ("HTTP " + status), elapsed.ElapsedMilliseconds));

                    Logger.LogWarning("SecModule - GET " + url + " failed. " + error);
                }
            }
            return false;
        }

        private bool TryHttpGetOnce(string url, long maxBytes, TimeSpan requestTimeout, bool reportProgress, out byte[] data, out string error, out int status, out Exception exception)
        {
            data = null;
            error = null;
            status = 0;
            exception = null;

            try
            {
                TimeSpan remaining = Budget - _stopwatch.Elapsed;
                // The timeout is the smaller of the time left in the budget and the request
                // timeout, but never under 1000 ms. With 85 s used and a 30 s request timeout, it
                // is 5000 ms; with 89.5 s used, the floor gives 1000 ms.
                int timeoutMs = (int)Math.Max(1000, Math.Min(remaining.TotalMilliseconds, requestTimeout.TotalMilliseconds));

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Timeout = timeoutMs;
                request.ReadWriteTimeout = timeoutMs;
                request.AutomaticDecompression = DecompressionMethods.None;
                request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                // Accepts the server certificate only when the platform reports no SSL policy
                // errors for it.
                request.ServerCertificateValidationCallback = delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) { return errors == SslPolicyErrors.None; };

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    status = (int)response.StatusCode;
                    // An unknown length arrives as -1 and passes this check; the per-chunk check
                    // below then enforces the cap.
                    if (response.ContentLength > maxBytes)
                    {
                        error = "too large " + response.ContentLength;
                        return false;
                    }

                    using (Stream stream = response.GetResponseStream())
                    using (MemoryStream buffer = new MemoryStream())
                    {
                        byte[] chunk = new byte[81920];
                        int reportedPercent = -1;
                        int read;
                        while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                        {
                            if (buffer.Length + read > maxBytes)
                            {
                                error = "too large";
                                return false;
                            }
                            if (IsOverBudget)
                            {
                                error = "time budget exceeded";
                                return false;
                            }

                            buffer.Write(chunk, 0, read);
                            if (reportProgress && (_onProgress != null))
                            {
                                // The percentage is measured against maxBytes. With 40960 of 81920
                                // bytes read, it reports 50, and the callback fires only when the
                                // value changes.
                                int percent = (int)((buffer.Length * 100) / maxBytes);
                                if (percent != reportedPercent)
                                {
                                    reportedPercent = percent;
                                    _onProgress.Invoke(percent);
                                }
                            }
                        }
                        data = buffer.ToArray();
                        // An empty body is a failure but keeps its success status, so it never
                        // counts toward "not deployed".
                        return data.Length > 0;
                    }
                }
            }
            catch (WebException excp)
            {
                // An HTTP error status arrives as a WebException that carries a response. The
                // exception is left null here, so the attempt trace shows "HTTP n" rather than a
                // web status.
                HttpWebResponse response = excp.Response as HttpWebResponse;
                if (response != null)
                {
                    status = (int)response.StatusCode;
                    error = "HTTP " + status;
                    response.Close();
                    return false;
                }
                error = excp.GetType().Name + " " + excp.Message;
                exception = excp;
                return false;
            }
            catch (Exception excp)
            {
                error = excp.GetType().Name + " " + excp.Message;
                exception = excp;
                return false;
            }
        }

        static private string HostOf(string url)
        {
            Uri uri;
            // A string that is not an absolute URI is returned whole.
            return Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri.Host : url;
        }
        #endregion
        #region Util

        /// <summary>
        /// Writes to a ".tmp" sibling and then swaps it in, so a reader of path finds either the
        /// old contents or the complete new ones. Any existing ".tmp" file is overwritten.
        /// </summary>
        static private void WriteAtomic(string path, byte[] data)
        {
            string temporary = path + ".tmp";
            File.WriteAllBytes(temporary, data);
            if (File.Exists(path))
                File.Replace(temporary, path, null, true);
            else
                File.Move(temporary, path);
        }

        static private void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    // Attributes are reset first so a read-only file can still be deleted. Errors
                    // are logged and swallowed.
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
            }
            catch (Exception excp)
            {
                Logger.LogException(excp);
            }
        }

        static private void Rum(string evt, EventState state, LogLevel level, string message)
        {
            RumExtensions.Append(new RumLogData(RumMinor, evt, state, level).AddMessage(message));
        }

        /// <summary>
        /// Builds one RUM failure event from the most recent trace. TryCount is the number of
        /// failed attempts, Duration is in seconds with two decimals, and Uri is the last URL
        /// tried. ErrorCode is added only when a web status exists, and Flags only when an HTTP
        /// status exists.
        /// </summary>
        private void RumFetchFailed(string evt, LogLevel level, string message)
        {
            FetchTrace trace = _lastFetch;
            RumLogData log = new RumLogData(RumMinor, evt, EventState.Failed, level);
            if (trace == null)
            {
                RumExtensions.Append(log.AddMessage(message));
                return;
            }

            // The attempt list is appended after " | ", joined with "; ", and only when there was
            // at least one attempt.
            log.AddMessage((trace.Attempts.Count > 0) ? (message + " | " + string.Join("; ", trace.Attempts.ToArray())) : message)
                .AddProperty("TryCount", trace.Attempts.Count.ToString(CultureInfo.InvariantCulture))
                .AddProperty("Duration", trace.Elapsed.Elapsed.TotalSeconds.ToString("F2", CultureInfo.InvariantCulture))
                .AddProperty("Uri", trace.Uri);
            if (trace.WebStatus.HasValue)
                log.AddProperty("ErrorCode", ((int)trace.WebStatus.Value).ToString(CultureInfo.InvariantCulture));
            if (trace.HttpStatus != 0)
                log.AddProperty("Flags", trace.HttpStatus.ToString(CultureInfo.InvariantCulture));

            RumExtensions.Append(log.AddException(trace.Exception));
        }

        #endregion
    }
}
