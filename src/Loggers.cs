/*
 * Gives the client one named log4net logger whose folder depends on the edition, and offers
 * helpers to flush, close, zip or delete the files in that folder. Connection creates the logger
 * on first access, and LogFolder reads IsSelsatiaVersion, so that flag must be set before anything
 * logs. ZipLogFiles and ClearLogFiles both take their file list from LogFolder. ClearLogFiles
 * closes every appender first, so any logging after it loses its entries.
 */
using System.Collections.Generic;
using System.IO;
using log4net;
using log4net.Appender;
using Ionic.Zip;
using LibSdaClient;

namespace SdaWindowsClient
{
    // Purpose of Loggers class:
    // Provide an easier mechanism to define loggers (namely with correct namespace) and
    // for some utility functionality like flushing, archiving and removing of all log files.
    internal static class Loggers
    {
        private static ILog _connectionLog;

        public static ILog Connection
        {
            get
            {
                // The folder property is stored before this class first calls GetLogger, so the
                // path is known when the logger is first used; later accesses reuse the cached
                // logger.
                if (_connectionLog == null)
                {
                    // Client.exe.config's file appender writes into %property{LogFolder}, the
                    // folder that GetLogFiles reads.
                    GlobalContext.Properties["LogFolder"] = LogFolder;
                    _connectionLog = LogManager.GetLogger("SdaWindowsClient.Connection");
                }
                return _connectionLog;
            }
        }

        public static void FlushBuffers()
        {
            foreach (var appender in LogManager.GetRepository().GetAppenders())
            {
                // Only buffering appenders hold unwritten events, so all other appenders are
                // skipped.
                var bufferredAppender = appender as BufferingAppenderSkeleton;
                if (bufferredAppender != null)
                {
                    bufferredAppender.Flush();
                }
            }
        }

        public static void EnforceClosingLogFiles()
        {
            // Flushing before Close lets buffered events reach the files before the appenders
            // shut.
            FlushBuffers();

            foreach (var appender in LogManager.GetRepository().GetAppenders())
            {
                appender.Close();
            }

            // also close the Sda logs
            SdaClient.EnforceClosingLogFiles();
        }

        public static void ZipLogFiles(string fileName)
        {
            // recreate file if it exists
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

            // Flushed first so the archive holds the latest entries.
            FlushBuffers();

            IEnumerable<string> files = GetLogFiles();

            using (ZipFile zip = new ZipFile(fileName))
            {
                zip.AddFiles(files);
                zip.Save();
            }
        }

        public static void ClearLogFiles()
        {
            // The list is taken before the appenders close. Closing releases the file handles so
            // File.Delete can succeed, and a file that still fails to delete is left in place
            // without notice.
            IEnumerable<string> files = GetLogFiles();

            EnforceClosingLogFiles();

            foreach (var file in files)
            {
                try
                {
                    File.Delete(file);
                }
                catch (System.Exception)
                {
                }
            }
        }

        private static IEnumerable<string> GetLogFiles()
        {
            // Only files directly in the folder are listed, not those in subfolders.
            return Directory.EnumerateFiles(LogFolder);
        }

        private static string LogFolder => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), SdaExtensionUtils.IsSelsatiaVersion ? Path.Combine("Selsatia", "QuadeRix", "Logging") : Path.Combine("SecureDeviceAccess", "Logs"));
    }
}
