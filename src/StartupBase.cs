/*
 * Base startup for the web host. It serves static files, maps the screen SignalR hub and MVC
 * routes under /api, and answers every other path with index.html. After building the pipeline,
 * Configure waits synchronously for cloud settings, migrates and restores storage, passes the
 * settings to the balancer and screen activity service, creates the timers and finally subscribes
 * the notifiers. Subclasses supply only ConfigureServices, which must register every service that
 * Configure resolves.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Brarovo.Front.Api.WebKDS.Hubs;
using Brarovo.Front.Api.WebKDS.Services;
using Brarovo.Front.Api.WebKDS.Services.Balancing;

namespace Brarovo.Front.Api.WebKDS
{
    /// <summary>
    /// Base class for composing websocket host applications
    /// </summary>
    public abstract class StartupBase
    {
        /// <summary>
        /// Startup configuration
        /// </summary>
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Construct a new <see cref="Startup"/> application constructor
        /// </summary>
        /// <param name="configuration">Startup configuration</param>
        protected StartupBase(IConfiguration configuration)
        {
            // A null configuration fails at construction rather than when it is first used.
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        }

        /// <inheritdoc />
        public abstract void ConfigureServices(IServiceCollection services);

        /// <summary>
        /// Configure application by adding general routes and hubs
        /// </summary>
        /// <param name="app">Application builder</param>
        /// <param name="appLifetime">Application lifetime controller</param>
        /// <param name="env">Hosting environment</param>
        public void Configure(IApplicationBuilder app, IApplicationLifetime appLifetime, IHostingEnvironment env)
        {
            // Must come before UseStaticFiles. It rewrites a directory request such as "/" to its
            // default file, which static files then serves.
            app.UseDefaultFiles();
            app.UseStaticFiles();

            app.UseSignalR(routes =>
            {
                routes.MapHub<WebKDSScreenHub>("/api/hubs/WebKDSScreen", conf =>
                {
                    // Raises the hub's application and transport buffer limits to the maximum, so
                    // large screen payloads are not capped by these buffers.
                    conf.ApplicationMaxBufferSize = long.MaxValue;
                    conf.TransportMaxBufferSize = long.MaxValue;
                });
            });
            
            app.UseMvc(routes =>
            {
                // The bare "/api" path goes to Mex.Get. This route is declared before the default
                // route so that it matches first.
                routes.MapRoute(
                    name: "mex",
                    template: "api",
                    defaults: new { controller = "Mex", action = "Get" });
                
                routes.MapRoute(
                    name: "default",
                    template: "api/{controller}/{action}");
            });

            // SPA fallback: ASP.NET Core не имеет встроенного UseSpaFallback
            // (это фича Microsoft.AspNetCore.SpaServices, требует Node.js).
            // Для production — catch-all роут, возвращает index.html для всех не-API путей.
            app.Run(async (context) =>
            {
                // Reached only by requests that no earlier middleware answered. For example,
                // "/orders/5" gets index.html so the client can handle its own routing, while
                // "/api/unknown" gets a 404 with an empty body.
                if (!context.Request.Path.Value.StartsWith("/api", StringComparison.OrdinalIgnoreCase))
                {
                    // Without a wwwroot folder there is no web root, and so no index.html.
                    var indexPath = env.WebRootPath == null ? null : Path.Combine(env.WebRootPath, "index.html");
                    if (indexPath != null && File.Exists(indexPath))
                    {
                        context.Response.ContentType = "text/html";
                        // The file is read from disk on every request, so a replaced index.html is
                        // served without a restart.
                        await context.Response.WriteAsync(File.ReadAllText(indexPath));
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

            // These handlers only write log lines; they do not change how the host starts or
            // stops.
            appLifetime.ApplicationStarted.Register(() => PluginContext.Log.Info("Web.api host successfully started."));
            appLifetime.ApplicationStopped.Register(() => PluginContext.Log.Info("Web.api host stoped."));
            appLifetime.ApplicationStopping.Register(() => PluginContext.Log.Info("Web.api host stopping."));


            // Wait for config from cloud and initialize balancer before services that depend on it start
            var settingsService = app.ApplicationServices.GetRequiredService<Services.SettingsService>();
            // Init must run before the wait. The default token means no cancellation, so Configure
            // blocks on the next line until the returned task finishes.
            settingsService.Init();
            settingsService.WaitForConfigLoaded(default).GetAwaiter().GetResult();

            PluginContext.Log.Info("Configuration loaded successfully. Starting services...");

            var kdsStorageService = app.ApplicationServices.GetRequiredService<Storage.KdsSqliteStorage>();
            // Runs before RestoreFromSqlite, so the balancer restores its state only after this
            // storage migration step has run.
            kdsStorageService.MigrateFromJson();

            var balancerService = app.ApplicationServices.GetRequiredService<Services.Balancing.OrderBalancerService>();
            balancerService.RestoreFromSqlite();

            var cachedSettings = settingsService.GetCached();
            // When there are no cached settings, both the balancer and the screen activity service
            // keep the state they had after construction and restore.
            if (cachedSettings != null)
            {
                balancerService.UpdateSettings(cachedSettings);
            }

            var screenActivityService = app.ApplicationServices.GetRequiredService<ScreenActivityService>();
            if (cachedSettings != null)
            {
                screenActivityService.UpdateSettings(cachedSettings);
            }

            PluginContext.Log.Info($"[Balancer] License auto-check enabled. Balancing is currently {(balancerService.IsEnabled ? "ON" : "OFF")}");

            // Resolving these singletons here creates them at startup instead of on first use. The
            // container keeps the instances, and the return values are discarded.
            app.ApplicationServices.GetRequiredService<Services.Balancing.SqliteCleanupTimer>();
            app.ApplicationServices.GetRequiredService<Services.KitchenIndicatorsTimer>();

            // Subscribed last, so notifications start only after storage, balancer state and
            // settings are in place.
            app.ApplicationServices.GetRequiredService<Services.NotifiersService>().Subscribe();
        }
    }
}
