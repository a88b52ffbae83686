/*
 * Ends running webkdsScreen processes and packs the webkdsScreen and webkdsClient logs into a zip
 * named with yesterday's date, pruning older archives. Launch first ends the processes, then finds
 * a Logs folder two levels above the configs directory, then archives. Last, it logs the URL and
 * the path of webkdsScreen.exe beside the executing assembly. Dispose ends the same processes
 * again. Archive failures are only logged, so they never stop Launch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using Brarovo.Front.Api.WebKDS.Settings;

namespace Brarovo.Front.Api.WebKDS.Services
{
    public class WebKDSScreenLauncher : IDisposable
    {
        private const string ProcessName = "webkdsScreen";
        private const string ClientName = "webkdsClient";
        private const string CustomerScreenLog = "webkdsScreen.log";
        private const string CustomerClientLog = "webkdsClient.log";
        /// <summary>
        /// Upper bound for the copy buffer; smaller files get a buffer of exactly their size.
        /// </summary>
        private const long BUFFER_SIZE = 4096;

        public void Launch(string url, AppSettings appSettings)
        {
            if (url == null)
            {
                throw new ArgumentNullException(nameof(url));
            }

            // A Kill failure here propagates out of Launch, because only the path lookup and the
            // archiving are guarded.
            KillAllCustomerScreenProcess();

            string cashServerLogsPath = null;
            try
            {
                // If a parent level is missing, the null-conditional chain gives null and
                // Path.Combine throws; the warning is logged and the path stays null.
                cashServerLogsPath = Path.Combine(new DirectoryInfo(PluginContext.Integration
                    .GetConfigsDirectoryPath())
                    ?.Parent
                    ?.Parent
                    ?.FullName, "Logs");
            }
            catch (Exception exc)
            {
                PluginContext.Log.Warn($"Unable to find logs directory: {exc.Message}");
            }

            // Called even with a null path; CreateZipArchive then fails inside its own catch and
            // only logs a warning.
            CreateZipArchive(cashServerLogsPath, appSettings.ExtendedLogging);
            var launchPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "webkdsScreen.exe");
            PluginContext.Log.Info($"WebKDSScreenApp launch [path: {launchPath}, url: {url}]");
        }

        public void Dispose()
        {
            KillAllCustomerScreenProcess();
        }

        private void CreateZipArchive(string cashServerLogsPath, bool logPerformance)
        {
            try
            {
                var cashServerLogFile = Path.Combine(cashServerLogsPath, CustomerScreenLog);

                // For a missing file, GetCreationTime returns a fixed early date instead of
                // throwing, so the Exists check below decides that case.
                var customerScreenLogFileDate = File.GetCreationTime(cashServerLogFile).Date;
                // A screen log created today is left alone; a missing or older log leads on to
                // archiving.
                if (File.Exists(cashServerLogFile) && customerScreenLogFileDate == DateTime.Now.Date)
                {
                    PluginContext.Log.Info($"Skip archive");
                    return;
                }

                // The name is yesterday's yyyy-MM-dd date followed by -webkdsScreen.zip, so a
                // second run on the same day stops at the Exists check.
                var resultZipPath = Path.Combine(cashServerLogsPath,
                    $"{DateTime.Now.AddDays(-1):yyyy-MM-dd}-{CustomerScreenLog.Replace(".log", ".zip")}");
                if (File.Exists(resultZipPath))
                {
                    PluginContext.Log.Info($"Archive exists {resultZipPath}");
                    return;
                }

                var cashServerClientLogFile = Path.Combine(cashServerLogsPath, CustomerClientLog);
                PluginContext.Log.Info(
                    $"Create archive for {cashServerLogFile} and {cashServerClientLogFile}. Log creation date: {customerScreenLogFileDate}. Result path: {resultZipPath}");
                // Each log is deleted only after it has been copied in; if copying throws, the
                // delete is skipped.
                AddFileToZip(resultZipPath, cashServerLogFile);
                File.Delete(cashServerLogFile);

                AddFileToZip(resultZipPath, cashServerClientLogFile);
                File.Delete(cashServerClientLogFile);
                // Old archives are chosen as any zip in the folder whose name contains
                // webkdsScreen.zip.
                var oldArchives = Directory
                    .GetFiles(cashServerLogsPath, "*.zip", SearchOption.TopDirectoryOnly)
                    .Where(x => x.Contains(CustomerScreenLog.Replace(".log", ".zip")));
                foreach (var oldArchive in oldArchives)
                {
                    // A name such as yyyy-MM-dd-webkdsScreen.zip splits on '-' into year, month,
                    // day and the rest; a name without three leading numbers makes int.Parse
                    // throw, ending the loop in the outer catch.
                    var archiveDateParts = Path.GetFileName(oldArchive).Split('-');
                    var archiveDate = new DateTime(int.Parse(archiveDateParts[0]), int.Parse(archiveDateParts[1]),
                        int.Parse(archiveDateParts[2]));
                    // Archives dated earlier than five days before today are deleted; the one from
                    // exactly five days ago is kept.
                    if (archiveDate < DateTime.Now.AddDays(-5).Date)
                    {
                        File.Delete(oldArchive);
                    }
                }
            }
            catch (Exception exc)
            {
                PluginContext.Log.Warn($"Unable to create archive: {exc.Message}");
                // With extended logging, the full exception text, stack trace included, is logged
                // as well.
                if (logPerformance)
                {
                    PluginContext.Log.Warn($"Unable to create archive: {exc}");
                }
            }
        }

        private static void AddFileToZip(string zipFilename, string fileToAdd)
        {
            // OpenOrCreate lets both logs go into the same archive over two calls; an existing
            // part with the same name is removed first so the new copy replaces it.
            using (var zip = Package.Open(zipFilename, FileMode.OpenOrCreate))
            {
                // The part URI is built from the file name alone, so the archive keeps no folder
                // structure.
                var destFilename = PackUriHelper.CreatePartUri(new Uri(".\\" + Path.GetFileName(fileToAdd), UriKind.Relative));
                if (zip.PartExists(destFilename))
                {
                    zip.DeletePart(destFilename);
                }

                PackagePart part = zip.CreatePart(destFilename, String.Empty, CompressionOption.Normal);
                using (var fileStream = new FileStream(fileToAdd, FileMode.Open, FileAccess.Read))
                {
                    using (var dest = part.GetStream())
                    {
                        CopyStream(fileStream, dest);
                    }
                }
            }
        }

        private static void CopyStream(FileStream inputStream, Stream outputStream)
        {
            // A 10,000-byte file is copied in reads of 4096, 4096 and 1808; an empty file gets a
            // zero-length buffer, Read returns 0 and nothing is written.
            long bufferSize = inputStream.Length < BUFFER_SIZE ? inputStream.Length : BUFFER_SIZE;
            var buffer = new byte[bufferSize];
            var bytesRead = 0;
            long bytesWritten = 0;
            while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                outputStream.Write(buffer, 0, bytesRead);
                bytesWritten += bufferSize;
            }
        }

        private void KillAllCustomerScreenProcess()
        {
            // Every process named webkdsScreen is killed, whoever started it.
            var processes = Process.GetProcessesByName(ProcessName);
            foreach (Process ws in processes)
            {
                ws.Kill();
            }
        }
    }
}
