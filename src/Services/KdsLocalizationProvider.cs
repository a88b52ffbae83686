/*
 * Supplies localized course labels from a resx file in a Resources folder under the application
 * base directory. When no file can be loaded, it falls back to built-in VIP and numbered-course
 * strings. Initialize, or SetCulture, which just repeats it, picks the culture and loads the
 * resources; until it runs, the getters return the fallbacks. A culture-specific file is tried
 * before the neutral one, and all state is read and replaced under one lock. BuildCourseNames
 * combines both labels into a map for course numbers 0 to 20 and then lays caller overrides on
 * top.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using System.Linq;

namespace Brarovo.Front.Api.WebKDS.Services
{
    public class KdsLocalizationProvider
    {
        private const string OrderScreenResxBaseName = "OrderScreenLocalResources";

        private const string CourseVipKey = "CourseVip";
        private const string CourseFormatKey = "CourseFormat";
        /// <summary>
        /// This is the highest course number BuildCourseNames generates; the loop includes it, so
        /// 21 entries are built.
        /// </summary>
        private const int MaxCourse = 20;

        private const string FallbackCourseVip = "VIP";
        private const string FallbackCourseFormat = "Курс {0}";

        private readonly object _lock = new object();

        /// <summary>
        /// Null means no resx file was loaded, and in that case the getters return the fallback
        /// constants.
        /// </summary>
        private Dictionary<string, string> _orderScreenResources;

        private CultureInfo _culture;

        public CultureInfo Culture
        {
            get { lock (_lock) return _culture; }
        }

        public void Initialize(CultureInfo culture)
        {
            lock (_lock)
            {
                // A null culture defaults to ru-RU, and the resources are reloaded on every call.
                _culture = culture ?? CultureInfo.GetCultureInfo("ru-RU");
                LoadResources();
            }
        }

        public void SetCulture(CultureInfo culture)
        {
            Initialize(culture);
        }

        public string GetCourseVip()
        {
            lock (_lock)
            {
                if (_orderScreenResources != null && _orderScreenResources.TryGetValue(CourseVipKey, out var v))
                    return v;

                return FallbackCourseVip;
            }
        }

        public string GetCourseFormat()
        {
            lock (_lock)
            {
                if (_orderScreenResources != null && _orderScreenResources.TryGetValue(CourseFormatKey, out var f))
                    return f;

                return FallbackCourseFormat;
            }
        }

        public Dictionary<string, string> BuildCourseNames(Dictionary<int, string> courseCustomNames)
        {
            var names = new Dictionary<string, string>();
            var vip = GetCourseVip();
            var format = GetCourseFormat();

            for (int i = 0; i <= MaxCourse; i++)
            {
                // Keys are the numbers as strings. The VIP course number gets the VIP label and
                // every other number is formatted, so with the fallback format course 3 becomes
                // "Курс 3".
                names[i.ToString()] = i == Models.KitchenOrderItem.VipCourse ? vip : string.Format(format, i);
            }

            if (courseCustomNames != null)
            {
                // Custom names overwrite generated ones and may add course numbers above
                // MaxCourse.
                foreach (var kvp in courseCustomNames)
                    names[kvp.Key.ToString()] = kvp.Value;
            }

            return names;
        }


        private void LoadResources()
        {
            // BaseDirectory is the application's base folder, not the current working directory.
            var resourcesPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");

            _orderScreenResources = LoadResxFile(resourcesPath, OrderScreenResxBaseName);

            var source = _orderScreenResources != null ? "resx" : "fallback";
            PluginContext.Log.Info($"[KdsLocalization] Initialized: culture={_culture?.Name}, source={source}, resourcesPath={resourcesPath}");
        }

        private Dictionary<string, string> LoadResxFile(string resourcesPath, string baseName)
        {
            // For ru-RU the culture file is OrderScreenLocalResources.ru-RU.resx. An invariant
            // culture has an empty name and goes straight to the neutral file.
            var cultureName = _culture?.Name;

            if (!string.IsNullOrEmpty(cultureName))
            {
                var cultureFile = Path.Combine(resourcesPath, $"{baseName}.{cultureName}.resx");
                if (File.Exists(cultureFile))
                {
                    var result = ParseResxFile(cultureFile);
                    if (result != null)
                    {
                        PluginContext.Log.Info($"[KdsLocalization] Loaded {cultureFile}");
                        return result;
                    }
                }
            }

            // A culture file that is missing or fails to parse falls through to this neutral file.
            var defaultFile = Path.Combine(resourcesPath, $"{baseName}.resx");
            if (File.Exists(defaultFile))
            {
                var result = ParseResxFile(defaultFile);
                if (result != null)
                {
                    PluginContext.Log.Info($"[KdsLocalization] Loaded fallback {defaultFile}");
                    return result;
                }
            }

            PluginContext.Log.Warn($"[KdsLocalization] No resx found for {baseName} in {resourcesPath}, using hardcoded fallback");
            return null;
        }

        private static Dictionary<string, string> ParseResxFile(string filePath)
        {
            try
            {
                var doc = XDocument.Load(filePath);
                // Entries without a name attribute or a value element are skipped, and a missing
                // root yields null. Duplicate names make ToDictionary throw, and the catch turns
                // that into null so the caller moves on to the next file.
                return doc.Root?
                    .Elements("data")
                    .Where(e => e.Attribute("name") != null && e.Element("value") != null)
                    .ToDictionary(
                        e => e.Attribute("name").Value,
                        e => e.Element("value").Value
                    );
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"[KdsLocalization] Failed to parse {filePath}: {ex.Message}");
                return null;
            }
        }
    }
}
