// Stand-in for the game's update server, not the server itself: the p22 API and the CDN that serves
// packages, schemes and maintenance.txt, on one 127.0.0.1 port. Every answer is computed from a
// folder of the served version's files:
//   POST /p22                     {file, version, hash, v_check, v_check_url2} for the posted version
//   GET  /{hash}/{name}.zip       every file gzipped as name.gz, and scheme.json.gz; name is the
//                                 version (the full package) or patch-{version}
//   GET  /{hash}/scheme.json.gz   the version and each file's directory, file and SHA-256
//   GET  /maintenance.txt         the folder's maintenance.txt, when it has one
// Usage: UpdateServer.exe PORT FOLDER VERSION [V_CHECK V_CHECK_URL2]
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.UpdateServer
{
    public class UpdateServer : IDisposable
    {
        private const string MaintenanceFile = "maintenance.txt";

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;
        private readonly string _version;
        private readonly string _vCheck;
        private readonly string _vCheckUrl2;

        public UpdateServer(int port, string folder, string version, string vCheck = null, string vCheckUrl2 = null)
        {
            _folder = Path.GetFullPath(folder);
            _version = version;
            _vCheck = vCheck;
            _vCheckUrl2 = vCheckUrl2;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Task.Run(() => Serve());
        }

        public static void Main(string[] args)
        {
            using (new UpdateServer(int.Parse(args[0]), args[1], args[2], args.ElementAtOrDefault(3), args.ElementAtOrDefault(4)))
            {
                Console.WriteLine("serving " + args[1] + " as " + args[2] + " on port " + args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                using (var response = context.Response)
                {
                    try
                    {
                        var body = Answer(context.Request);
                        if (body == null)
                        {
                            response.StatusCode = 404;
                            continue;
                        }
                        response.ContentLength64 = body.Length;
                        response.OutputStream.Write(body, 0, body.Length);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e);
                        response.StatusCode = 500;
                    }
                }
            }
        }

        private byte[] Answer(HttpListenerRequest request)
        {
            var path = request.Url.AbsolutePath;
            var scheme = Scheme();
            var hash = Sha256(Encoding.UTF8.GetBytes(scheme));

            if (request.HttpMethod == "POST" && path == "/p22")
            {
                string clientVersion;
                using (var reader = new StreamReader(request.InputStream))
                    clientVersion = (string)JObject.Parse(reader.ReadToEnd())["version"];

                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
                {
                    file = clientVersion == _version ? string.Empty : "patch-" + _version,
                    version = _version,
                    hash,
                    v_check = _vCheck,
                    v_check_url2 = _vCheckUrl2
                }));
            }

            if (request.HttpMethod != "GET")
                return null;
            if (path == "/" + MaintenanceFile)
                return File.Exists(Path.Combine(_folder, MaintenanceFile)) ? File.ReadAllBytes(Path.Combine(_folder, MaintenanceFile)) : null;
            if (path == $"/{hash}/scheme.json.gz")
                return Gzip(Encoding.UTF8.GetBytes(scheme));
            if (path == $"/{hash}/{_version}.zip" || path == $"/{hash}/patch-{_version}.zip")
                return Package(scheme);
            return null;
        }

        private string[] GameFiles()
        {
            return Directory.GetFiles(_folder, "*", SearchOption.AllDirectories)
                .Select(file => file.Substring(_folder.Length + 1).Replace('\\', '/'))
                .Where(file => file != MaintenanceFile)
                .OrderBy(file => file, StringComparer.Ordinal)
                .ToArray();
        }

        private string Scheme()
        {
            return JsonConvert.SerializeObject(new
            {
                version = _version,
                files = GameFiles().Select(file => new
                {
                    directory = Path.GetDirectoryName(file).Replace('\\', '/'),
                    file = Path.GetFileName(file),
                    hash = Sha256(File.ReadAllBytes(Path.Combine(_folder, file)))
                })
            });
        }

        private byte[] Package(string scheme)
        {
            using (var buffer = new MemoryStream())
            {
                using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
                {
                    foreach (var file in GameFiles())
                        Add(zip, file + ".gz", Gzip(File.ReadAllBytes(Path.Combine(_folder, file))));
                    Add(zip, "scheme.json.gz", Gzip(Encoding.UTF8.GetBytes(scheme)));
                }
                return buffer.ToArray();
            }
        }

        private static void Add(ZipArchive zip, string name, byte[] content)
        {
            using (var entry = zip.CreateEntry(name).Open())
                entry.Write(content, 0, content.Length);
        }

        private static byte[] Gzip(byte[] data)
        {
            using (var buffer = new MemoryStream())
            {
                using (var gzip = new GZipStream(buffer, CompressionMode.Compress))
                    gzip.Write(data, 0, data.Length);
                return buffer.ToArray();
            }
        }

        private static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
        }
    }
}
