/*
 * Registers the WebKDS services in the dependency container and builds the web host pipeline, then
 * starts the background parts in a fixed order. The extension method adds SignalR, MVC and
 * singleton services, and installs a process-wide JSON converter backed by the given status
 * mapper. StartupBase.Configure serves static files, the SignalR hub and API controllers, and
 * falls back to index.html for non-API paths. It then waits for settings, migrates storage,
 * restores the balancer, applies settings, starts timers and subscribes notifiers.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Kitchen;
using Brarovo.Front.Api.WebKDS.Converters;
using Brarovo.Front.Api.WebKDS.Hubs;
using Brarovo.Front.Api.WebKDS.Log;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Services;
using Brarovo.Front.Api.WebKDS.Services.Balancing;
using Brarovo.Front.Api.WebKDS.Services.Sorting;
using Brarovo.Front.Api.WebKDS.Storage;

namespace Brarovo.Front.Api.WebKDS
{
    internal static class WebKDSStartupExtensions
    {
        /// <summary>
        /// The status mapper and change stream are registered as ready-made instances, so the
        /// container hands out these exact objects and never builds its own.
        /// </summary>
        public static void AddWebKDSCommonServices(this IServiceCollection services, IStatusMappingService statusMapper, IObservable<EntityChangedEventArgs<IKitchenOrder>> kitchenOrderChanged)
        {
            services.AddSignalR();
            services.AddSingleton(statusMapper);
            services.AddSingleton(kitchenOrderChanged);

            var processingStatusConverter = new KitchenOrderProcessingStatusConverter(statusMapper);
            // The previous default settings factory is captured so the new one builds on it
            // instead of replacing whatever was installed before.
            var priorDefaults = JsonConvert.DefaultSettings;
            // This changes the global JsonConvert default, which affects every default-based
            // serializer call in the process, not only this container.
            JsonConvert.DefaultSettings = () =>
            {
                var settings = priorDefaults?.Invoke() ?? new JsonSerializerSettings();
                settings.Converters.Add(processingStatusConverter);
                return settings;
            };

            services.AddSingleton<ClientLogger>();
            
            services.AddSingleton<KdsSqliteStorage>();
            
            services.AddSingleton<OrderBumpStorageManager>();
            services.AddSingleton<ItemBumpStorageManager>();
            // The class is registered first and the interface resolves through it, so asking for
            // either returns one shared instance; a separate interface-to-class registration would
            // create a second singleton with its own state.
            services.AddSingleton<IOrderBumpStorageManager>(sp => 
                sp.GetRequiredService<OrderBumpStorageManager>());
            services.AddSingleton<IItemBumpStorageManager>(sp => 
                sp.GetRequiredService<ItemBumpStorageManager>());
            
            services.AddSingleton<OrderBalancerService>();
            services.AddSingleton<SqliteCleanupTimer>();
            
            services.AddSingleton<IKitchenCookingTimeProvider, DefaultKitchenCookingTimeProvider>();

            services.AddSingleton<IKitchenIndicatorsJournalStore, KitchenIndicatorsJournalStore>();
            services.AddSingleton<KitchenIndicatorsService>();
            services.AddSingleton<KitchenIndicatorsTimer>();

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
            
            services.AddSingleton<IKitchenOperationDispatcher, KitchenOperationDispatcherV9>();
            
            services.AddSingleton<TerminalSettings>();
            services.AddSingleton<SettingsService>();
            services.AddSingleton<ISettingsService>(sp => sp.GetRequiredService<SettingsService>());
            
            services.AddSingleton<DecimalToMoneyConverter>();
            services.AddSingleton<RestaurantCacheService>();
            services.AddSingleton<IRestaurantCacheService>(sp => sp.GetRequiredService<RestaurantCacheService>());
            
            services.AddSingleton<OrderFactory>();
            services.AddSingleton<IOrderFactory>(sp => sp.GetRequiredService<OrderFactory>());
            
            services.AddSingleton<ICookingPlaceColorProvider, CookingPlaceColorProvider>();

            services.AddSingleton<IScreenActivityService>(sp => sp.GetRequiredService<ScreenActivityService>());

            // The delegate runs on first resolution, so the host terminal culture is read then
            // rather than when services are registered.
            services.AddSingleton<KdsLocalizationProvider>(sp =>
            {
                var provider = new KdsLocalizationProvider();
                var culture = PluginContext.Operations.GetHostTerminalSettings().Culture;
                provider.Initialize(culture);
                return provider;
            });
            
            services.AddSingleton<IScreenSelectionService, ScreenSelectionService>();
            
            services.AddSingleton<IOrderFilterService, OrderFilterService>();
            
            services.AddSingleton<SortingEngine>();
            services.AddSingleton<IOrderComparatorFactory, SortingComparatorFactory>();
            services.AddSingleton<QueueManager>();
            // With three comparators under one interface, resolving IEnumerable<IOrderComparator>
            // yields all three in this order, while resolving a single IOrderComparator yields
            // only the last one registered.
            services.AddSingleton<IOrderComparator, Services.Sorting.Comparators.ByOrderNumberComparator>();
            services.AddSingleton<IOrderComparator, Services.Sorting.Comparators.NoSortComparator>();
            services.AddSingleton<IOrderComparator, Services.Sorting.Comparators.ByFirstPrintTimeComparator>();
            
            // The storage path is read and the context factory built immediately, during
            // registration.
            var dataStorageDir = PluginContext.Integration.GetDataStorageDirectoryPath();
            var dataContextFactory = new DataContextFactory(dataStorageDir);
            services.AddSingleton(dataContextFactory);
            
            // These static instances must already be set here, as instance registration rejects
            // null.
            services.AddSingleton(WebKDSPlugin.CertificateManagerInstance);
            services.AddSingleton(WebKDSPlugin.AppSettingsInstance);

            // Controllers are added as services so the container creates them with the singletons
            // above injected.
            services
                .AddMvcCore()
                .AddControllersAsServices()
                .AddJsonFormatters();
        }
    }

    /// <summary>
    /// Subclasses supply ConfigureServices; the pipeline and startup sequence in Configure are
    /// shared.
    /// </summary>
    public abstract class StartupBase
    {
        private readonly IConfiguration _configuration;

        public abstract void ConfigureServices(IServiceCollection services);

        protected StartupBase(IConfiguration configuration)
        {
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        }

        public void Configure(IApplicationBuilder app, IApplicationLifetime appLifetime, IHostingEnvironment env)
        {
            // Default files must come before static files: it rewrites a folder request such as /
            // to its index file, which the static file middleware then serves.
            app.UseDefaultFiles();
            app.UseStaticFiles();

            app.UseSignalR(routes =>
            {
                // Both buffer limits are set to long.MaxValue so the hub transport applies no
                // practical size limit to buffered messages.
                routes.MapHub<WebKDSScreenHub>("/api/hubs/WebKDSScreen",
                    conf =>
                    {
                        conf.ApplicationMaxBufferSize = long.MaxValue;
                        conf.TransportMaxBufferSize = long.MaxValue;
                    });
            });
            
            app.UseMvc(routes =>
            {
                // The mex route sends a bare /api request to Mex.Get; other API requests map by
                // controller and action names.
                routes.MapRoute("mex", "api", new { controller = "Mex", action = "Get" });
                routes.MapRoute("default", "api/{controller}/{action}");
            });

            // Runs only for requests nothing earlier handled. Example: /orders/5 returns
            // index.html for the browser app, while /api/unknown gets an empty 404.
            app.Run(async context =>
            {
                // The check is case-insensitive and prefix-based, so /API/x and also /apiary are
                // treated as API paths.
                if (!context.Request.Path.Value.StartsWith("/api", StringComparison.OrdinalIgnoreCase))
                {
                    var indexHtmlPath = Path.Combine(env.WebRootPath, "index.html");
                    if (File.Exists(indexHtmlPath))
                    {
                        context.Response.ContentType = "text/html";
                        // The file is read from disk on every such request, so a changed
                        // index.html is served without a restart.
                        await context.Response.WriteAsync(File.ReadAllText(indexHtmlPath));
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                        await context.Response.WriteAsync("index.html not found");
                    }
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
            });
            
            appLifetime.ApplicationStarted.Register(() =>
            {
                PluginContext.Log.Info("Web.api host successfully started.");
            });
            appLifetime.ApplicationStopped.Register(() =>
            {
                PluginContext.Log.Info("Web.api host stoped.");
            });
            appLifetime.ApplicationStopping.Register(() =>
            {
                PluginContext.Log.Info("Web.api host stopping.");
            });

            // Settings are loaded synchronously before anything else starts; Configure blocks
            // here, and the steps below read the cached result.
            var settingsService = app.ApplicationServices.GetRequiredService<SettingsService>();
            settingsService.Init();
            settingsService.WaitForConfigLoaded(CancellationToken.None)
                .GetAwaiter().GetResult();
            PluginContext.Log.Info("Configuration loaded successfully. Starting services...");

            // Migration runs before the balancer restores from SQLite, so the restore reads
            // storage after migration.
            var kdsStorage = app.ApplicationServices.GetRequiredService<KdsSqliteStorage>();
            kdsStorage.MigrateFromJson();

            var balancer = app.ApplicationServices.GetRequiredService<OrderBalancerService>();
            balancer.RestoreFromSqlite();

            // A null cached value skips both UpdateSettings calls, leaving the balancer and
            // activity service with whatever state they already had.
            var currentSettings = settingsService.GetCached();
            if (currentSettings != null)
                balancer.UpdateSettings(currentSettings);

            var activityService = app.ApplicationServices.GetRequiredService<ScreenActivityService>();
            if (currentSettings != null)
                activityService.UpdateSettings(currentSettings);

            PluginContext.Log.Info($"[Balancer] License auto-check enabled. Balancing is currently {(balancer.IsEnabled ? "ON" : "OFF")}");

            // Singletons are built lazily, so resolving and discarding these forces both timers to
            // be constructed now instead of on first use.
            _ = app.ApplicationServices.GetRequiredService<SqliteCleanupTimer>();

            _ = app.ApplicationServices.GetRequiredService<KitchenIndicatorsTimer>();

            // Notifier subscription comes last, after storage, balancer and settings are prepared.
            var notifiersService = app.ApplicationServices.GetRequiredService<NotifiersService>();
            notifiersService.Subscribe();
        }
    }
}
