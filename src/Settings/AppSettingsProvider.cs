/*
 * Ensures appsettings.json exists in a directory and still parses, and writes a default file when
 * the file is missing or unreadable. The static CreateIfNotExists runs before any host or instance
 * exists. It deserializes the file into AppSettingsRoot, whose single AppSettings property matches
 * the top-level AppSettings key. Instances only hold the AppSettings object their creator passes
 * in.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace Brarovo.Front.Api.WebKDS.Settings
{
    public class AppSettingsProvider
    {
        private const string AppSettingsFileName = "appsettings.json";

        private readonly AppSettings _appSettings;

        public AppSettingsProvider(AppSettings appSettings)
        {
            // Throws when given null, so an instance always holds a settings object.
            _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        }

        /// <summary>
        /// Проверяет файл настроек на существование и корректность, при необходимости создаёт его заново
        /// </summary>
        public static void CreateIfNotExists(string appSettingsDirectory)
        {
            // A null directory is rejected before any path is built or anything is logged.
            if (appSettingsDirectory == null)
            {
                throw new ArgumentNullException(nameof(appSettingsDirectory));
            }

            var appSettingsPath = Path.Combine(appSettingsDirectory, AppSettingsFileName);
            PluginContext.Log.Info($"Checking {nameof(_appSettings)} config, path: {appSettingsPath}...");

            var settingsFileExists = File.Exists(appSettingsPath);

            if (settingsFileExists == false)
            {
                PluginContext.Log.Info($"File {appSettingsPath} does not exist. Create it...");
                CreateSettingsFile(appSettingsPath);
                PluginContext.Log.Info($"File {appSettingsPath} created.");
            }
            else
            {
                PluginContext.Log.Info($"File {appSettingsPath} exists. Checking it for consistency...");
                try
                {
                    var parsedSettings = JsonConvert.DeserializeObject<AppSettingsRoot>(System.IO.File.ReadAllText(appSettingsPath));
                    // Content that deserializes to null, such as an empty file or the literal
                    // null, takes the same recreate path as a parse error. Only the root object is
                    // checked: a file holding {} parses to a root with a null AppSettings and
                    // still counts as consistent.
                    if (parsedSettings == null)
                    {
                        throw new Exception($"File {appSettingsPath} is empty.");
                    }
                    PluginContext.Log.Info($"File {appSettingsPath} is consistent.");
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"There were error during {appSettingsPath} check: {ex.Message}", ex);
                    PluginContext.Log.Info($"File {appSettingsPath} is inconsistent. Trying to recreate it...");
                    try
                    {
                        // Overwrites the existing file with defaults, discarding whatever it held.
                        CreateSettingsFile(appSettingsPath);

                        PluginContext.Log.Info($"File {appSettingsPath} recreated.");
                    }
                    catch (Exception exInner)
                    {
                        PluginContext.Log.Error($"Unable to recreate settings file {appSettingsPath}. Plugin will be closed. Reason: {exInner.Message}", exInner);
                        // The write failure propagates to the caller, so the plugin constructor
                        // that calls this method fails. When the file was simply missing, a write
                        // failure propagates too, because that branch has no catch.
                        throw;
                    }
                }
            }
        }

        private static void CreateSettingsFile(string appSettingsPath)
        {
            var appSettingsRoot = new AppSettingsRoot
            {
                AppSettings = new AppSettings()
            };

            // Writes indented JSON with a new AppSettings nested under a top-level AppSettings
            // key.
            File.WriteAllText(appSettingsPath, JsonConvert.SerializeObject(appSettingsRoot, Formatting.Indented));
        }
    }

    /// <summary>
    /// Wrapper matching the file's layout, in which the settings sit under a top-level AppSettings
    /// key.
    /// </summary>
    public class AppSettingsRoot
    {
        public AppSettings AppSettings { get; set; }
    }
}
