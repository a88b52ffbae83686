/*
 * Registers the services shared by every WebKDS startup as singletons, so hubs, controllers and
 * background timers all see the same instances. Many concrete types are registered once and then
 * forwarded to their interfaces through factory lambdas, so both lookups return one object. It
 * also replaces JsonConvert.DefaultSettings for the whole process and reads plugin context values,
 * so it must run after the plugin has set its static instances. Registrations such as the
 * dispatcher and cooking time provider are defaults that a caller can replace by registering again
 * afterwards.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.WebKDS.Converters;
using Brarovo.Front.Api.WebKDS.Hubs;
using Brarovo.Front.Api.WebKDS.Infrastructure.Certificate;
using Brarovo.Front.Api.WebKDS.Log;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Services;
using Brarovo.Front.Api.WebKDS.Services.Balancing;
using Brarovo.Front.Api.WebKDS.Services.Sorting;
using Brarovo.Front.Api.WebKDS.Settings;
using Brarovo.Front.Api.WebKDS.Storage;
namespace Brarovo.Front.Api.WebKDS
{
    /// <summary>
    /// Shared ConfigureServices logic. All services are registered as singletons
    /// so they are shared across SignalR hub instances
    /// and HTTP controllers (via ASP.NET Core DI).
    /// </summary>
    static class WebKDSStartupExtensions
    {
        /// <summary>
        /// The status mapper and the change stream come from the caller, so each startup chooses
        /// its own mapping version.
        /// </summary>
        public static void AddWebKDSCommonServices(
            this IServiceCollection services, 
            IStatusMappingService statusMapper, 
            IObservable<EntityChangedEventArgs<IKitchenOrder>> kitchenOrderChanged)
        {
            services.AddSignalR();

            // Each is registered under the argument's static type, IStatusMappingService or the
            // IObservable of kitchen order changes, not under its concrete class.
            services.AddSingleton(statusMapper);
            services.AddSingleton(kitchenOrderChanged);

            // Converter
            var processingStatusConverter = new KitchenOrderProcessingStatusConverter(statusMapper);
            // Captures the existing factory so the new one builds on it. If previousDefaults is
            // null, a fresh settings object is used; otherwise the converter is appended to the
            // settings it returns. Every JsonConvert call without explicit settings then uses this
            // converter.
            var previousDefaults = JsonConvert.DefaultSettings;
            JsonConvert.DefaultSettings = () =>
            {
                var settings = previousDefaults?.Invoke() ?? new JsonSerializerSettings();
                settings.Converters.Add(processingStatusConverter);
                return settings;
            };

            // Logging
            services.AddSingleton<ClientLogger>();
            services.AddSingleton<Storage.KdsSqliteStorage>();
            // KdsSqliteStorage also serves as the IMultiWorkshopStore, so both lookups share one
            // instance.
            services.AddSingleton<IMultiWorkshopStore>(sp => sp.GetRequiredService<Storage.KdsSqliteStorage>());
            services.AddSingleton<MultiWorkshopService>();
            
            // Storage
            services.AddSingleton<OrderBumpStorageManager>();
            services.AddSingleton<ItemBumpStorageManager>();
            // The forwarding lambdas keep the concrete and interface lookups on the same instance.
            // Registering AddSingleton<IOrderBumpStorageManager, OrderBumpStorageManager> instead
            // would create a second one.
            services.AddSingleton<IOrderBumpStorageManager>(sp => sp.GetRequiredService<OrderBumpStorageManager>());
            services.AddSingleton<IItemBumpStorageManager>(sp => sp.GetRequiredService<ItemBumpStorageManager>());

            // Services
            services.AddSingleton<Services.Balancing.OrderBalancerService>();

            // This is a default. Startup registers ProductKitchenCookingTimeProvider later, and
            // the last registration wins for single resolution.
            services.AddSingleton<IKitchenCookingTimeProvider, DefaultKitchenCookingTimeProvider>();
            services.AddSingleton<IKitchenIndicatorsJournalStore, KitchenIndicatorsJournalStore>();
            services.AddSingleton<KitchenIndicatorsService>();
            services.AddSingleton<KitchenIndicatorsTimer>();
            services.AddSingleton<Services.Balancing.SqliteCleanupTimer>();
            services.AddSingleton<VirtualStatusService>();
            services.AddSingleton<ScreenActivityService>();
            services.AddSingleton<WebKDSScreen>();
            services.AddSingleton<ScreenRenderService>();
            services.AddSingleton<IScreenRenderService>(sp => sp.GetRequiredService<ScreenRenderService>());
            services.AddSingleton<DishesViewBuilder>();
            services.AddSingleton<IDishesViewBuilder>(sp => sp.GetRequiredService<DishesViewBuilder>());
            services.AddSingleton<ScreenUpdateService>();
            services.AddSingleton<IScreenUpdateService>(sp => sp.GetRequiredService<ScreenUpdateService>());
            services.AddSingleton<NotifiersService>();
            services.AddSingleton<CloudApiConnectionStatusService>();
            services.AddSingleton<KdsDiagnosticService>();
            services.AddSingleton<FrontEventService>();
            services.AddSingleton<CookSessionService>();
            // Likewise, Startup replaces this with the V10 dispatcher registered afterwards.
            services.AddSingleton<IKitchenOperationDispatcher, KitchenOperationDispatcherV9>();

            // Settings
            services.AddSingleton<TerminalSettings>();
            services.AddSingleton<SettingsService>();
            services.AddSingleton<ISettingsService>(sp => sp.GetRequiredService<SettingsService>());

            // Data Converters
            services.AddSingleton<DecimalToMoneyConverter>();

            // Cached restaurant data service
            services.AddSingleton<RestaurantCacheService>();
            services.AddSingleton<IRestaurantCacheService>(sp => sp.GetRequiredService<RestaurantCacheService>());

            // Order Factory
            services.AddSingleton<OrderFactory>();
            services.AddSingleton<IOrderFactory>(sp => sp.GetRequiredService<OrderFactory>());

            // Cooking Place Color Provider
            services.AddSingleton<ICookingPlaceColorProvider, CookingPlaceColorProvider>();

            // Screen Activity Service
            services.AddSingleton<IScreenActivityService>(sp => sp.GetRequiredService<ScreenActivityService>());

            // Localization
            services.AddSingleton(sp =>
            {
                // The factory runs on first resolution, so the host culture is read at that
                // moment, not at registration. Later culture changes do not reach this instance.
                var provider = new Services.KdsLocalizationProvider();
                var language = PluginContext.Operations.GetHostTerminalSettings().Culture;
                provider.Initialize(language);
                return provider;
            });
            
            // Screen Logic
            services.AddSingleton<IScreenSelectionService, ScreenSelectionService>();
            services.AddSingleton<IOrderFilterService, OrderFilterService>();

            // Sorting
            services.AddSingleton<SortingEngine>();
            services.AddSingleton<IOrderComparatorFactory, SortingComparatorFactory>();
            services.AddSingleton<QueueManager>();
            // All three comparators are available through IEnumerable<IOrderComparator> in this
            // order. A single IOrderComparator resolves to ByFirstPrintTimeComparator, the last
            // one registered.
            services.AddSingleton<IOrderComparator, Services.Sorting.Comparators.ByOrderNumberComparator>();
            services.AddSingleton<IOrderComparator, Services.Sorting.Comparators.NoSortComparator>();
            services.AddSingleton<IOrderComparator, Services.Sorting.Comparators.ByFirstPrintTimeComparator>();

            // Factory instance выносим в singleton чтобы получить путь из контекста плагина
            var dataContextFactory = new DataContextFactory(PluginContext.Integration.GetDataStorageDirectoryPath());
            services.AddSingleton(dataContextFactory);

            // The plugin's static instances are registered as they are, so they must already be
            // set when this runs.
            services.AddSingleton<CertificateManager>(WebKDSPlugin.CertificateManagerInstance);
            services.AddSingleton<AppSettings>(WebKDSPlugin.AppSettingsInstance);

            // Adds only MVC core with JSON formatters. AddControllersAsServices makes the
            // container create the controllers, so their constructor dependencies come from these
            // singletons.
            services.AddMvcCore().AddControllersAsServices().AddJsonFormatters();
        }
    }
}
