/*
 * Serves as the plugin entry point and starts an embedded Kestrel web host as soon as the plugin
 * is constructed. The constructor hooks assembly resolution and error reporting, and ensures
 * appsettings.json exists in the configs directory. It then creates the shared CertificateManager,
 * builds and starts the host through CreateWebHost, and registers the cloud context. CreateWebHost
 * reads the settings file plus environment variables, copies the certificate options onto the
 * manager, and binds HTTP, optionally adding an HTTPS listener. Dispose releases the cloud context
 * and then the host.
 */
using System;
using System.IO;
using Brarovo.Front.Api;
using Brarovo.Front.Api.DigitalSignage.Infrastructure.Certificate;
using Brarovo.Front.Api.DigitalSignage.Settings;
using Brarovo.Front.Api.Attributes;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Brarovo.Front.Api.CloudApi.Client;

namespace Brarovo.Front.Api.DigitalSignage
{
    /// <summary>
    /// Front plugin class that owns the web host and the cloud context for its whole lifetime.
    /// </summary>
    [PluginLicenseModuleId(21093601)]
    public class WebKDSPlugin : IFrontPlugin
    {
        /// <summary>
        /// This static is assigned in the constructor before CreateWebHost runs. Both CreateWebHost
        /// and Startup read it, so calling CreateWebHost first fails with a null reference.
        /// </summary>
        internal static CertificateManager CertificateManagerInstance { get; private set; }
        private readonly IWebHost webHost;
        private readonly CloudContext _cloudContext;

        public WebKDSPlugin()
        {
            _cloudContext = new CloudContext();
            // Hooked first so that assemblies needed later in the constructor can be loaded from
            // the plugin folder.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            
            var appSettingsDirectory = PluginContext.Integration.GetConfigsDirectoryPath();
            // Must run before the host is built, because the settings file is added with optional
            // set to false, and a missing file would make configuration building throw.
            AppSettingsProvider.CreateIfNotExists(appSettingsDirectory);

            CertificateManagerInstance = new CertificateManager(appSettingsDirectory);
            webHost = CreateWebHost(appSettingsDirectory);
            webHost.Start();
            _cloudContext.Register();
        }

        /// <summary>
        /// If the configs directory does not exist, the settings file is read from the folder of
        /// the entry or executing assembly. That folder is also the content root.
        /// </summary>
        public static IWebHost CreateWebHost(string appSettingsDirectory)
        {
            var pluginDllFolderPath = Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);
            if (!Directory.Exists(appSettingsDirectory))
            {
                appSettingsDirectory = pluginDllFolderPath;
            }
            // Environment variables are added after the JSON file, so a variable such as
            // AppSettings__HttpsEnabled overrides the file. The values copied below are read only
            // once, even though the file is reloaded on change.
            var configuration = new ConfigurationBuilder()
                .SetBasePath(appSettingsDirectory)
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .AddEnvironmentVariables()
                .Build();      
       

            var serviceAddress        = configuration.GetValue<string>("AppSettings:ServiceAddress");
            var httpsServiceAddress   = configuration.GetValue<string>("AppSettings:HttpsServiceAddress");
            // Falls back to true when the key is absent.
            var httpsEnabled          = configuration.GetValue<bool>("AppSettings:HttpsEnabled", defaultValue: true);

            PluginContext.Log.Info($"Start web builder serviceAddress: {serviceAddress}, httpsServiceAddress: {httpsServiceAddress}, httpsEnabled: {httpsEnabled}");

            CertificateManagerInstance.HttpsEnabled = httpsEnabled;
            CertificateManagerInstance.CertificateIncludeIpAddressesInSan = configuration.GetValue<bool>("AppSettings:CertificateIncludeIpAddressesInSan", defaultValue: false);
            CertificateManagerInstance.CustomPfxPath = configuration.GetValue<string>("AppSettings:CustomPfxPath");
            CertificateManagerInstance.CustomPfxPassword = configuration.GetValue<string>("AppSettings:CustomPfxPassword");
            // Returns null when the section is absent.
            CertificateManagerInstance.CertificateDnsNames = configuration.GetSection("AppSettings:CertificateDnsNames").Get<System.Collections.Generic.List<string>>();

            var host = new WebHostBuilder()
                .UseContentRoot(pluginDllFolderPath)
                .UseConfiguration(configuration)
                .UseKestrel(options =>
                {
                    // A wildcard host such as * or + is swapped for localhost only so that Uri can
                    // parse the address. Only the port is taken from it.
                    var httpUri = new Uri(serviceAddress.Replace("*", "localhost").Replace("+", "localhost"));
                    var httpPort = httpUri.Port;
                    // ListenAnyIP binds the port on every network interface, whatever host part
                    // the address had.
                    options.ListenAnyIP(httpPort);

                    if (httpsEnabled && !string.IsNullOrWhiteSpace(httpsServiceAddress))
                    {
                        try
                        {
                            var httpsUri = new Uri(httpsServiceAddress.Replace("*", "localhost").Replace("+", "localhost"));
                            var httpsPort = httpsUri.Port;
                            // Getting the certificate inside the try block means a certificate
                            // failure falls into the catch below, just like a bad HTTPS address.
                            var cert = CertificateManagerInstance.EnsureCertificate();

                            options.ListenAnyIP(httpsPort, listenOptions =>
                            {
                                listenOptions.UseHttps(cert);
                            });

                            PluginContext.Log.Info($"HTTPS listener started on port {httpsPort}");
                        }
                        catch (Exception ex)
                        {
                            // After any HTTPS setup failure the manager is marked as
                            // HTTPS-disabled and only the HTTP listener remains.
                            CertificateManagerInstance.HttpsEnabled = false;
                            PluginContext.Log.Error("Failed to start HTTPS listener. HTTPS disabled, HTTP continues to work. Error: " + ex.Message, ex);
                        }
                    }
                    else if (!httpsEnabled)
                    {
                        PluginContext.Log.Info("HTTPS is disabled in settings.");
                    }
                })
                .UseStartup<Startup>()
                .UseUrls(serviceAddress)
                .Build();
            return host;
        }

        public void Dispose()
        {
            _cloudContext.Dispose();
            // The cloud context is released before the web host is disposed.
            webHost.Dispose();
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs eargs)
        {
            // Reports a fixed message to the host; the exception details in eargs are not passed
            // on.
            PluginContext.Operations.AddErrorMessage("WebKDS screen error.", "WebKDS");
        }

        /// <summary>
        /// Resolves a missing assembly by loading a DLL with the same simple name from the plugin's
        /// own folder.
        /// </summary>
        private Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            try
            {
                //Получаем имя подключаемой сборки
                var assemblyName = new AssemblyName(args.Name).Name;

                //Формируем путь к плагину
                var assemblyFolderPath = Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location);
                if (assemblyFolderPath == null) return null;
                var assemblyPath = assemblyFolderPath + "/" + assemblyName + ".dll";
                // Returning null tells the runtime this handler cannot supply the assembly, so
                // normal resolution failure continues.
                if (File.Exists(assemblyPath) == false) return null;

                // System.Reactive is loaded from the lib subfolder, but only after a same-named
                // file beside the plugin has passed the existence check above.
                if (assemblyName == "System.Reactive")
                    return Assembly.LoadFrom(assemblyFolderPath + "/lib/System.Reactive.dll");

                return Assembly.LoadFrom(assemblyPath);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn($"ResolveAssembly error: {ex}");
                return null;
            }
        }
    }
}
