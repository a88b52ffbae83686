/*
 * Sets up the plugin's embedded ASP.NET Core host. ConfigureServices registers the application
 * services as singletons, binds the AppSettings section and adds SignalR and MVC. Configure builds
 * the request pipeline in this order: default and static files, the screen SignalR hub, MVC routes
 * under /api, and a final catch-all that serves index.html for non-API paths. Configure then
 * blocks until SettingsService reports its configuration loaded, and only after that subscribes
 * the notifiers.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Brarovo.Front.Api.DigitalSignage.Infrastructure.Certificate;
using Brarovo.Front.Api.DigitalSignage.Infrastructure.Log;
using Brarovo.Front.Api.DigitalSignage.Models;
using Brarovo.Front.Api.DigitalSignage.Services;
using Brarovo.Front.Api.DigitalSignage.Settings;
using Brarovo.Front.Api.DigitalSignage.Storage;
using Brarovo.Front.Api.DigitalSignage.Hubs;
using Brarovo.Front.Api.WebKDS.Services;
using Brarovo.Front.Api.WebKDS.Storage;
using System.IO;
using Newtonsoft.Json;
using iikoTransport.Utils;

namespace Brarovo.Front.Api.DigitalSignage
{
    public class Startup
    {
        private readonly IConfiguration configuration;

        public Startup(IConfiguration configuration)
        {
            this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        }

        public void ConfigureServices(IServiceCollection services)
        {
            // Add framework services.
            services.AddSignalR();
            // Every registration here is a singleton, so one instance is shared by all requests
            // and hub connections for the life of the host.
            services.AddSingleton<PerformanceLoggingService>();
            services.AddSingleton<PluginLogger>();
            services.AddSingleton<OrderBumpStorageManager>();
            services.AddSingleton<ItemBumpStorageManager>();
            services.AddSingleton<WebKDSScreen>();
            services.AddSingleton<WebKDSScreenLauncher>();
            services.AddSingleton<ScreenRenderService>();
            services.AddSingleton<ScreenUpdateService>();
            services.AddSingleton<NotifiersService>();
            services.AddSingleton<CloudApiConnectionStatusService>();
            services.AddSingleton<FrontEventService>();
            services.AddSingleton<TerminalSettings>();
            services.AddSingleton<SettingsService>();
            services.AddSingleton<DecimalToMoneyConverter>();
            services.AddSingleton<RestaurantCacheService>();
            // This factory runs once, on first resolution rather than at registration. It
            // initializes localization with the culture from the host terminal settings.
            services.AddSingleton(sp =>
            {
                var kdsLocalizationProvider = new KdsLocalizationProvider();
                var resultOfCultureCodeRequest = PluginContext.Operations.GetHostTerminalSettings();
                var culture = resultOfCultureCodeRequest.Culture;
                kdsLocalizationProvider.Initialize(culture);
                return kdsLocalizationProvider;
            });
            services.AddSingleton<OrderFactory>();
            services.AddSingleton<IScreenSelectionService, ScreenSelectionService>();
            services.AddSingleton<IOrderFilterService, OrderFilterService>();

            // The factory is built eagerly on the plugin's data storage directory. Every context
            // it creates reads and writes data.json in that folder.
            var dataContextFactory = new DataContextFactory(PluginContext.Integration.GetDataStorageDirectoryPath());
            services.AddSingleton(dataContextFactory);
            // Registers the instance that WebKDSPlugin created and configured before building the
            // host, so the services here share its certificate state.
            services.AddSingleton(WebKDSPlugin.CertificateManagerInstance);

            var appSettingsSection = configuration.GetSection("AppSettings");
            // Get returns null when the configuration has no AppSettings section, so default
            // settings are registered instead.
            var appSettings = appSettingsSection.Get<AppSettings>() ?? new AppSettings();
            services.AddSingleton(appSettings);
            services.AddSingleton<AppSettingsProvider>();


            // Controllers are registered as services, so they are resolved from this container.
            // JSON serializer options are set by JsonExtensions.Initialize.
            services.AddMvcCore().AddControllersAsServices().AddJsonFormatters(x => JsonExtensions.Initialize(x));
        }

        public void Configure(IApplicationBuilder app, IApplicationLifetime appLifetime, IHostingEnvironment env)
        {
            // UseDefaultFiles only rewrites a directory request to its default document, so it
            // must come before UseStaticFiles, which then serves that document.
            app.UseDefaultFiles();
            app.UseStaticFiles();
            app.UseSignalR(routes =>
            {
                routes.MapHub<WebKDSScreenHub>(
                    pattern: "/api/hubs/WebKDSScreen",
                    configureOptions: conf =>
                    {
                        // Both buffer limits are set to long.MaxValue, so neither the application
                        // side nor the transport side of the hub caps how much data can be
                        // buffered.
                        conf.ApplicationMaxBufferSize = long.MaxValue;
                        conf.TransportMaxBufferSize = long.MaxValue;
                    });
            });
            app.UseMvc(routes =>
            {
                // A bare /api request goes to the Mex controller's Get action. Every other API
                // call follows the api/{controller}/{action} pattern.
                routes.MapRoute(
                    name: "mex",
                    template: "api",
                    defaults: new { controller = "Mex", action = "Get" }
                );
                routes.MapRoute(
                    name: "default",
                    template: "api/{controller}/{action}");
            });

            // This terminal handler is reached only by requests that no earlier middleware
            // answered. Non-API paths get index.html so the client app can resolve its own routes,
            // and unmatched API paths get a 404 with an empty body.
            app.Run(async context =>
            {
                // The prefix check is case-insensitive. For example, /screen/2 receives
                // index.html, while /API/unknown is treated as an API path and gets 404.
                if (context.Request.Path.Value.StartsWith("/api", StringComparison.OrdinalIgnoreCase) == false)
                {
                    var filePath = System.IO.Path.Combine(env.WebRootPath, "index.html");
                    if (System.IO.File.Exists(filePath))
                    {
                        context.Response.ContentType = "text/html";
                        // The file is read from disk on each request that falls through to this
                        // point; it is not cached.
                        await context.Response.WriteAsync(System.IO.File.ReadAllText(filePath));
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

            // Each callback resolves the logger when its lifetime event fires, not when the
            // callback is registered.
            appLifetime.ApplicationStarted.Register(() => { app.ApplicationServices.GetRequiredService<PluginLogger>().Info("Web.api host successfully started."); });
            appLifetime.ApplicationStopped.Register(() => { app.ApplicationServices.GetRequiredService<PluginLogger>().Info("Web.api host stoped."); });
            appLifetime.ApplicationStopping.Register(() => { app.ApplicationServices.GetRequiredService<PluginLogger>().Info("Web.api host stopping."); });

            var settingsService = app.ApplicationServices.GetRequiredService<SettingsService>();
            settingsService.Init();
            // Configure waits synchronously here. The new token is never cancelled, so if loading
            // never completes, host startup never finishes.
            settingsService.WaitForConfigLoaded(new System.Threading.CancellationToken()).GetAwaiter().GetResult();

            PluginContext.Log.Info("Configuration loaded successfully. Starting services...");

            // Subscription happens only after the configuration load above has completed.
            app.ApplicationServices.GetRequiredService<NotifiersService>().Subscribe();
        }
    }
}
