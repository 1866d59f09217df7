/*
 * Checks that CompressionUtils refuses a zip whose entry path climbs out of the target folder, and
 * that nothing lands outside it.
 */
using System;
using System.IO;
using System.IO.Compression;
using Launcher.Implement.Compression;
using Xunit;

namespace Launcher.Tests
{
    public class CompressionUtilsTests
    {
        [Fact]
        public void ZipEntryThatWouldLandOutsideTheFolder_IsRefused()
        {
            // A GUID-named folder under the temp path keeps runs apart; finally removes it even
            // when an assert fails.
            var root = Path.Combine(Path.GetTempPath(), "launcher-zip-" + Guid.NewGuid().ToString("N"));
            var zipPath = Path.Combine(root, "package.zip");
            Directory.CreateDirectory(root);
            try
            {
                using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    // An ordinary entry comes first, so the refusal happens mid-archive, after one
                    // file was already extracted into tmp.
                    zip.CreateEntry("Data/a.txt.gz");
                    // Resolved against root/tmp, this entry points at root/escaped.txt.gz, the
                    // file the second assert expects to be absent.
                    zip.CreateEntry("../escaped.txt.gz");
                }

                Assert.False(CompressionUtils.TryDecompress(zipPath, Path.Combine(root, "tmp"), out _));
                Assert.False(File.Exists(Path.Combine(root, "escaped.txt.gz")));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
