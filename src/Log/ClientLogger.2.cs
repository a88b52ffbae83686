using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json;
using Brarovo.Front.Api.WebKDS.Utils;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Brarovo.Front.Api.WebKDS.Log
{ 
    /// <summary>
    /// Клиентский логгер webkdsClient — в своём отдельном log4net-файле.
    /// Поддерживает пару Info + Error для каждого вызова /log.
    /// </summary>
    public sealed class ClientLogger : IDisposable
    {
        const string LoggerName = "webkdsClient";
        const string LogFileName = "webkdsClient.log";
        const int RetentionDays = 5;
        static readonly TimeSpan CleanupInterval = TimeSpan.FromHours(12);

        private readonly Logger _logger;
        private readonly string _logsDir;
        private readonly Timer _cleanupTimer;

        public ClientLogger()
        {
            // Вычисляем каталог логов: на два уровня выше Configs, подкаталог Logs.
            try
            {
                // The logs folder is two levels above the configs folder, in its Logs subfolder.
                // If the lookup throws, _logsDir stays null and only a warning is written.
                var configsDir = new DirectoryInfo(PluginContext.Integration.GetConfigsDirectoryPath());
                var parentDir = configsDir.Parent?.Parent?.FullName;
                _logsDir = Path.Combine(parentDir ?? string.Empty, "Logs");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn("ClientLogger: unable to resolve logs directory: " + ex.Message);
            }

            // With no logs directory, the file name is relative and resolves against the process
            // working directory.
            _logger = ConfigureLogger(_logsDir);

            // Первичная чистка + периодическая каждые 12 часов.
            CleanupOldArchives();
            // The first cleanup runs at once in the constructor; the timer then repeats it every
            // CleanupInterval, starting one interval from now.
            _cleanupTimer = new Timer(_ => CleanupOldArchives(), null, CleanupInterval, CleanupInterval);
        }

        /// <summary>
        /// Записывает сообщение Info. Если time задан — подставляется в формат.
        /// </summary>
        public void Info(object data, DateTime? time)
        {
            var json = Serialize(data);
            var ts = time ?? DateTime.Now;
            // _logger is null when configuration failed, and then the message is dropped silently.
            // The layout prints only the message, so the timestamp and level are added here.
            _logger?.Log(typeof(ClientLogger), Level.Info, $"[{ts:dd.MM.yyyy HH:mm:ss.fff}] INFO - {json}", null);
        }

        /// <summary>
        /// Записывает сообщение Error. Если time задан — подставляется в формат.
        /// </summary>
        public void Error(object data, DateTime? time)
        {
            var json = Serialize(data);
            var ts = time ?? DateTime.Now;
            _logger?.Log(typeof(ClientLogger), Level.Error, $"[{ts:dd.MM.yyyy HH:mm:ss.fff}] ERROR - {json}", null);
        }

        public void Dispose()
        {
            // Each step has its own try, so a failure disposing the timer still lets the appenders
            // be removed.
            try { _cleanupTimer?.Dispose(); } catch { }
            try { _logger?.RemoveAllAppenders(); } catch { }
        }

        /// <summary>
        /// Конфигурация log4net-логгера на файл webkdsClient.log.
        /// Логгер сам по себе не глобальный — активен только для сообщений, отправленных через него.
        /// </summary>
        static Logger ConfigureLogger(string logsDir)
        {
            try
            {
                var repository = LogManager.GetRepository(Assembly.GetExecutingAssembly()) as Hierarchy;
                if (repository == null)
                    return null;

                var layout = new PatternLayout("%message%newline");
                layout.ActivateOptions();

                // Rolls daily. With StaticLogFileName the live file is always webkdsClient.log,
                // and PreserveLogFileNameExtension puts the date before ".log", e.g.
                // webkdsClient.2024-01-05.log, which is the shape ZipRolledLogs looks for.
                var appender = new RollingFileAppender
                {
                    Name = LoggerName,
                    File = string.IsNullOrEmpty(logsDir) ? LogFileName : Path.Combine(logsDir, LogFileName),
                    AppendToFile = true,
                    RollingStyle = RollingFileAppender.RollingMode.Date,
                    DatePattern = ".yyyy-MM-dd",
                    StaticLogFileName = true,
                    PreserveLogFileNameExtension = true,
                    Encoding = System.Text.Encoding.UTF8,
                    Layout = layout,
                    LockingModel = new FileAppender.ExclusiveLock(),
                };
                appender.ActivateOptions();

                var logger = repository.GetLogger(LoggerName) as Logger;
                if (logger == null)
                    return null;

                logger.Level = Level.All;
                // Additivity false keeps client messages out of the plugin's main log.
                logger.Additivity = false; // не пересылать в корневой логгер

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

        /// <summary>
        /// Удаление архивов старше RetentionDays дней.
        /// Сначала упаковываются ротированные файлы .log (без .zip),
        /// затем проверяются и удаляются старые .zip-архивы.
        /// </summary>
        private void CleanupOldArchives()
        {
            // Without a resolved logs folder there is nothing to clean, so both zipping and
            // deletion are skipped.
            if (string.IsNullOrEmpty(_logsDir) || !Directory.Exists(_logsDir))
                return;
            try
            {
                // Rolled .log files are zipped first, so the same pass can also delete those zips
                // once they are old enough.
                ZipRolledLogs();

                // The cutoff is a midnight date. With RetentionDays 5, on the 10th any archive
                // dated before the 5th is deleted.
                var cutoff = DateTime.Now.AddDays(-RetentionDays).Date;

                foreach (var file in Directory.GetFiles(_logsDir, LoggerName + ".*.zip", SearchOption.TopDirectoryOnly)
                    .Where(f =>
                    {
                        var name = Path.GetFileNameWithoutExtension(f);
                        var datePart = name.StartsWith(LoggerName + ".")
                            ? name.Substring((LoggerName + ".").Length)
                            : null;
                        // Files whose name part after "webkdsClient." does not parse as a date are
                        // kept.
                        return datePart != null && DateTime.TryParse(datePart, out var d) && d < cutoff;
                    }))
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

        /// <summary>
        /// Упаковка ротированных логов: находит файлы webkdsClient.*.log (старые ротации,
        /// дата в имени, без .zip) и упаковывает их в .zip, удаляя оригинал.
        /// Текущий файл webkdsClient.log под маску не попадает.
        /// </summary>
        void ZipRolledLogs()
        {
            foreach (var logFile in Directory.GetFiles(_logsDir, LoggerName + ".*.log", SearchOption.TopDirectoryOnly))
            {
                var zipPath = Path.ChangeExtension(logFile, ".zip");
                // An existing zip is never overwritten; the .log beside it is then left in place.
                if (File.Exists(zipPath))
                    continue; // уже упакован

                try
                {
                    using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                        zip.CreateEntryFromFile(logFile, Path.GetFileName(logFile), CompressionLevel.Optimal);
                    // The source is deleted only after the archive is written and closed; a
                    // failure keeps the .log and moves on to the next file.
                    File.Delete(logFile);
                    PluginContext.Log.Info("ClientLogger: archived " + Path.GetFileName(logFile));
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn("ClientLogger: zip error for " + Path.GetFileName(logFile) + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Сериализует data в JSON-строку через Newtonsoft.Json.
        /// При ошибке сериализации выводится строковое представление.
        /// </summary>
        static string Serialize(object data)
        {
            try
            {
                return JsonConvert.SerializeObject(data);
            }
            catch
            {
                // If serialization throws, ToString is used instead; null data gives an empty
                // string.
                return data?.ToString() ?? string.Empty;
            }
        }

    }
}
