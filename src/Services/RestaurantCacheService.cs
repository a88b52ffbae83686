/*
 * Holds restaurant data loaded from PluginContext.Operations: currency, two flags, course names,
 * sections and kitchen statuses per section. Each property getter calls EnsureInitialized, which
 * runs Initialize and Refresh on first access. Refresh reloads everything under the write lock,
 * and getters read under the read lock. Restaurant data and sections load in separate try blocks,
 * so a failure in one is only logged and does not stop the other. HasKitchenScreen instead reads
 * the settings service's cached screens and does not take the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;

namespace Brarovo.Front.Api.WebKDS.Services
{
    /// <summary>
    /// Кэширует данные о ресторане (валюта, секции, курсы, статусы кухни).
    /// Исключает повторные обращения к Operations API в горячем коде.
    /// Всегда предоставляет последнее успешно загруженное состояние (stale-while-revalidate).
    /// </summary>
    public class RestaurantCacheService : IRestaurantCacheService, IDisposable
    {
        /// <summary>
        /// Protects the cached fields below. Refresh writes under the write lock, and getters read
        /// under the read lock.
        /// </summary>
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
        /// <summary>
        /// Marked volatile so other threads see the update. It is set only after the first Refresh
        /// returns, so threads that see false at the same moment each run a refresh, one after
        /// another under the write lock.
        /// </summary>
        private volatile bool _initialized;

        // Кэшированные значения (всегда содержат последнее успешно загруженное состояние)
        private readonly ISettingsService _settingsService;
        private ICurrencySettings _cachedCurrency;
        private bool _cachedPackedStatusOnCookingEnabled;
        private bool _cachedDisplayRelativeNumberOfModifiers;
        /// <summary>
        /// Keyed by section Id and filled together with _cachedSections.
        /// </summary>
        private Dictionary<Guid, List<KitchenStatusInfo>> _cachedKitchenStatusesBySection;
        private IReadOnlyList<IRestaurantSection> _cachedSections;
        /// <summary>
        /// Keys are course numbers written as strings, such as "3".
        /// </summary>
        private Dictionary<string, string> _cachedCourseNames;
        private Dictionary<int, string> _cachedCourseCustomNames;

        public RestaurantCacheService(ISettingsService settingsService)
        {
            _settingsService = settingsService;
        }

        // --- Публичный доступ (thread-safe, всегда отдаёт stale-значение или fallback) ---

        public bool DisplayRelativeNumberOfModifiers
        {
            get
            {
                // EnsureInitialized runs before the read lock is taken, because this lock does not
                // allow recursion by default. It would throw if Refresh asked for the write lock
                // while this thread held the read lock.
                EnsureInitialized();
                _lock.EnterReadLock();
                try { return _cachedDisplayRelativeNumberOfModifiers; }
                finally { _lock.ExitReadLock(); }
            }
        }

        /// <summary>
        /// True when a screen of the current settings shows dishes of this cooking place, so
        /// someone bumps them there.
        /// </summary>
        public bool HasKitchenScreen(Guid kitchenId)
        {
            var screens = _settingsService.GetCached()?.Screens;
            // Returns false when the settings or screens are missing; otherwise it matches any
            // main item predicate of any non-null screen by ProductionPlace.
            return screens != null && screens.Any(s => s?.MainItemPredicates?.Any(p => p.ProductionPlace == kitchenId) == true);
        }

        public bool PackedStatusOnCookingEnabled
        {
            get
            {
                EnsureInitialized();
                _lock.EnterReadLock();
                try { return _cachedPackedStatusOnCookingEnabled; }
                finally { _lock.ExitReadLock(); }
            }
        }

        public ICurrencySettings Currency
        {
            get
            {
                EnsureInitialized();
                _lock.EnterReadLock();
                try { return _cachedCurrency; }
                finally { _lock.ExitReadLock(); }
            }
        }

        public Dictionary<Guid, List<KitchenStatusInfo>> KitchenStatusesBySection
        {
            get
            {
                EnsureInitialized();
                _lock.EnterReadLock();
                // Before sections have loaded, a new empty dictionary is returned and not stored.
                // Once loaded, callers get the cached instance itself.
                try { return _cachedKitchenStatusesBySection ?? new Dictionary<Guid, List<KitchenStatusInfo>>(); }
                finally { _lock.ExitReadLock(); }
            }
        }

        public IReadOnlyList<IRestaurantSection> Sections
        {
            get
            {
                EnsureInitialized();
                _lock.EnterReadLock();
                try { return _cachedSections ?? Array.Empty<IRestaurantSection>(); }
                finally { _lock.ExitReadLock(); }
            }
        }

        public Dictionary<string, string> CourseNames
        {
            get
            {
                EnsureInitialized();
                _lock.EnterReadLock();
                try { return _cachedCourseNames ?? new Dictionary<string, string>(); }
                finally { _lock.ExitReadLock(); }
            }
        }

        public Dictionary<int, string> CourseCustomNames
        {
            get
            {
                EnsureInitialized();
                _lock.EnterReadLock();
                // This getter has no empty fallback: the value is null until the data loads, and
                // also when the restaurant has no custom names.
                try { return _cachedCourseCustomNames; }
                finally { _lock.ExitReadLock(); }
            }
        }

        // --- Методы ---

        public void Initialize()
        {
            Refresh();
            // The flag is set even when Refresh only logged failures, so getters do not retry a
            // failed first load; only an explicit Refresh reloads the data.
            _initialized = true;
        }

        public void Refresh()
        {
            // Readers are blocked for the whole reload, including the Operations calls.
            _lock.EnterWriteLock();
            try
            {
                RefreshInternal();
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        private void RefreshInternal()
        {
            // Ресторан
            try
            {
                var restaurant = PluginContext.Operations.GetHostRestaurant();

                // Fields are assigned one by one, so an exception part way leaves earlier fields
                // updated and later ones at their old values.
                _cachedPackedStatusOnCookingEnabled = restaurant.PackedStatusOnCookingEnabled;
                _cachedCurrency = restaurant.Currency;
                _cachedDisplayRelativeNumberOfModifiers = restaurant.DisplayRelativeNumberOfModifiers;

                // Курсы
                var courseNames = new Dictionary<string, string>();
                // Builds default names for courses 0 through 20, which is 21 entries. VipCourse
                // gets "VIP", and course 3, for example, becomes "Курс 3".
                for (int i = 0; i <= 20; i++)
                    courseNames[i.ToString()] = i == Models.KitchenOrderItem.VipCourse ? "VIP" : $"Курс {i}";
                // Custom names replace the defaults and can add course numbers outside 0–20; for
                // example, {3: "Desserts"} replaces "Курс 3".
                if (restaurant.CourseCustomNames != null)
                    foreach (var kv in restaurant.CourseCustomNames)
                        courseNames[kv.Key.ToString()] = kv.Value;
                _cachedCourseNames = courseNames;
                // Copied into a new int-keyed dictionary; null when the restaurant has no custom
                // names.
                _cachedCourseCustomNames = restaurant.CourseCustomNames?.ToDictionary(kv => kv.Key, kv => kv.Value);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("[RestaurantCache] Failed to refresh restaurant data: " + ex.Message);
            }

            // Секции
            try
            {
                var sections = PluginContext.Operations.GetRestaurantSections();
                // _cachedSections is updated first. If building the dictionary then throws, for
                // example on a duplicate section Id or a failing GetAvailableKitchenStatuses, the
                // statuses keep their old value.
                _cachedSections = sections.ToList();
                _cachedKitchenStatusesBySection = sections.ToDictionary(
                    section => section.Id,
                    section => PluginContext.Operations.GetAvailableKitchenStatuses(section).ToList());

                // Logs each cached section as Id:Name, separated by commas.
                PluginContext.Log.Info("[RestaurantCache] Refreshed: " + string.Join(", ",
                    _cachedSections.Select(x => x.Id + ":" + x.Name)));
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("[RestaurantCache] Failed to refresh sections: " + ex.Message);
            }
        }

        private void EnsureInitialized()
        {
            // The check is not locked; concurrent first calls are handled as described for
            // _initialized.
            if (!_initialized)
                Initialize();
        }

        public void Dispose()
        {
            // After disposal, any getter or Refresh throws ObjectDisposedException when it tries
            // to use the lock.
            _lock?.Dispose();
        }
    }
}
