using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using Launcher.Implement.Log;

namespace Launcher.Implement
{
    public static class Util
    {
        /// <summary>
        /// The launcher's own folder, where the game's files live.
        /// </summary>
        public static DirectoryInfo CurrentDirectory => new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>
        /// Makes root/name an empty folder and returns its path.
        /// </summary>
        public static string InitTempDirectory(string root, string name)
        {
            var path = Path.Combine(root, name);
            DeleteDirectory(path);
            Directory.CreateDirectory(path);
            return path;
        }

        public static void DeleteDirectory(string path)
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }

        /// <summary>
        /// True when the file is gone afterwards, also when it never existed.
        /// </summary>
        public static bool TryDeleteFile(string path)
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch (DirectoryNotFoundException)
            {
                return true;
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return false;
            }
        }

        public static bool TryParseVersion(string text, out Version version)
        {
            return Version.TryParse(text, out version);
        }

        /// <summary>
        /// The file's SHA-256 in lowercase hex, the form of a scheme's hash.
        /// </summary>
        public static string CreateFileHash(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// Lets users delete and replace the folder and everything below it.
        /// </summary>
        public static void AddRemoveRuleRecursive(DirectoryInfo root)
        {
            try
            {
                var rule = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.Modify, AccessControlType.Allow);
                foreach (var directory in root.GetDirectories("*", SearchOption.AllDirectories).Prepend(root))
                {
                    var security = directory.GetAccessControl();
                    security.AddAccessRule(rule);
                    directory.SetAccessControl(security);

                    foreach (var file in directory.GetFiles())
                    {
                        var fileSecurity = file.GetAccessControl();
                        fileSecurity.AddAccessRule(rule);
                        file.SetAccessControl(fileSecurity);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }
    }
}
