/*
 * Three TryDecompress overloads unpack data: a zip into a folder, one gzip file onto disk, and
 * gzip bytes into UTF-8 text. Each catches every exception, logs it through Logger and returns
 * false, so callers branch on the bool rather than catch. Out values are set before the try, so on
 * failure text is null and files holds whatever was extracted before the failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Launcher.Implement.Log;

namespace Launcher.Implement.Compression
{
    public static class CompressionUtils
    {
        /// <summary>
        /// Extracts the zip's file entries into folder. files are their paths relative to it. A zip
        /// with an entry that would land outside the folder is refused.
        /// </summary>
        public static bool TryDecompress(string zipPath, string folder, out List<string> files)
        {
            files = new List<string>();
            try
            {
                // The trailing separator makes the prefix test below exact. With folder
                // C:\game\tmp, a target C:\game\tmp2\x would pass a bare C:\game\tmp prefix but
                // fails C:\game\tmp\.
                var basePath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                using (var zip = ZipFile.OpenRead(zipPath))
                {
                    foreach (var entry in zip.Entries)
                    {
                        // Directory entries have an empty Name. Their folders come into being
                        // through CreateDirectory for the files below them, so an empty directory
                        // in the zip is not reproduced.
                        if (string.IsNullOrEmpty(entry.Name))
                            continue;

                        // GetFullPath resolves .. segments. An entry ../a.gz extracted into tmp
                        // becomes the parent's a.gz, fails the prefix test, and the whole call
                        // returns false; entries extracted before it stay on disk.
                        var target = Path.GetFullPath(Path.Combine(basePath, entry.FullName));
                        if (!target.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                            return Logger.LogError("zip entry outside the folder. " + entry.FullName);

                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // true overwrites a file already at target, so repeating the extraction
                        // into the same folder succeeds.
                        entry.ExtractToFile(target, true);
                        // Records the entry's path inside the zip, not the resolved target path.
                        files.Add(entry.FullName);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// Writes the content of one gzip file to targetPath.
        /// </summary>
        public static bool TryDecompress(string gzPath, string targetPath)
        {
            try
            {
                // For a bare file name GetDirectoryName gives an empty string, which
                // CreateDirectory rejects. The catch then turns that into false, so targetPath
                // needs a folder part.
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                // File.Create truncates an existing targetPath. Data that is not gzip throws
                // during CopyTo, after the target file was already created.
                using (var source = new GZipStream(File.OpenRead(gzPath), CompressionMode.Decompress))
                using (var target = File.Create(targetPath))
                {
                    source.CopyTo(target);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return false;
            }
        }

        /// <summary>
        /// Unzips gzip data in memory and reads it as UTF-8 text.
        /// </summary>
        public static bool TryDecompress(byte[] data, out string text)
        {
            text = null;
            try
            {
                // Bytes that are not gzip throw while ReadToEnd pulls from the stream, which the
                // catch turns into false with text left null.
                using (var source = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                using (var reader = new StreamReader(source, Encoding.UTF8))
                {
                    text = reader.ReadToEnd();
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return false;
            }
        }
    }
}
