/*
 * Checks that the files in the log folder are packed into one zip archive and then deleted: the
 * current Client.log and an older rotated Client.log.1. The constructor calls the empty
 * TestFolders.Use only to make the static constructor of TestFolders run, which moves every folder
 * to a temp folder before any logger writes.
 */
using System.IO;
using System.Linq;
using Ionic.Zip;
using Xunit;

namespace SdaWindowsClient.Tests
{
    public class LoggersTests
    {
        public LoggersTests()
        {
            TestFolders.Use();
        }

        [Fact]
        public void LogFilesAreZippedAndCleared()
        {
            string logFolder = Path.Combine(TestFolders.LocalAppData, "SecureDeviceAccess", "Logs");
            // A rotated log is written beside the current one, so the archive must hold two
            // entries.
            File.WriteAllText(Path.Combine(logFolder, "Client.log.1"), "an older log");
            Loggers.Connection.Info("a line for the log file");
            string zipFile = Path.Combine(TestFolders.Root, "logs.zip");
            // The target path already holds plain text, so the test only passes if ZipLogFiles
            // writes a readable archive over it, because ZipFile.Read cannot open that text.
            File.WriteAllText(zipFile, "an older archive");

            Loggers.ZipLogFiles(zipFile);

            using (var zip = ZipFile.Read(zipFile))
            {
                // Only bare file names are compared, sorted, so neither the folders inside the
                // archive nor the order of its entries matters.
                Assert.Equal(new[] { "Client.log", "Client.log.1" }, zip.EntryFileNames.Select(Path.GetFileName).OrderBy(n => n));
                // EndsWith("Client.log") picks the current log, not Client.log.1, and that entry
                // must hold the line logged above.
                Assert.Contains("a line for the log file", new StreamReader(zip[zip.EntryFileNames.First(n => n.EndsWith("Client.log"))].OpenReader()).ReadToEnd());
            }

            Loggers.ClearLogFiles();
            // Every file must be gone, the rotated one included.
            Assert.Empty(Directory.GetFiles(logFolder));
        }
    }
}
