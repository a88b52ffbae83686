// The example host: a console program that does the Front host's part for the plug-in and no
// more. It sets up PluginContext with the host stand-in (its folders, sections, users and the
// cloud behind it), creates the WPF Application stand-in, constructs WebKDSPlugin and then reads
// typed commands (see Help).
using System;
using System.IO;
using System.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Host;
using Brarovo.Front.Api.WebKDS;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.ExampleHost
{
    /// <summary>What the host knows besides orders: sections, users and the restaurant.</summary>
    public class HostData
    {
        public System.Collections.Generic.List<HostSection> Sections { get; set; } = new System.Collections.Generic.List<HostSection>();
        public System.Collections.Generic.List<HostUser> Users { get; set; } = new System.Collections.Generic.List<HostUser>();
        public HostRestaurant Restaurant { get; set; } = new HostRestaurant();
    }

    public static class Program
    {
        private const string Help =
            "Commands:\n" +
            "  order <file.json>    add or change a host order from a JSON file\n" +
            "  orders               list the host's kitchen orders with their statuses\n" +
            "  menu                 list the plug-ins menu buttons\n" +
            "  press <n>            press plug-ins menu button n\n" +
            "  cloud <file.json>    give the cloud a new terminal configuration and push it\n" +
            "  cloud off|on         cut or restore the host's connection to the cloud\n" +
            "  culture <name>       change the host's data and UI culture, e.g. en-US\n" +
            "  section <id> <name>  rename a host section (kitchen) and tell the plug-in\n" +
            "  quit                 stop the plug-in and exit";

        /// <summary>
        /// Arguments: the working folder (the plug-in's configs and data under Plugins, the client
        /// log under Logs, the cloud under cloud; default "run" beside the program) and the
        /// sample folder to start from (default "sample" beside it).
        /// </summary>
        public static int Main(string[] args)
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var workDir = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(baseDir, "run"));
            var sampleDir = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(baseDir, "sample"));

            var cloud = Start(workDir, sampleDir, Console.Out);
            Console.WriteLine("Starting the plug-in...");
            var plugin = new WebKDSPlugin();
            Console.WriteLine("Plug-in started. " + Help);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var parts = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                    continue;
                if (parts[0] == "quit")
                    break;
                try
                {
                    Execute(parts[0], parts.Length > 1 ? parts[1].Trim() : null, cloud);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Command failed: " + ex.Message);
                }
            }

            Console.WriteLine("Stopping the plug-in...");
            plugin.Dispose();
            Console.WriteLine("Stopped.");
            return 0;
        }

        /// <summary>
        /// Sets up the host stand-in as the Front host would before loading the plug-in: the
        /// context with its folders, the host data from the sample, the cloud, the plug-in's
        /// settings file (copied from the sample when missing) and the WPF Application.
        /// </summary>
        public static FileCloud Start(string workDir, string sampleDir, TextWriter log)
        {
            // The host's own layout: plug-in folders two levels below its root, logs in Logs.
            var configsDir = Path.Combine(workDir, "Plugins", "Configs");
            var dataDir = Path.Combine(workDir, "Plugins", "Data");
            PluginContext.Initialize(new HostLog(log), new HostIntegration(configsDir, dataDir), new HostLicensing());

            var hostData = JsonConvert.DeserializeObject<HostData>(File.ReadAllText(Path.Combine(sampleDir, "host.json")));
            PluginContext.Operations.Sections = hostData.Sections;
            PluginContext.Operations.Users = hostData.Users;
            PluginContext.Operations.Restaurant = hostData.Restaurant;

            var settingsFile = Path.Combine(configsDir, "Brarovo.Front.Api.WebKDS.dll.config");
            if (!File.Exists(settingsFile))
                File.Copy(Path.Combine(sampleDir, "Brarovo.Front.Api.WebKDS.dll.config"), settingsFile);

            var cloud = new FileCloud(Path.Combine(workDir, "cloud"), PluginContext.Operations);
            if (!File.Exists(cloud.ConfigurationPath))
                cloud.SetConfiguration(File.ReadAllText(Path.Combine(sampleDir, "configuration.json")));
            PluginContext.Operations.Cloud = cloud.Handle;

            CreateWpfApplication();
            return cloud;
        }

        /// <summary>
        /// The Front host is a WPF program: its Application exists before any plug-in loads. The
        /// stand-in assembly beside this program plays it; the plug-in asks for WPF's own
        /// PresentationFramework, so that request is answered with the stand-in.
        /// </summary>
        private static void CreateWpfApplication()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PresentationFramework.dll");
            var standIn = System.Reflection.Assembly.LoadFrom(path);
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
                new System.Reflection.AssemblyName(e.Name).Name == "PresentationFramework" ? standIn : null;
            var applicationType = standIn.GetType("System.Windows.Application");
            if (applicationType.GetProperty("Current").GetValue(null) == null)
                Activator.CreateInstance(applicationType);
        }

        private static void Execute(string command, string argument, FileCloud cloud)
        {
            var host = PluginContext.Operations;
            switch (command)
            {
                case "order":
                    var kitchenOrder = host.AddOrUpdateOrder(ReadOrder(File.ReadAllText(argument)));
                    Console.WriteLine($"Order {kitchenOrder.Number}: kitchen order {kitchenOrder.Id}, revision {kitchenOrder.Revision}");
                    break;
                case "orders":
                    foreach (var order in host.GetKitchenOrders(true).Cast<HostKitchenOrder>())
                    {
                        Console.WriteLine($"Order {order.Number} ({order.Id}) {order.ProcessingStatus}, revision {order.Revision}");
                        foreach (var item in order.Items)
                        {
                            Console.WriteLine($"  {item.Product?.Name} ({item.Id}) {item.ProcessingStatus}{(item.Deleted ? " deleted" : "")}");
                            foreach (var modifier in item.Modifiers)
                                Console.WriteLine($"    + {modifier.Product?.Name} ({modifier.Id}) {modifier.ProcessingStatus}");
                        }
                    }
                    break;
                case "menu":
                    var buttons = host.GetPluginsMenu();
                    for (var i = 0; i < buttons.Count; i++)
                        Console.WriteLine($"  {i + 1}. {buttons[i].Caption}");
                    break;
                case "press":
                    host.PressPluginsMenuButton(host.GetPluginsMenu()[int.Parse(argument) - 1]);
                    break;
                case "cloud":
                    if (argument == "off" || argument == "on")
                        cloud.Online = argument == "on";
                    else
                        cloud.Push(File.ReadAllText(argument));
                    Console.WriteLine("Cloud " + (cloud.Online ? "online" : "offline") + ", configuration revision " + cloud.Revision);
                    break;
                case "culture":
                    var culture = System.Globalization.CultureInfo.GetCultureInfo(argument);
                    host.TerminalSettings.Culture = host.TerminalSettings.UICulture = culture;
                    PluginContext.Notifications.RaiseCurrentCultureChanged(culture, culture);
                    Console.WriteLine("Culture " + culture.Name);
                    break;
                case "section":
                    var words = argument.Split(new[] { ' ' }, 2);
                    var section = host.Sections.First(s => s.Id == Guid.Parse(words[0]));
                    section.Name = words[1].Trim();
                    PluginContext.Notifications.RaiseRestaurantSectionChanged(section);
                    Console.WriteLine($"Section {section.Id}: {section.Name}");
                    break;
                default:
                    Console.WriteLine(Help);
                    break;
            }
        }

        /// <summary>A host order from JSON; one with a deliveryStatus is a delivery order.</summary>
        public static HostOrder ReadOrder(string json)
        {
            var token = JObject.Parse(json);
            return token["deliveryStatus"] != null ? token.ToObject<HostDeliveryOrder>() : token.ToObject<HostOrder>();
        }
    }
}
