/*
 * Loads display strings from a resx XML file in the Resources folder under the application base
 * directory. It tries the exact culture file first, then the neutral file, and falls back to
 * hardcoded values when neither parses. Until Initialize or SetCulture has run, the dictionary is
 * null and every lookup returns its fallback. One lock guards both the culture and the dictionary,
 * so a reload blocks readers until the file work finishes. BuildCourseNames combines the two
 * lookups with caller-supplied names to produce a number-to-label map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Провайдер локализации для WebKDS плагина.
    /// Загружает переводы из .resx XML файлов папки Resources для текущей культуры.
    /// </summary>
    public class KdsLocalizationProvider
    {
        private const string OrderScreenResxBaseName = "OrderScreenLocalResources";
        private const string CourseVipKey = "CourseVip";
        private const string CourseFormatKey = "CourseFormat";
        /// <summary>
        /// Inclusive upper bound, so the loop in BuildCourseNames produces 21 standard entries,
        /// numbered 0 through 20.
        /// </summary>
        private const int MaxCourse = 20;
        private const string FallbackCourseVip = "VIP";
        /// <summary>
        /// The course number fills {0}; for example, course 3 becomes "Курс 3".
        /// </summary>
        private const string FallbackCourseFormat = "Курс {0}";

        /// <summary>
        /// Held during the whole file load in Initialize, so Culture and the getters never see a
        /// new culture with an old dictionary.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Null means no resx was loaded; the getters then return their fallbacks.
        /// </summary>
        private Dictionary<string, string> _orderScreenResources;
        private CultureInfo _culture;

        public CultureInfo Culture
        {
            get
            {
                lock (_lock)
                {
                    return _culture;
                }
            }
        }

        /// <summary>
        /// Инициализация — загрузка ресурсов для указанной культуры
        /// </summary>
        public void Initialize(CultureInfo culture)
        {
            lock (_lock)
            {
                // A null culture defaults to ru-RU rather than leaving the culture unset.
                _culture = culture ?? CultureInfo.GetCultureInfo("ru-RU");
                LoadResources();
            }
        }

        /// <summary>
        /// Смена культуры без перезапуска плагина
        /// </summary>
        public void SetCulture(CultureInfo culture)
        {
            // Reloads from disk and replaces the dictionary wholesale; entries from the previous
            // culture are not kept.
            Initialize(culture);
        }

        /// <summary>
        /// Получить локализованное VIP-название курса
        /// </summary>
        public string GetCourseVip()
        {
            lock (_lock)
            {
                // A missing key falls back for that key alone, even when the rest of the file
                // loaded.
                if (_orderScreenResources != null &&
                    _orderScreenResources.TryGetValue(CourseVipKey, out var value))
                    return value;
                return FallbackCourseVip;
            }
        }

        /// <summary>
        /// Получить шаблон названия курса (с {0} для номера)
        /// </summary>
        public string GetCourseFormat()
        {
            lock (_lock)
            {
                if (_orderScreenResources != null &&
                    _orderScreenResources.TryGetValue(CourseFormatKey, out var value))
                    return value;
                return FallbackCourseFormat;
            }
        }

        /// <summary>
        /// Построить словарь курсов — стандартные курсы 0-20 локализованные + кастомные курсы из настроек
        /// </summary>
        public Dictionary<string, string> BuildCourseNames(Dictionary<int, string> courseCustomNames)
        {
            var result = new Dictionary<string, string>();

            var courseVip = GetCourseVip();
            var courseFormat = GetCourseFormat();

            for (int i = 0; i <= MaxCourse; i++)
            {
                // Course 0 always gets the VIP label; for example, i = 5 with the fallback format
                // gives "Курс 5". A loaded format with malformed braces makes string.Format throw
                // FormatException.
                string name = i == 0 ? courseVip : string.Format(courseFormat, i);
                result[i.ToString()] = name;
            }

            if (courseCustomNames != null)
            {
                foreach (var customCourse in courseCustomNames)
                {
                    // Applied after the defaults, so a custom name overrides a standard course
                    // with the same number, and numbers outside 0–20 add new keys.
                    result[customCourse.Key.ToString()] = customCourse.Value;
                }
            }

            return result;
        }

        /// <summary>
        /// Called only from Initialize, so it runs under _lock.
        /// </summary>
        private void LoadResources()
        {
            string resourcesPath = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "Resources");

            // The path is resolved from the AppDomain base directory, not the process working
            // directory.
            _orderScreenResources = LoadResxFile(resourcesPath, OrderScreenResxBaseName);

            string source = _orderScreenResources != null ? "resx" : "fallback";
            PluginContext.Log.Info($"[KdsLocalization] Initialized: culture={_culture?.Name}, source={source}, resourcesPath={resourcesPath}");
        }

        /// <summary>
        /// Загрузка .resx XML файла; при отсутствии возвращает null (используются hardcoded значения).
        /// Поиск: {baseName}.{culture}.resx → {baseName}.resx
        /// </summary>
        private Dictionary<string, string> LoadResxFile(string resourcesPath, string baseName)
        {
            // Only the exact name is tried, for example OrderScreenLocalResources.en-US.resx; no
            // parent culture such as "en" is searched.
            var cultureName = _culture?.Name;
            if (!string.IsNullOrEmpty(cultureName))
            {
                string culturePath = Path.Combine(resourcesPath, baseName + "." + cultureName + ".resx");
                if (File.Exists(culturePath))
                {
                    var parsed = ParseResxFile(culturePath);
                    // A culture file that exists but fails to parse falls through to the neutral
                    // file instead of ending the search.
                    if (parsed != null)
                    {
                        PluginContext.Log.Info($"[KdsLocalization] Loaded {culturePath}");
                        return parsed;
                    }
                }
            }

            string defaultPath = Path.Combine(resourcesPath, baseName + ".resx");
            if (File.Exists(defaultPath))
            {
                var parsed = ParseResxFile(defaultPath);
                if (parsed != null)
                {
                    PluginContext.Log.Info($"[KdsLocalization] Loaded fallback {defaultPath}");
                    return parsed;
                }
            }

            PluginContext.Log.Warn($"[KdsLocalization] No resx found for {baseName} in {resourcesPath}, using hardcoded fallback");
            return null;
        }

        /// <summary>
        /// Returns null on any exception, so callers treat a malformed file the same as a missing
        /// one.
        /// </summary>
        private static Dictionary<string, string> ParseResxFile(string filePath)
        {
            try
            {
                var doc = XDocument.Load(filePath);
                var root = doc.Root;
                if (root == null)
                    return null;

                // Only direct data children that have both a name attribute and a value element
                // are taken. A duplicate name makes ToDictionary throw, and the catch then
                // discards the whole file.
                return root.Elements("data")
                    .Where(e => e.Attribute("name") != null && e.Element("value") != null)
                    .ToDictionary(
                        e => e.Attribute("name").Value,
                        e => e.Element("value").Value);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsLocalization] Failed to parse {filePath}: {ex.Message}");
                return null;
            }
        }
    }
}
