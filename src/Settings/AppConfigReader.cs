/*
 * Turns the plugin's XML config file into an AppSettings object. Read first calls
 * EnsureConfigExists, which keeps a well-formed file, rebuilds one from a legacy appsettings.json,
 * or writes defaults. It then opens the file through ConfigurationManager and reads each key with
 * GetValue, falling back to Properties.Settings.Default. SaveSetting edits one value directly in
 * the XML. The file on disk is the only state shared between these calls; the class holds none in
 * memory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.WebKDS.Settings
{
    /// <summary>
    /// Читает настройки плагина из Brarovo.Front.Api.WebKDS.dll.config.
    /// </summary>
    public static class AppConfigReader
    {
        /// <summary>
        /// The XML file is looked up inside the directory passed to Read and SaveSetting, not next
        /// to the executable.
        /// </summary>
        private const string ConfigFileName = "Brarovo.Front.Api.WebKDS.dll.config";
        /// <summary>
        /// Must match the section element that MigrateFromLegacyJson and CreateDefaultConfig write,
        /// and the name LoadSettings and SaveSetting look up.
        /// </summary>
        private const string SettingsSectionName = "Brarovo.Front.Api.WebKDS.Properties.Settings";
        /// <summary>
        /// Searched for in the same directory as the XML config, and only when that config is
        /// missing or malformed.
        /// </summary>
        private const string LegacyJsonFileName = "appsettings.json";

        /// <summary>
        /// Returns a new AppSettings on every call, so later saves do not change instances already
        /// returned.
        /// </summary>
        public static AppSettings Read(string configsDirectory)
        {
            // Only null is rejected; an empty string makes Path.Combine produce a bare file name,
            // which is resolved against the current directory.
            if (configsDirectory == null) throw new ArgumentNullException(nameof(configsDirectory));

            var configPath = Path.Combine(configsDirectory, ConfigFileName);
            // Must run before LoadSettings so that a config file is present to open.
            EnsureConfigExists(configPath);

            // A null section is not an error here; GetValue then returns the Settings.Default
            // value for every key.
            var section = LoadSettings(configPath);

            PluginContext.Log.Info($"AppConfigReader: settings loaded from '{configPath}'.");

            // ExtendedLogging is true if either the ExtendedLogging key or the LogPerformance key
            // is true; for example, false and true gives true. CertificateDnsNames is read as one
            // string and split into a list.
            return new AppSettings
            {
                ServiceAddress =
                    GetValue(section, "ServiceAddress", Properties.Settings.Default.ServiceAddress),
                HttpsServiceAddress =
                    GetValue(section, "HttpsServiceAddress", Properties.Settings.Default.HttpsServiceAddress),
                HttpsEnabled =
                    GetValue(section, "HttpsEnabled", Properties.Settings.Default.HttpsEnabled),
                CertificateIncludeIpAddressesInSan =
                    GetValue(section, "CertificateIncludeIpAddressesInSan",
                        Properties.Settings.Default.CertificateIncludeIpAddressesInSan),
                CustomPfxPath =
                    GetValue(section, "CustomPfxPath", Properties.Settings.Default.CustomPfxPath),
                CustomPfxPassword =
                    GetValue(section, "CustomPfxPassword", Properties.Settings.Default.CustomPfxPassword),
                CertificateDnsNames =
                    ParseDnsNames(GetValue(section, "CertificateDnsNames", Properties.Settings.Default.CertificateDnsNames)),
                ExtendedLogging =
                    GetValue(section, "ExtendedLogging", Properties.Settings.Default.ExtendedLogging)
                    || GetValue(section, "LogPerformance", Properties.Settings.Default.ExtendedLogging),
                ShowKitchenOrdersFromAllTerminalGroups =
                    GetValue(section, "ShowKitchenOrdersFromAllTerminalGroups",
                        Properties.Settings.Default.ShowKitchenOrdersFromAllTerminalGroups),
                UseOnlyLocalSettings =
                    GetValue(section, "UseOnlyLocalSettings", Properties.Settings.Default.UseOnlyLocalSettings),
                SelfSignedCertificateBase64 =
                    GetValue(section, "SelfSignedCertificateBase64", Properties.Settings.Default.SelfSignedCertificateBase64)
            };
        }

        private static ClientSettingsSection LoadSettings(string configPath)
        {
            try
            {
                // The file map makes ConfigurationManager read the given path instead of the host
                // process's own config file.
                var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = configPath };
                var config = ConfigurationManager.OpenMappedExeConfiguration(
                    fileMap, ConfigurationUserLevel.None);
                var group = config.GetSectionGroup("applicationSettings");
                // Returns null when the applicationSettings group or the section is missing, or
                // when the section is not a ClientSettingsSection.
                return group?.Sections[SettingsSectionName] as ClientSettingsSection;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"AppConfigReader: failed to load settings section: {ex.Message}", ex);
                // Any failure to load is reduced to null, so Read falls back to defaults instead
                // of throwing.
                return null;
            }
        }

        /// <summary>
        /// Falls back to defaultValue in this order: no section, no such key, empty value text,
        /// failed conversion, or no converter from string.
        /// </summary>
        private static T GetValue<T>(ClientSettingsSection section, string key, T defaultValue)
        {
            if (section == null) return defaultValue;

            var element = section.Settings.Get(key);
            if (element == null) return defaultValue;

            // Reads the inner text of the value element, so whitespace is not trimmed and only an
            // empty string counts as missing. For example, a CustomPfxPath stored as "" yields
            // Settings.Default.CustomPfxPath.
            var raw = element.Value?.ValueXml?.InnerText;
            if (string.IsNullOrEmpty(raw)) return defaultValue;

            try
            {
                if (typeof(T) == typeof(string)) return (T)(object)raw;
                // bool.Parse accepts "True" or "false" in any letter case; "1" throws and the
                // default is used.
                if (typeof(T) == typeof(bool)) return (T)(object)bool.Parse(raw);
                if (typeof(T) == typeof(TimeSpan)) return (T)(object)TimeSpan.Parse(raw);

                // Для остальных типов (int, Uri, Guid и т.д.) — пробуем TypeConverter
                var converter = TypeDescriptor.GetConverter(typeof(T));
                // A type without a string converter falls through to the default without any
                // warning being logged.
                if (converter.CanConvertFrom(typeof(string)))
                {
                    // The invariant culture keeps numbers parsing the same on every system locale.
                    return (T)converter.ConvertFromInvariantString(raw);
                }
            }
            catch (Exception ex)
            {
                // The raw text is logged along with the key, so the value appears in the log.
                PluginContext.Log.Warn(
                    $"AppConfigReader: failed to parse setting '{key}' value '{raw}', using default. Error: {ex.Message}");
            }

            return defaultValue;
        }

        /// <summary>
        /// Example: "a.local; b.local,,c " becomes ["a.local", "b.local", "c"]. Empty and
        /// whitespace-only pieces are dropped after trimming.
        /// </summary>
        private static List<string> ParseDnsNames(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return new List<string>();

            return value
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToList();
        }

        /// <summary>
        /// Приводит конфигурационный файл к надёжному состоянию:
        /// 1) если файла нет или XML битый — пересоздаёт дефолтный файл из Settings.Default;
        /// 2) если есть старый appsettings.json — выполняет разовую миграцию
        ///    во внутренний конфиг плагина, а legacy-json переименовывает в *.migrated.
        /// </summary>
        private static void EnsureConfigExists(string configPath)
        {
            // 1) Если файл существует — проверяем валидность XML
            if (File.Exists(configPath))
            {
                // Only checks that the XML is well-formed. A well-formed file without the settings
                // section is kept as it is, and Read then uses defaults.
                try
                {
                    XDocument.Load(configPath);
                    PluginContext.Log.Info($"AppConfigReader: config file exists and is valid: '{configPath}'.");
                    // Returning here means a legacy appsettings.json next to a valid config is
                    // neither migrated nor renamed.
                    return;
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(
                        $"AppConfigReader: config file is corrupted, recreating: {ex.Message}", ex);
                }
            }

            // 2) Файл отсутствует или повреждён — проверяем legacy-json для вытягивания
            //    ранее заданных пользователем/мастером настроек.
            var legacyPath = Path.Combine(Path.GetDirectoryName(configPath) ?? "", LegacyJsonFileName);
            // When the config is missing or corrupted, a legacy JSON file takes priority over
            // plain defaults.
            if (File.Exists(legacyPath))
            {
                PluginContext.Log.Info($"AppConfigReader: found legacy '{LegacyJsonFileName}' at '{legacyPath}', migrating...");
                bool migrated = false;
                try
                {
                    // Exceptions from parsing or writing are caught here, so a bad JSON file leads
                    // to the default config instead of stopping startup.
                    migrated = MigrateFromLegacyJson(legacyPath, configPath);
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error($"AppConfigReader: migration from {LegacyJsonFileName} failed. Error: {ex.Message}", ex);
                }

                // The file is renamed whether or not migration succeeded, so a JSON file that
                // cannot be migrated is not retried on the next start.
                RenameLegacyJson(legacyPath);

                if (migrated)
                {
                    PluginContext.Log.Info($"AppConfigReader: migration from {LegacyJsonFileName} completed successfully.");
                    return; // готово!
                }

                // Reached when the JSON has no AppSettings object or migration threw; the default
                // config then replaces any corrupted file.
                PluginContext.Log.Warn($"AppConfigReader: migration did not produce a config, creating default.");
            }
            else
            {
                PluginContext.Log.Info(
                    $"AppConfigReader: config file not found, creating default: '{configPath}'.");
            }

            // Overwrites a corrupted file at the same path.
            CreateDefaultConfig(configPath);
        }

        /// <summary>
        /// Формирует минимальный Brarovo.Front.Api.WebKDS.dll.config на базе отчёта
        /// из-под старого appsettings.json (ключ "AppSettings").
        /// </summary>
        private static bool MigrateFromLegacyJson(string jsonPath, string configPath)
        {
            // Invalid JSON throws here; EnsureConfigExists catches it.
            var root = JObject.Parse(File.ReadAllText(jsonPath));
            // The "as" cast also rejects an AppSettings value that is not a JSON object.
            var appSettingsToken = root["AppSettings"] as JObject;
            if (appSettingsToken == null)
            {
                PluginContext.Log.Warn($"AppConfigReader: {LegacyJsonFileName} does not contain 'AppSettings' section, skipping migration.");
                return false;
            }

            // Returns the token's text, or the fallback when the key is absent.
            string GetJson(string key, string fallback) => appSettingsToken[key]?.ToString() ?? fallback;
            // Writes bools as "True" or "False", which bool.Parse later reads back. A missing key
            // or text such as "yes" gives the fallback.
            string GetJsonBool(string key, bool fallback) => bool.TryParse(appSettingsToken[key]?.ToString(), out var r) ? r.ToString() : fallback.ToString();
            string GetJsonArr(string key, string fallback)
            {
                var token = appSettingsToken[key];
                // A JSON array is joined with commas after trimming and dropping empty entries.
                // For example, ["a", " b ", ""] becomes "a,b", which ParseDnsNames splits again.
                // Any other token is used as its text.
                if (token is JArray arr) return string.Join(",", arr.Select(t => t.ToString().Trim()).Where(s => s.Length > 0));
                return token?.ToString() ?? fallback;
            }

            // The directory is created first so that Save does not fail on a missing folder.
            var dir = Path.GetDirectoryName(configPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Uses the same configSections skeleton as CreateDefaultConfig, so LoadSettings finds
            // the group and section. ExtendedLogging takes JSON ExtendedLogging, then JSON
            // LogPerformance, then the default. CertificateDnsNames falls back to "", not
            // Settings.Default, and SelfSignedCertificateBase64 is always written empty.
            var doc = new XDocument(
                new XDeclaration("1.0", "utf-8", null),
                new XElement("configuration",
                    new XElement("configSections",
                        new XElement("sectionGroup",
                            new XAttribute("name", "applicationSettings"),
                            new XAttribute("type", "System.Configuration.ApplicationSettingsGroup, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"),
                            new XElement("section",
                                new XAttribute("name", SettingsSectionName),
                                new XAttribute("type", "System.Configuration.ClientSettingsSection, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"),
                                new XAttribute("requirePermission", "false")
                            )
                        )
                    ),
                    new XElement("applicationSettings",
                        new XElement(SettingsSectionName,
                            CreateSetting("ServiceAddress",                      GetJson("ServiceAddress", Properties.Settings.Default.ServiceAddress)),
                            CreateSetting("HttpsServiceAddress",                 GetJson("HttpsServiceAddress", Properties.Settings.Default.HttpsServiceAddress)),
                            CreateSetting("HttpsEnabled",                        GetJsonBool("HttpsEnabled", Properties.Settings.Default.HttpsEnabled)),
                            CreateSetting("CertificateIncludeIpAddressesInSan",  GetJsonBool("CertificateIncludeIpAddressesInSan", Properties.Settings.Default.CertificateIncludeIpAddressesInSan)),
                            CreateSetting("CustomPfxPath",                       GetJson("CustomPfxPath", Properties.Settings.Default.CustomPfxPath ?? "")),
                            CreateSetting("CustomPfxPassword",                   GetJson("CustomPfxPassword", Properties.Settings.Default.CustomPfxPassword ?? "")),
                            CreateSetting("CertificateDnsNames",                 GetJsonArr("CertificateDnsNames", "")),
                            CreateSetting("ExtendedLogging",                     GetJsonBool("ExtendedLogging", bool.Parse(GetJsonBool("LogPerformance", Properties.Settings.Default.ExtendedLogging)))),
                            CreateSetting("ShowKitchenOrdersFromAllTerminalGroups", GetJsonBool("ShowKitchenOrdersFromAllTerminalGroups", Properties.Settings.Default.ShowKitchenOrdersFromAllTerminalGroups)),
                            CreateSetting("UseOnlyLocalSettings",                GetJsonBool("UseOnlyLocalSettings", Properties.Settings.Default.UseOnlyLocalSettings)),
                            CreateSetting("SelfSignedCertificateBase64",         "")
                        )
                    )
                )
            );
            // Overwrites any corrupted file at the same path.
            doc.Save(configPath);
            PluginContext.Log.Info($"AppConfigReader: migrated settings from '{jsonPath}' to '{configPath}'.");
            // True is returned only after the file has been written.
            return true;
        }

        /// <summary>
        /// Переименовывает legacy-файл: appsettings.json → appsettings.json.migrated,
        /// чтобы на следующих стартах не триггерилась миграция.
        /// </summary>
        private static void RenameLegacyJson(string jsonPath)
        {
            try
            {
                // The ".migrated" suffix stops File.Exists in EnsureConfigExists from finding the
                // file on later starts.
                var migratedPath = jsonPath + ".migrated";
                if (File.Exists(migratedPath))
                {
                    // File.Move throws if the target exists, so an earlier .migrated copy is
                    // deleted first.
                    File.Delete(migratedPath);
                }
                File.Move(jsonPath, migratedPath);
                PluginContext.Log.Info($"AppConfigReader: renamed '{jsonPath}' to '{migratedPath}'.");
            }
            catch (Exception ex)
            {
                // A failed rename is only logged. The JSON stays in place but is consulted again
                // only if the XML config later goes missing or becomes corrupted.
                PluginContext.Log.Warn($"AppConfigReader: failed to rename legacy json: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes every key from Settings.Default. Bools are written through ToString as "True" or
        /// "False", and null strings are written as "".
        /// </summary>
        private static void CreateDefaultConfig(string configPath)
        {
            var dir = Path.GetDirectoryName(configPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var doc = new XDocument(
                new XDeclaration("1.0", "utf-8", null),
                new XElement("configuration",
                    new XElement("configSections",
                        new XElement("sectionGroup",
                            new XAttribute("name", "applicationSettings"),
                            new XAttribute("type", "System.Configuration.ApplicationSettingsGroup, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"),
                            new XElement("section",
                                new XAttribute("name", SettingsSectionName),
                                new XAttribute("type", "System.Configuration.ClientSettingsSection, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"),
                                new XAttribute("requirePermission", "false")
                            )
                        )
                    ),
                    new XElement("applicationSettings",
                        new XElement(SettingsSectionName,
                            CreateSetting("ServiceAddress", Properties.Settings.Default.ServiceAddress),
                            CreateSetting("HttpsServiceAddress", Properties.Settings.Default.HttpsServiceAddress),
                            CreateSetting("HttpsEnabled", Properties.Settings.Default.HttpsEnabled.ToString()),
                            CreateSetting("CertificateIncludeIpAddressesInSan", Properties.Settings.Default.CertificateIncludeIpAddressesInSan.ToString()),
                            CreateSetting("CustomPfxPath", Properties.Settings.Default.CustomPfxPath ?? ""),
                            CreateSetting("CustomPfxPassword", Properties.Settings.Default.CustomPfxPassword ?? ""),
                            CreateSetting("CertificateDnsNames", Properties.Settings.Default.CertificateDnsNames ?? ""),
                            CreateSetting("ExtendedLogging", Properties.Settings.Default.ExtendedLogging.ToString()),
                            CreateSetting("ShowKitchenOrdersFromAllTerminalGroups", Properties.Settings.Default.ShowKitchenOrdersFromAllTerminalGroups.ToString()),
                            CreateSetting("UseOnlyLocalSettings", Properties.Settings.Default.UseOnlyLocalSettings.ToString()),
                            CreateSetting("SelfSignedCertificateBase64", Properties.Settings.Default.SelfSignedCertificateBase64 ?? "")
                        )
                    )
                )
            );
            doc.Save(configPath);
            PluginContext.Log.Info($"AppConfigReader: default config created at '{configPath}'.");
        }

        /// <summary>
        /// Produces the setting/value element shape that ClientSettingsSection parses and that
        /// GetValue reads through ValueXml.
        /// </summary>
        private static XElement CreateSetting(string name, string value)
        {
            return new XElement("setting",
                new XAttribute("name", name),
                new XAttribute("serializeAs", "String"),
                new XElement("value", value)
            );
        }

        /// <summary>
        /// Сохраняет одно значение параметра в XML-конфиге плагина.
        /// </summary>
        public static void SaveSetting(string configsDirectory, string settingName, string value)
        {
            // Unlike Read, this does not call EnsureConfigExists. A missing or malformed file
            // throws inside the try, is logged, and nothing is saved.
            if (configsDirectory == null) throw new ArgumentNullException(nameof(configsDirectory));

            var configPath = Path.Combine(configsDirectory, ConfigFileName);

            try
            {
                // Edits the XML directly rather than through ConfigurationManager.
                var doc = XDocument.Load(configPath);
                var appSettingsGroup = doc.Root?.Element("applicationSettings");
                var settingsSection = appSettingsGroup?.Element(SettingsSectionName);

                // A well-formed file that lacks the section is left unchanged.
                if (settingsSection == null)
                {
                    PluginContext.Log.Error($"AppConfigReader.SaveSetting: applicationSettings section not found in '{configPath}'.");
                    return;
                }

                // Names are matched case-sensitively, and only the first match is updated.
                var existing = settingsSection.Elements("setting")
                    .FirstOrDefault(e => e.Attribute("name")?.Value == settingName);

                if (existing != null)
                {
                    var valueElement = existing.Element("value");
                    if (valueElement != null)
                    {
                        valueElement.Value = value;
                    }
                    else
                    {
                        // A setting element without a value child gets one, so GetValue can read
                        // it.
                        existing.Add(new XElement("value", value));
                    }
                }
                else
                {
                    // An unknown name is appended as a new setting and is picked up by GetValue
                    // only if Read asks for that key.
                    settingsSection.Add(CreateSetting(settingName, value));
                }

                doc.Save(configPath);
                PluginContext.Log.Info($"AppConfigReader.SaveSetting: '{settingName}' saved to '{configPath}' ({value.Length} chars).");
            }
            catch (Exception ex)
            {
                // All failures are swallowed after logging, so callers cannot tell whether the
                // save succeeded.
                PluginContext.Log.Error($"AppConfigReader.SaveSetting: failed to save '{settingName}' to '{configPath}': {ex.Message}", ex);
            }
        }
    }
}
