/*
 * Sets up the web host for the kitchen display screens. ConfigureServices registers the services
 * as singletons and adds a status converter to Newtonsoft's global default settings. Configure
 * then builds a pipeline of default and static files, a SignalR hub, MVC routes under /api, and a
 * fallback that serves index.html for non-API paths. Once the pipeline is built, startup runs in a
 * fixed order: settings are initialized and awaited, SQLite storage migrates from JSON, the
 * balancer restores and takes the cached settings, screen activity takes the same settings, and
 * notifiers subscribe last.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Brarovo.Front.Api.WebKDS.Converters;
using Brarovo.Front.Api.WebKDS.Hubs;
using Brarovo.Front.Api.WebKDS.Log;
using Brarovo.Front.Api.WebKDS.Services;
using Brarovo.Front.Api.WebKDS.Services.Balancing;
using Brarovo.Front.Api.WebKDS.Settings;
using Brarovo.Front.Api.WebKDS.Storage;
using iikoTransport.Utils;

namespace Brarovo.Front.Api.WebKDS
{
    /// <summary>
    /// Created by the web host through UseStartup in WebKDSPlugin.CreateWebHost, which runs
    /// ConfigureServices and then Configure.
    /// </summary>
    public class Startup
    {
        private readonly IConfiguration configuration;

        public Startup(IConfiguration configuration)
        {
            // A null configuration fails construction right away instead of failing later at first
            // use.
            this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSignalR();
            // Built by hand rather than by the container so that one instance can go both to the
            // container and to the JSON converter below, which is created before any service
            // provider exists.
            IStatusMappingService statusMappingService = new StatusMappingServiceV9Preview7();
            services.AddSingleton<IStatusMappingService>(statusMappingService);
            var processingStatusConverter = new KitchenOrderProcessingStatusConverter(statusMappingService);
            // The previous factory is captured first so the new lambda can call it; reading
            // DefaultSettings inside the lambda instead would call the lambda itself and recurse
            // without end.
            var previousDefaults = Newtonsoft.Json.JsonConvert.DefaultSettings;
            Newtonsoft.Json.JsonConvert.DefaultSettings = () =>
            {
                // Each call builds settings from the earlier factory, or from scratch when there
                // was none, and then adds the status converter, so converters registered earlier
                // are kept.
                var settings = previousDefaults?.Invoke() ?? new JsonSerializerSettings();
                settings.Converters.Add(processingStatusConverter);
                return settings;
            };

            services.AddSingleton<ClientLogger>();
            services.AddSingleton<KdsSqliteStorage>();
            services.AddSingleton<OrderBumpStorageManager>();
            services.AddSingleton<ItemBumpStorageManager>();
            // Each interface registration forwards to the concrete singleton, so code asking for
            // either type gets the same instance and sees the same state.
            services.AddSingleton<Services.IOrderBumpStorageManager>(sp =>
                sp.GetRequiredService<OrderBumpStorageManager>());
            services.AddSingleton<Services.IItemBumpStorageManager>(sp =>
                sp.GetRequiredService<ItemBumpStorageManager>());
            services.AddSingleton<OrderBalancerService>();
            services.AddSingleton<SqliteCleanupTimer>();
            services.AddSingleton<VirtualStatusService>();
            services.AddSingleton<ScreenActivityService>();
            services.AddSingleton<Models.WebKDSScreen>();
            services.AddSingleton<ScreenRenderService>();
            services.AddSingleton<Services.IScreenRenderService>(sp =>
                sp.GetRequiredService<ScreenRenderService>());
            services.AddSingleton<ScreenUpdateService>();
            services.AddSingleton<Services.IScreenUpdateService>(sp =>
                sp.GetRequiredService<ScreenUpdateService>());
            services.AddSingleton<NotifiersService>();
            services.AddSingleton<CloudApiConnectionStatusService>();
            services.AddSingleton<FrontEventService>();
            services.AddSingleton<CookSessionService>();
            services.AddSingleton<Models.TerminalSettings>();
            services.AddSingleton<SettingsService>();
            services.AddSingleton<ISettingsService>(sp =>
                sp.GetRequiredService<SettingsService>());
            services.AddSingleton<DecimalToMoneyConverter>();
            services.AddSingleton<RestaurantCacheService>();
            services.AddSingleton<IRestaurantCacheService>(sp =>
                sp.GetRequiredService<RestaurantCacheService>());
            services.AddSingleton<OrderFactory>();
            services.AddSingleton<IOrderFactory>(sp =>
                sp.GetRequiredService<OrderFactory>());
            services.AddSingleton<IScreenActivityService>(sp =>
                sp.GetRequiredService<ScreenActivityService>());
            // This factory runs on first resolve, so the culture is read from the host terminal
            // settings at that moment, not at registration.
            services.AddSingleton<KdsLocalizationProvider>(sp =>
            {
                var provider = new KdsLocalizationProvider();
                var culture = PluginContext.Operations.GetHostTerminalSettings().Culture;
                provider.Initialize(culture);
                return provider;
            });
            services.AddSingleton<Services.IScreenSelectionService, ScreenSelectionService>();
            services.AddSingleton<Services.IOrderFilterService, OrderFilterService>();

            // Created eagerly from the plugin's data storage directory; every context it hands out
            // points at data.json in that folder.
            var dataContextFactory = new DataContextFactory(PluginContext.Integration.GetDataStorageDirectoryPath());
            services.AddSingleton(dataContextFactory);
            // These static instances are assigned in the WebKDSPlugin constructor before
            // CreateWebHost is called, so they are already set when this method runs.
            services.AddSingleton<Infrastructure.Certificate.CertificateManager>(WebKDSPlugin.CertificateManagerInstance);
            services.AddSingleton<AppSettings>(WebKDSPlugin.AppSettingsInstance);
            // AddControllersAsServices has controllers resolved from the container, so their
            // constructors can take any of the singletons above.
            services.AddMvcCore().AddControllersAsServices().AddJsonFormatters(x => x.Initialize());
        }

        public void Configure(
            IApplicationBuilder app,
            IApplicationLifetime appLifetime,
            IHostingEnvironment env)
        {
            // Must come before UseStaticFiles: it only rewrites a directory request such as "/" to
            // its default file, and the static file middleware then serves that file.
            app.UseDefaultFiles();
            app.UseStaticFiles();

            // The hub path starts with /api, so the fallback below treats it as API traffic and
            // never answers it with index.html.
            app.UseSignalR(routes =>
            {
                routes.MapHub<WebKDSScreenHub>("/api/hubs/WebKDSScreen", conf =>
                {
                    conf.ApplicationMaxBufferSize = long.MaxValue;
                    conf.TransportMaxBufferSize = long.MaxValue;
                });
            });

            app.UseMvc(routes =>
            {
                // A bare "/api" goes to the Mex controller's Get action; other calls need both
                // segments, for example "/api/Settings/Get".
                routes.MapRoute(
                    name: "mex",
                    template: "api",
                    defaults: new { controller = "Mex", action = "Get" });

                routes.MapRoute(
                    name: "default",
                    template: "api/{controller}/{action}");
            });

            // Terminal handler, reached only when no earlier middleware answered. A path such as
            // "/screen/2" gets index.html, while an unmatched "/api/x" gets a 404 with an empty
            // body.
            app.Run(async (context) =>
            {
                if (!context.Request.Path.Value.StartsWith("/api", StringComparison.OrdinalIgnoreCase))
                {
                    var indexFilePath = Path.Combine(env.WebRootPath, "index.html");
                    if (File.Exists(indexFilePath))
                    {
                        context.Response.ContentType = "text/html";
                        // The file is read from disk on every such request, so a replaced
                        // index.html takes effect without a restart.
                        await context.Response.WriteAsync(File.ReadAllText(indexFilePath));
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

            // Init must run before the wait. The wait blocks synchronously until configuration is
            // loaded, so none of the steps below start without settings.
            var settingsService = app.ApplicationServices.GetRequiredService<SettingsService>();
            settingsService.Init();
            settingsService.WaitForConfigLoaded().GetAwaiter().GetResult();

            PluginContext.Log.Info("Configuration loaded successfully. Starting services...");

            var sqliteStorage = app.ApplicationServices.GetRequiredService<KdsSqliteStorage>();
            // Migration runs before the balancer restores, so data moved out of JSON is already in
            // SQLite when RestoreFromSqlite runs.
            sqliteStorage.MigrateFromJson();

            var balancer = app.ApplicationServices.GetRequiredService<OrderBalancerService>();
            balancer.RestoreFromSqlite();

            // GetCached can return null; then neither the balancer nor the activity service gets
            // an UpdateSettings call here.
            var currentSettings = settingsService.GetCached();
            if (currentSettings != null)
            {
                balancer.UpdateSettings(currentSettings);
            }

            var activityService = app.ApplicationServices.GetRequiredService<ScreenActivityService>();
            if (currentSettings != null)
            {
                activityService.UpdateSettings(currentSettings);
            }

            PluginContext.Log.Info($"[Balancer] License auto-check enabled. Balancing is currently {(balancer.IsEnabled ? "ON" : "OFF")}");

            // Resolving the timer makes the container construct the singleton now, during startup,
            // rather than on first use.
            var sqliteCleanupTimer = app.ApplicationServices.GetRequiredService<SqliteCleanupTimer>();

            var notifierData = app.ApplicationServices.GetRequiredService<NotifiersService>();
            // Subscribing comes last, after settings, storage, the balancer and screen activity
            // are ready.
            notifierData.Subscribe();
        }
    }
}
