/*
 * Resolves a screen by code from the cached KDS settings and turns it into a ScreenFilterSettings
 * through ScreenFilterSettingsMapper, supplying a GUID-to-queue-code lookup built from the
 * settings' queues. SelectScreenByCode stores the result as the current filter returned by
 * GetCurrentFilter, while GetFilterByCode computes the same thing without changing it.
 */
using Brarovo.Front.Api.WebKDS.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Источник истины «активный экран» для отдачи данных.
    /// </summary>
    public sealed class ScreenSelectionService : IScreenSelectionService
    {
        private readonly SettingsService _settings;
        /// <summary>
        /// Starts as an empty filter, and every assignment below is non-null, so GetCurrentFilter
        /// never returns null.
        /// </summary>
        private ScreenFilterSettings _current = new();

        public ScreenSelectionService(SettingsService settings)
        {
            _settings = settings;
        }

        public void SelectScreenByCode(string code)
        {
            var settings = _settings.GetCached();
            if (settings?.Screens == null || settings.Screens.Count == 0)
            {
                _current = new ScreenFilterSettings();
                return;
            }

            // Codes compare case-insensitively; an unknown or null code falls back to the first
            // screen rather than failing.
            var display = settings.Screens.FirstOrDefault(s => string.Equals(s.Code, code, StringComparison.OrdinalIgnoreCase))
                          ?? settings.Screens.FirstOrDefault();
            if (display == null)
            {
                _current = new ScreenFilterSettings();
                return;
            }

            var queueCodeByGuid = BuildQueueCodeLookup(settings);
            _current = ScreenFilterSettingsMapper.FromScreen(display, guid =>
                queueCodeByGuid.TryGetValue(guid, out var queueCode) ? queueCode : null);
        }

        /// <summary>
        /// Вычисляет ScreenFilterSettings из screen.queuesGuids и справочника очередей, для указанного экрана (по коду).
        /// </summary>
        public ScreenFilterSettings GetFilterByCode(string code)
        {
            var settings = _settings.GetCached();
            if (settings == null || settings.Screens == null || settings.Screens.Count == 0)
                return new ScreenFilterSettings();
            var display = settings.Screens.FirstOrDefault(s => string.Equals(s.Code, code, StringComparison.OrdinalIgnoreCase))
                          ?? settings.Screens.FirstOrDefault();
            if (display == null)
                return new ScreenFilterSettings();
            var queueCodeByGuid = BuildQueueCodeLookup(settings);
            return ScreenFilterSettingsMapper.FromScreen(display, guid =>
                queueCodeByGuid.TryGetValue(guid, out var queueCode) ? queueCode : null);
        }

        /// <summary>
        /// Возвращает KdsScreenDto по коду из кэша настроек.
        /// </summary>
        public KdsScreenDto GetScreenByCode(string code)
        {
            var settings = _settings.GetCached();
            if (settings?.Screens == null || settings.Screens.Count == 0)
                return null;
            // Returns null only when there are no screens; otherwise an unmatched code yields the
            // first screen.
            return settings.Screens.FirstOrDefault(s => string.Equals(s.Code, code, StringComparison.OrdinalIgnoreCase))
                   ?? settings.Screens.FirstOrDefault();
        }

        public ScreenFilterSettings GetCurrentFilter()
        {
            return _current;
        }

        private static Dictionary<Guid, string> BuildQueueCodeLookup(KdsSettingsData data)
        {
            var result = new Dictionary<Guid, string>();
            if (data.Queues != null && data.Queues.Count > 0)
            {
                foreach (var queue in data.Queues.Values)
                {
                    if (queue == null) continue;
                    // Queues with an empty GUID or empty code are skipped, and a repeated GUID
                    // keeps the last code seen.
                    if (queue.Guid == Guid.Empty || string.IsNullOrEmpty(queue.Code)) continue;
                    result[queue.Guid] = queue.Code;
                }

                return result;
            }

            return result;
        }
    }
}
