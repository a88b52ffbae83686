/*
 * Writes client-sent records as JSON message lines into a dedicated log4net logger whose file
 * rolls daily, and keeps the log folder pruned. The constructor resolves the Logs folder,
 * configures the logger and runs cleanup once, then repeats it every 12 hours on a timer. Cleanup
 * zips each rolled daily file, deletes the original, and then removes zip archives older than the
 * retention window. Errors in setup, zipping and cleanup are logged as warnings and swallowed.
 * When the logger is null, Info and Error do nothing.
 */
namespace Brarovo.Front.Api.WebKDS.Log
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Threading;

    using log4net;
    using log4net.Appender;
    using log4net.Core;
    using log4net.Layout;
    using log4net.Repository.Hierarchy;
    using Newtonsoft.Json;

    public sealed class ClientLogger : IDisposable
    {
        private const string LoggerName = "webkdsClient";
        private const string LogFileName = "webkdsClient.log";
        private const int RetentionDays = 5;
        private static readonly TimeSpan CleanupInterval = TimeSpan.FromHours(12);

        private readonly Logger _logger;
        private readonly string _logsDir;
        private readonly Timer _cleanupTimer;

        public ClientLogger()
        {
            try
            {
                // Goes two levels above the configs folder: a configs path of C:\App\Data\Configs
                // gives C:\App\Logs. If the parent chain runs out, this gives the relative path
                // "Logs". If an exception occurs, _logsDir stays null, and cleanup is then
                // skipped.
                _logsDir = Path.Combine(
                    new DirectoryInfo(PluginContext.Integration.GetConfigsDirectoryPath())?.Parent?.Parent?.FullName ?? string.Empty,
                    "Logs");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("ClientLogger: unable to resolve logs directory: " + ex.Message);
            }

            _logger = ConfigureLogger(_logsDir);
            CleanupOldArchives();
            // The first timer tick comes only after one interval, because the line above has
            // already done the immediate pass.
            _cleanupTimer = new Timer(_ => CleanupOldArchives(), null, CleanupInterval, CleanupInterval);
        }

        public void Info(object data, DateTime? time)
        {
            var json = Serialize(data);
            var timestamp = time ?? DateTime.Now;
            // The layout prints only the message, so this bracketed prefix is the only timestamp
            // in the file. It uses the caller's time when one is given.
            _logger?.Log(typeof(ClientLogger), Level.Info, $"[{timestamp:dd.MM.yyyy HH:mm:ss.fff}] INFO - {json}", null);
        }

        public void Error(object data, DateTime? time)
        {
            var json = Serialize(data);
            var timestamp = time ?? DateTime.Now;
            _logger?.Log(typeof(ClientLogger), Level.Error, $"[{timestamp:dd.MM.yyyy HH:mm:ss.fff}] ERROR - {json}", null);
        }

        public void Dispose()
        {
            // Each step has its own try block, so a failure while disposing the timer still lets
            // the appenders be removed.
            try { _cleanupTimer?.Dispose(); }
            catch { }
            try { _logger?.RemoveAllAppenders(); }
            catch { }
        }

        private static Logger ConfigureLogger(string logsDir)
        {
            try
            {
                var repository = LogManager.GetRepository(Assembly.GetExecutingAssembly()) as Hierarchy;
                if (repository == null)
                    return null;

                var layout = new PatternLayout("%message%newline");
                layout.ActivateOptions();

                // With date rolling, a static file name and the extension preserved, writing stays
                // in webkdsClient.log. Past days are renamed to webkdsClient.<yyyy-MM-dd>.log,
                // which is the shape ZipRolledLogs looks for.
                var appender = new RollingFileAppender
                {
                    Name = LoggerName,
                    File = string.IsNullOrEmpty(logsDir) ? LogFileName : Path.Combine(logsDir, LogFileName),
                    AppendToFile = true,
                    RollingStyle = RollingFileAppender.RollingMode.Date,
                    DatePattern = ".yyyy-MM-dd",
                    StaticLogFileName = true,
                    PreserveLogFileNameExtension = true,
                    Encoding = Encoding.UTF8,
                    Layout = layout,
                    LockingModel = new FileAppender.ExclusiveLock()
                };
                appender.ActivateOptions();

                if (!(repository.GetLogger(LoggerName) is Logger logger))
                    return null;

                logger.Level = Level.All;
                // Turning additivity off keeps these records out of the parent and root appenders.
                logger.Additivity = false;
                logger.AddAppender(appender);
                repository.Configured = true;

                return logger;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("ClientLogger: failed to configure logger: " + ex.Message);
                return null;
            }
        }

        private void CleanupOldArchives()
        {
            if (string.IsNullOrEmpty(_logsDir) || !Directory.Exists(_logsDir))
                return;

            try
            {
                ZipRolledLogs();

                // The cutoff is midnight five days back. An archive dated six days ago is older
                // and is deleted; one dated exactly five days ago equals the cutoff and is kept.
                var cutoff = DateTime.Now.AddDays(-RetentionDays).Date;
                var pattern = LoggerName + ".*.zip";
                var stale = Directory.GetFiles(_logsDir, pattern, SearchOption.TopDirectoryOnly)
                                     .Where(f =>
                                     {
                                         var name = Path.GetFileNameWithoutExtension(f);
                                         // The date text between the logger name and .zip is
                                         // parsed with the current culture. Archives whose suffix
                                         // does not parse are never deleted.
                                         var suffix = name.StartsWith(LoggerName + ".") ? name.Substring((LoggerName + ".").Length) : null;
                                         return suffix != null
                                             && DateTime.TryParse(suffix, out var date)
                                             && date < cutoff;
                                     });

                foreach (var file in stale)
                {
                    File.Delete(file);
                    PluginContext.Log.Info("ClientLogger: deleted old archive " + Path.GetFileName(file));
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("ClientLogger: cleanup error: " + ex.Message);
            }
        }

        private void ZipRolledLogs()
        {
            var pattern = LoggerName + ".*.log";
            foreach (var logFile in Directory.GetFiles(_logsDir, pattern, SearchOption.TopDirectoryOnly))
            {
                var zipFile = Path.ChangeExtension(logFile, ".zip");
                // If a zip with that name already exists, the file is skipped, and the log file is
                // left in place as well.
                if (File.Exists(zipFile))
                    continue;

                try
                {
                    using (var archive = ZipFile.Open(zipFile, ZipArchiveMode.Create))
                        archive.CreateEntryFromFile(logFile, Path.GetFileName(logFile), CompressionLevel.Optimal);

                    // The original is deleted only after the archive has been closed, so a failed
                    // zip keeps the log file.
                    File.Delete(logFile);
                    PluginContext.Log.Info("ClientLogger: archived " + Path.GetFileName(logFile));
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn("ClientLogger: zip error for " + Path.GetFileName(logFile) + ": " + ex.Message);
                }
            }
        }

        private static string Serialize(object data)
        {
            // If JSON serialization throws, ToString is used instead, and an empty string for
            // null.
            try { return JsonConvert.SerializeObject(data); }
            catch { return data?.ToString() ?? string.Empty; }
        }
    }
}
