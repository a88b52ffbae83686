/*
 * Entry point of the plugin. The constructor installs assembly resolution and an
 * unhandled-exception handler, makes sure a WPF Application exists, reads the app settings and
 * creates the certificate manager. It then builds and starts the Kestrel host, registers the cloud
 * context and adds a QR menu button. The two static properties are the state shared with Startup,
 * which reads them while the host is built, so they must be set before CreateWebHost runs. Dispose
 * releases the button, the cloud context and the host, and then the UI dispatcher, but only if the
 * plugin started it itself.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.WebKDS.Resources;
using Brarovo.Front.Api.WebKDS.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using iikoTransport.Utils;

namespace Brarovo.Front.Api.WebKDS
{
    [PluginLicenseModuleId(21093601)]
    public class WebKDSPlugin : IFrontPlugin, IDisposable
    {
        private readonly IWebHost webHost;
        private readonly CloudContext _cloudContext;
        private readonly IDisposable _qrButtonSubscription;
        /// <summary>
        /// True only when this plugin started its own WPF Application; ShutdownUiDispatcher checks
        /// it so that it never stops a dispatcher the host owns.
        /// </summary>
        private static bool _ownUiDispatcher;

        /// <summary>
        /// CreateWebHost dereferences this property, so it must be assigned before CreateWebHost is
        /// called.
        /// </summary>
        internal static Infrastructure.Certificate.CertificateManager CertificateManagerInstance { get; private set; }
        internal static AppSettings AppSettingsInstance { get; private set; }

        public WebKDSPlugin()
        {
            _cloudContext = new CloudContext();

            // Registered before settings are read and the host is built, so assemblies loaded
            // during those steps can be found in the plugin folder.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // Runs before the QR menu button is added, so an Application and its dispatcher exist
            // by the time the button's action can run.
            InitializeUiDispatcher();
            var configDirectory = PluginContext.Integration.GetConfigsDirectoryPath();
            AppSettingsInstance = AppConfigReader.Read(configDirectory);
            PluginContext.Log.Info($"Plugin settings loaded from AppConfig: ServiceAddress={AppSettingsInstance.ServiceAddress}, " +
                $"HttpsEnabled={AppSettingsInstance.HttpsEnabled}, " +
                $"ExtendedLogging={AppSettingsInstance.ExtendedLogging}");

            CertificateManagerInstance = new Infrastructure.Certificate.CertificateManager(configDirectory);
            webHost = CreateWebHost(AppSettingsInstance);
            webHost.Start();
            _cloudContext.Register();

            _qrButtonSubscription = PluginContext.Operations.AddButtonToPluginsMenu(
                PluginLocalResources.QrMenuButtonCaption,
                x => Infrastructure.QrCode.QrCodeWindowService.ShowQrCodeFlow(x.Item1, CertificateManagerInstance));
        }

        public static IWebHost CreateWebHost(AppSettings appSettings)
        {
            // Uses the entry assembly's folder, or the executing assembly's folder when there is
            // no entry assembly; the same rule is used in ResolveAssembly.
            var webRootPath = Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);
            var serviceAddress = appSettings.ServiceAddress;
            var httpsServiceAddress = appSettings.HttpsServiceAddress;
            var httpsEnabled = appSettings.HttpsEnabled;

            PluginContext.Log.Info($"Start web builder serviceAddress: {serviceAddress}, httpsServiceAddress: {httpsServiceAddress}, httpsEnabled: {httpsEnabled}");

            CertificateManagerInstance.HttpsEnabled = httpsEnabled;
            try
            {
                var uri = new Uri(serviceAddress.Replace("*", "localhost").Replace("+", "localhost"));
                CertificateManagerInstance.HttpPort = uri.Port;
            }
            catch { }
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
            CertificateManagerInstance.CustomPfxPath = appSettings.CustomPfxPath;
            CertificateManagerInstance.CustomPfxPassword = appSettings.CustomPfxPassword;
            CertificateManagerInstance.CertificateDnsNames = appSettings.CertificateDnsNames;
            CertificateManagerInstance.SelfSignedCertificateBase64 = appSettings.SelfSignedCertificateBase64;

            // These keys become the host configuration, which the Startup constructor receives.
            var inMemorySettings = new Dictionary<string, string> {
                { "AppSettings:ServiceAddress", appSettings.ServiceAddress },
                { "AppSettings:HttpsServiceAddress", appSettings.HttpsServiceAddress }
            };
            var localConfig = new Microsoft.Extensions.Configuration.ConfigurationBuilder()
                .AddInMemoryCollection(inMemorySettings)
                .Build();

            return new WebHostBuilder()
                .UseContentRoot(webRootPath)
                .UseConfiguration(localConfig)
                .UseKestrel(options =>
                {
                    // The HTTP listener binds on every interface at the parsed port; unlike the
                    // earlier parse, a bad address here is not caught.
                    var httpUri = new Uri(serviceAddress.Replace("*", "localhost").Replace("+", "localhost"));
                    var port = httpUri.Port;
                    options.ListenAnyIP(port);

                    // When HTTPS is enabled but the address is blank, neither branch runs, so no
                    // HTTPS message is logged.
                    if (httpsEnabled && !string.IsNullOrWhiteSpace(httpsServiceAddress))
                    {
                        try
                        {
                            var httpsUri = new Uri(httpsServiceAddress.Replace("*", "localhost").Replace("+", "localhost"));
                            port = httpsUri.Port;
                            // A failure in creating the certificate or the listener is caught
                            // below. That turns HTTPS off on the manager while the HTTP listener
                            // stays in place.
                            var cert = CertificateManagerInstance.EnsureCertificate();
                            options.ListenAnyIP(port, listenOptions =>
                            {
                                listenOptions.UseHttps(cert);
                            });
                            PluginContext.Log.Info($"HTTPS listener started on port {port}");
                        }
                        catch (Exception ex)
                        {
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

        public void Dispose()
        {
            // The menu button is removed first, then the cloud context and the host are released,
            // and the dispatcher stops last.
            _qrButtonSubscription?.Dispose();

            _cloudContext.Dispose();
            webHost.Dispose();
            ShutdownUiDispatcher();
        }

        /// <summary>
        /// A host that already has an Application is reused. Otherwise a new Application runs on
        /// its own STA thread, and explicit shutdown mode keeps it alive with no windows open.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            if (Application.Current != null)
            {
                _ownUiDispatcher = false;
                return;
            }

            _ownUiDispatcher = true;
            using var uiThreadStartedSignal = new ManualResetEvent(false);
            var uiThread = new Thread(() =>
            {
                var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                StartupEventHandler startupHandler = null;
                // The handler removes itself after signalling, since the Startup event is needed
                // only once.
                startupHandler = (s, e) =>
                {
                    uiThreadStartedSignal.Set();
                    app.Startup -= startupHandler;
                };
                app.Startup += startupHandler;
                app.Run();
            });

            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
            // Blocks until the new Application has raised Startup, so Application.Current is set
            // when this method returns.
            uiThreadStartedSignal.WaitOne();
        }

        /// <summary>
        /// Join waits for the UI thread to leave Run after the dispatcher shuts down, so the thread
        /// has ended when Dispose returns.
        /// </summary>
        private static void ShutdownUiDispatcher()
        {
            if (!_ownUiDispatcher)
            {
                return;
            }

            var app = Application.Current;
            if (app == null)
            {
                return;
            }

            app.Dispatcher.InvokeShutdown();
            app.Dispatcher.Thread.Join();
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs eargs)
        {
            // Every unhandled exception gets the same generic message; the exception itself is not
            // passed on here.
            PluginContext.Operations.AddErrorMessage("WebKDS screen error.", "WebKDS");
        }

        /// <summary>
        /// Looks for "&lt;name&gt;.dll" by simple name in the entry assembly's folder. Returning
        /// null leaves the runtime to fail the load as usual, and errors are logged as warnings
        /// rather than thrown.
        /// </summary>
        private Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            try
            {
                var assemblyName = new AssemblyName(args.Name).Name;
                var webRootPath = Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);
                if (webRootPath == null)
                    return null;

                var newFilePath = $"{webRootPath}/{assemblyName}.dll";
                if (File.Exists(newFilePath))
                {
                    if (assemblyName == "System.Reactive")
                    {
                        // dont know why, but when called from front, System.Reactive can be loaded but doesnt work
                        return Assembly.LoadFrom(webRootPath + "/lib/System.Reactive.dll");
                    }
                    // The System.Reactive case above applies only when a top-level
                    // System.Reactive.dll also exists, because the lib copy is loaded only after
                    // that check passes.
                    return Assembly.LoadFrom(newFilePath);
                }
                return null;
            }
            catch (Exception e)
            {
                PluginContext.Log.Warn($"ResolveAssembly error: {e}");
                return null;
            }
        }
    }
}
