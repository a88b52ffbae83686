/*
 * Runs the WebKDS web server inside the front terminal process. The constructor hooks assembly
 * resolution and crash reporting and makes sure a WPF dispatcher exists. It then reads
 * AppSettings, creates the shared CertificateManager, and builds and starts the Kestrel host.
 * After that it registers with the cloud context and adds three plugin-menu buttons. CreateWebHost
 * reads CertificateManagerInstance, so that instance must exist before the call. Dispose releases
 * the buttons, the cloud context and the web host, and stops the UI dispatcher only if this plugin
 * started it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.WebKDS.Infrastructure;
using Brarovo.Front.Api.WebKDS.Infrastructure.Certificate;
using Brarovo.Front.Api.WebKDS.Infrastructure.QrCode;
using Brarovo.Front.Api.WebKDS.Resources;
using Brarovo.Front.Api.WebKDS.Services;
using Brarovo.Front.Api.WebKDS.Settings;

namespace Brarovo.Front.Api.WebKDS
{
    [PluginLicenseModuleId(21093601)]
    public class WebKDSPlugin : IFrontPlugin
    {
        /// <summary>
        /// Built and started in the constructor. Its service provider also supplies services to the
        /// menu callbacks.
        /// </summary>
        private readonly IWebHost                     webHost;
        private readonly CloudContext                 _cloudContext;
        /// <summary>
        /// Subscription handles from the plugins menu, released in Dispose.
        /// </summary>
        private readonly IDisposable                  _qrButtonSubscription;
        private readonly IDisposable                  _requestSettingsButtonSubscription;
        private readonly IDisposable                  _resetAssemblyChartCacheButtonSubscription;
        /// <summary>
        /// Static flag that records whether the plugin created this process's WPF Application;
        /// ShutdownUiDispatcher reads it.
        /// </summary>
        private static bool _ownUiDispatcher;

        /// <summary>
        /// Static so that CreateWebHost and other code can reach the single instance created in the
        /// constructor.
        /// </summary>
        internal static CertificateManager CertificateManagerInstance { get; private set; }
        internal static AppSettings AppSettingsInstance { get; private set; }

        public WebKDSPlugin()
        {
            // The host's UI culture is applied before any localized resource is read, including
            // the menu captions below.
            PluginLocalResources.Culture = PluginContext.Operations.GetHostTerminalSettings().UICulture;
            _cloudContext = new CloudContext(new PluginCloudApiLog(), new PluginCloudApiExternalOperations());
            // Registered before the web host is built, so assemblies that default probing misses
            // can be loaded from the directory ResolveAssembly computes.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // Blocks until a WPF Application is running, so later UI work has a dispatcher.
            InitializeUiDispatcher();

            // Plugin settings are read once, here, from the configs directory.
            var configurationPath = PluginContext.Integration.GetConfigsDirectoryPath();
            AppSettingsInstance = AppConfigReader.Read(configurationPath);
            PluginContext.Log.Info($"Plugin settings loaded from AppConfig: " +
                                   $"ServiceAddress={AppSettingsInstance.ServiceAddress}, " +
                                   $"HttpsEnabled={AppSettingsInstance.HttpsEnabled}, " +
                                   $"ExtendedLogging={AppSettingsInstance.ExtendedLogging}");

            // Must be created before CreateWebHost, which configures this instance and may ask it
            // for a certificate.
            CertificateManagerInstance = new CertificateManager(configurationPath);
            webHost = CreateWebHost(AppSettingsInstance);
            // An exception from Start propagates out of the constructor, unlike a failure in the
            // cloud registration below.
            webHost.Start();

            try
            {
                // A failure here is tolerated: it is logged, a warning diagnostic is shown, and
                // the web host keeps running.
                _cloudContext.Register(new CloudServiceFactory());
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"CloudContext.Register failed: {ex.GetType().Name}: {ex.Message}. Push notifications from braratroWeb will be unavailable. Settings updates will rely on periodic polling.", ex);
                KdsDiagnosticService.ShowSafe(
                    "cloud_context_register_failed",
                    PluginLocalResources.DiagCloudContextRegisterFailed,
                    DiagnosticSeverity.Warning);
            }

            _qrButtonSubscription = PluginContext.Operations.AddButtonToPluginsMenu(
                PluginLocalResources.QrMenuButtonCaption,
                _ => QrCodeWindowService.ShowQrCodeFlow(_.Item1, CertificateManagerInstance));

            _requestSettingsButtonSubscription = PluginContext.Operations.AddButtonToPluginsMenu(
                PluginLocalResources.RequestSettingsButtonCaption,
                _ =>
                {
                    // Resolved at click time from the web host's container. The cast gives null
                    // when the service is not registered.
                    var settingsService = webHost.Services.GetService(typeof(ISettingsService)) as ISettingsService;
                    if (settingsService == null)
                    {
                        PluginContext.Log.Error("RequestSettings: ISettingsService is not available.");
                        return;
                    }
                    settingsService.RequestSettingsAsync();
                });

            // May be null when the container lacks the service; it is passed to
            // AssemblyChartCacheMenu.Register unchanged.
            var assemblyChartCacheReset = webHost.Services.GetService(typeof(IAssemblyChartCacheReset))
                                          as IAssemblyChartCacheReset;
            _resetAssemblyChartCacheButtonSubscription = AssemblyChartCacheMenu.Register(assemblyChartCacheReset);
        }

        /// <summary>
        /// Creates the ASP.NET Core host for the WebKDS Kestrel server.
        ///
        /// <para>
        /// HTTP is always bound to the port of <see cref="AppSettings.ServiceAddress"/>.
        /// HTTPS is bound additionally when
        /// <see cref="AppSettings.HttpsEnabled"/> is <c>true</c>; in that case the port of
        /// <see cref="AppSettings.HttpsServiceAddress"/> is served with the certificate
        /// provided by <see cref="CertificateManager"/>. If setting up HTTPS fails,
        /// HTTP continues to work and the plugin logs the error.
        /// </para>
        /// </summary>
        public static IWebHost CreateWebHost(AppSettings appSettings)
        {
            // Folder of the entry assembly, or of this assembly when there is no entry assembly;
            // used as the content root.
            var dir = Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);
            var serviceAddress      = appSettings.ServiceAddress;
            var httpsServiceAddress = appSettings.HttpsServiceAddress;
            var httpsEnabled        = appSettings.HttpsEnabled;
            PluginContext.Log.Info($"Start web builder serviceAddress: {serviceAddress}, httpsServiceAddress: {httpsServiceAddress}, httpsEnabled: {httpsEnabled}");

            // Set before any certificate is requested. The HTTPS failure path below may turn it
            // off again.
            CertificateManagerInstance.HttpsEnabled = httpsEnabled;
            // Pass the configured ports to the certificate manager before the
            // first certificate is requested.
            try
            {
                var httpUri = new Uri(serviceAddress.Replace("*", "localhost").Replace("+", "localhost"));
                CertificateManagerInstance.HttpPort = httpUri.Port;
            }
            catch { }
            // The HTTPS port is recorded whenever an address is configured, even when HTTPS is
            // disabled.
            if (!string.IsNullOrWhiteSpace(httpsServiceAddress))
            {
                try
                {
                    var httpsUri = new Uri(httpsServiceAddress.Replace("*", "localhost").Replace("+", "localhost"));
                    CertificateManagerInstance.HttpsPort = httpsUri.Port;
                }
                catch { }
            }
            CertificateManagerInstance.CertificateIncludeIpAddressesInSan = appSettings.CertificateIncludeIpAddressesInSan;
            CertificateManagerInstance.CustomPfxPath                      = appSettings.CustomPfxPath;
            CertificateManagerInstance.CustomPfxPassword                  = appSettings.CustomPfxPassword;
            CertificateManagerInstance.CertificateDnsNames                = appSettings.CertificateDnsNames;
            CertificateManagerInstance.SelfSignedCertificateBase64        = appSettings.SelfSignedCertificateBase64;

            // Exposes both addresses under AppSettings keys to anything that reads the host
            // configuration.
            var inMemoryConfig = new System.Collections.Generic.Dictionary<string, string?>
            {
                ["AppSettings:ServiceAddress"] = appSettings.ServiceAddress,
                ["AppSettings:HttpsServiceAddress"] = appSettings.HttpsServiceAddress
            };
            var config = new ConfigurationBuilder()
                         .AddInMemoryCollection(inMemoryConfig)
                         .Build();
            return new WebHostBuilder()
                   .UseContentRoot(dir)
                   .UseConfiguration(config)
                   .UseKestrel(options =>
                   {
                       // ----- HTTP listener (always) -----
                       var httpUri = new Uri(serviceAddress.Replace("*", "localhost").Replace("+", "localhost"));
                       // Listens on every interface at the configured port, so the host part of
                       // ServiceAddress does not limit binding. This parse has no try block, so
                       // its exception propagates.
                       options.ListenAnyIP(httpUri.Port);

                       // ----- HTTPS listener (additive, when enabled) -----
                       if (httpsEnabled && !string.IsNullOrWhiteSpace(httpsServiceAddress))
                       {
                           try
                           {
                               var httpsUri = new Uri(httpsServiceAddress.Replace("*", "localhost").Replace("+", "localhost"));
                               var httpsPort = httpsUri.Port;
                               // The certificate is obtained before binding. Any error in
                               // obtaining it or in parsing the address drops only the HTTPS
                               // listener.
                               var cert = CertificateManagerInstance.EnsureCertificate();
                               options.ListenAnyIP(httpsPort, listenOptions =>
                               {
                                   listenOptions.UseHttps(cert);
                               });
                               PluginContext.Log.Info($"HTTPS listener started on port {httpsPort}");
                           }
                           catch (Exception ex)
                           {
                               // Keeps the certificate manager's flag in line with the fact that
                               // no HTTPS listener exists.
                               CertificateManagerInstance.HttpsEnabled = false;
                               PluginContext.Log.Error($"Failed to start HTTPS listener. HTTPS disabled, HTTP continues to work. Error: {ex.Message}", ex);
                           }
                       }
                       else if (!httpsEnabled)
                       {
                           PluginContext.Log.Info("HTTPS is disabled in settings.");
                       }
                   })
                   .UseUrls(serviceAddress)
                   .UseStartup<Startup>()
                   .Build();
        }

        /// <summary>
        /// Releases in reverse order of setup: menu buttons first, then the cloud context and the
        /// web host, and the UI dispatcher last.
        /// </summary>
        public void Dispose()
        {
            _qrButtonSubscription?.Dispose();
            _requestSettingsButtonSubscription?.Dispose();
            _resetAssemblyChartCacheButtonSubscription?.Dispose();
            _cloudContext.Dispose();
            webHost.Dispose();
            ShutdownUiDispatcher();
        }

        private static void InitializeUiDispatcher()
        {
            // When the host already runs a WPF Application, its dispatcher is reused and left
            // running at shutdown.
            if (Application.Current != null)
            {
                _ownUiDispatcher = false;
                return;
            }

            _ownUiDispatcher = true;
            using (var uiThreadStartedSignal = new System.Threading.ManualResetEvent(false))
            {
                var thread = new System.Threading.Thread(() =>
                {
                    // OnExplicitShutdown keeps the dispatcher alive after the last window closes,
                    // so only ShutdownUiDispatcher ends it.
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    StartupEventHandler startupHandler = null!;
                    // Signals the waiting constructor thread and then detaches itself, so it runs
                    // for this one Startup only.
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;
                    app.Run();
                });
                // WPF requires a single-threaded apartment thread.
                thread.SetApartmentState(System.Threading.ApartmentState.STA);
                thread.Start();
                // Blocks until Startup fires, so Application.Current is set when the constructor
                // continues. The using block closes the event only after Set has been observed.
                uiThreadStartedSignal.WaitOne();
            }
        }

        private static void ShutdownUiDispatcher()
        {
            if (!_ownUiDispatcher)
                return;

            var app = Application.Current;
            if (app == null)
                return;

            // InvokeShutdown ends the dispatcher loop so app.Run returns, and Join then waits for
            // the UI thread to exit before Dispose finishes.
            app.Dispatcher.InvokeShutdown();
            app.Dispatcher.Thread.Join();
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs eargs)
        {
            // Only a generic message is shown on the terminal; the exception is not logged here.
            PluginContext.Operations.AddErrorMessage("WebKDS screen error.", "WebKDS");
        }

        private Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            try
            {
                // A full assembly identity is reduced to its simple name, for example
                // System.Reactive.
                var assemblyName = new AssemblyName(args.Name).Name;
                var dir = Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);
                if (dir == null)
                {
                    return null;
                }

                // The file must exist next to the entry assembly, including for System.Reactive,
                // which is then loaded from the lib subfolder.
                var assemblyPath = dir + "/" + assemblyName + ".dll";
                if (!File.Exists(assemblyPath))
                {
                    return null;
                }

                if (assemblyName == "System.Reactive")
                {
                    return Assembly.LoadFrom(dir + "/lib/System.Reactive.dll");
                }

                return Assembly.LoadFrom(assemblyPath);
            }
            catch (Exception e)
            {
                // Returning null leaves the failed load to the runtime's normal error handling.
                PluginContext.Log.Warn($"ResolveAssembly error: {e}");
                return null;
            }
        }
    }
}
