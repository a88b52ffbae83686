/*
 * Extension helpers for the plug-in tests: they create sample orders, change host orders and item
 * statuses, and push configurations through the fake cloud, and small readers pick items out of
 * the screen JSON. Orders are built from sample files with every id replaced, so repeated tests on
 * the shared host never collide. Each pushed configuration carries a revision one above both the
 * cloud's and the plug-in's, because a push at or below the revision held is not applied.
 * WithConfiguration pairs every change with a push of the original, so tests leave the settings as
 * they found them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brarovo.Front.Api.Host;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.WebKDS.Tests.Services
{
    /// <summary>What the service rule tests share: sample orders with fresh ids, pushed configurations, settings from JSON.</summary>
    internal static class ServiceTestSupport
    {
        /// <summary>
        /// Ids of the hot and bar kitchens, used in order changes and screen predicates.
        /// </summary>
        public const string HotKitchen = "5ec70000-0000-0000-0000-000000000001";
        public const string BarKitchen = "5ec70000-0000-0000-0000-000000000002";

        /// <summary>A sample order with new order, item and modifier ids and the given number.</summary>
        public static HostKitchenOrder NewOrder(this PluginFixture plugin, int number, Action<JObject> change = null, string sample = "order1.json") =>
            plugin.AddOrder(sample, o =>
            {
                // Fresh order, item and modifier ids, so the same sample becomes a new order each
                // time. The change runs last and can override anything, ids included.
                o["id"] = Guid.NewGuid();
                o["number"] = number;
                foreach (var item in o["items"])
                {
                    item["id"] = Guid.NewGuid();
                    // The ?. skips items that have no modifiers array.
                    item["modifiers"]?.ToList().ForEach(m => m["id"] = Guid.NewGuid());
                }
                change?.Invoke(o);
            });

        /// <summary>Re-sends the host order behind the kitchen order, changed.</summary>
        public static void ChangeOrder(this PluginFixture plugin, HostKitchenOrder kitchenOrder, Action<HostOrder> change)
        {
            // Re-adds the same host order object after the change, so the plug-in sees an update
            // of an existing order rather than a new one.
            var order = (HostOrder)plugin.Host.TryGetOrderById(kitchenOrder.BaseOrderId);
            change(order);
            plugin.Host.AddOrUpdateOrder(order);
        }

        public static void SetStatus(this PluginFixture plugin, HostKitchenOrder kitchenOrder, Data.Kitchen.KitchenOrderItemProcessingStatus status, string dish = null, string modifier = null)
        {
            // Uses the live kitchen order rather than the one passed in. Passing only dish or only
            // modifier leaves the other list empty, unless some product has a null name.
            var live = plugin.Host.FindKitchenOrderByOrderId(kitchenOrder.BaseOrderId);
            plugin.Host.ChangeKitchenOrderItemsProcessingStatus(live,
                live.Items.Where(i => i.Product.Name == dish).ToList(),
                live.Items.SelectMany(i => i.Modifiers).Where(m => m.Product.Name == modifier).ToList(),
                status);
        }

        /// <summary>Pushes the cloud's configuration, changed, with a revision above every one seen.</summary>
        public static void PushConfiguration(this PluginFixture plugin, string json, Action<JObject> change = null)
        {
            var configuration = JObject.Parse(json);
            change?.Invoke(configuration);
            // Worked case: with the cloud at 7 and the plug-in holding 9, the revision becomes 10,
            // so the push is newer for both.
            configuration["revision"] = Math.Max(plugin.Cloud.Revision, plugin.Get<TerminalSettings>().Revision) + 1;
            plugin.Cloud.Push(configuration.ToString());
        }

        /// <summary>Runs the body on a changed configuration and then pushes the one it started from back.</summary>
        public static async Task WithConfiguration(this PluginFixture plugin, Action<JObject> change, Func<Task> body)
        {
            // Read before any change is made, so the finally block can push it back.
            var original = File.ReadAllText(plugin.Cloud.ConfigurationPath);
            try
            {
                plugin.PushConfiguration(original, change);
                await body();
            }
            finally
            {
                // The original is pushed again with a new, higher revision, because a push with
                // its old revision would be ignored.
                plugin.PushConfiguration(original);
            }
        }

        /// <summary>
        /// Takes the first screen with exactly this code; First throws if there is none.
        /// </summary>
        public static JArray ScreenProperties(JObject configuration, string screenCode) =>
            (JArray)configuration["screens"].First(s => (string)s["code"] == screenCode)["properties"];

        public static void SetProperty(JArray properties, string code, JToken value)
        {
            // Removes every entry with the code before adding one, so the property never appears
            // twice.
            properties.Where(p => (string)p["code"] == code).ToList().ForEach(p => p.Remove());
            properties.Add(new JObject { ["code"] = code, ["value"] = value });
        }

        public static JObject Predicate(string place, string show, string bumpTo = null)
        {
            // bumpToStatus is left out when null rather than written as null.
            var predicate = new JObject { ["productionPlace"] = place, ["showStatus"] = show };
            if (bumpTo != null)
                predicate["bumpToStatus"] = bumpTo;
            return predicate;
        }

        /// <summary>
        /// Returns null for a missing order, but an order without an items array throws in
        /// FirstOrDefault.
        /// </summary>
        public static JObject Item(JObject screenOrder, string name) =>
            (JObject)screenOrder?["items"].FirstOrDefault(i => (string)i["name"] == name);

        public static JObject Modifier(JObject item, string name) =>
            (JObject)item?["modifiers"].FirstOrDefault(m => (string)m["name"] == name);

        /// <summary>Settings as the plug-in makes them from a cloud answer.</summary>
        public static KdsSettingsData SettingsFrom(JObject cloudAnswer) =>
            SettingsService.ConvertToKdsSettings(JsonConvert.DeserializeObject<TransportApiResponse>(cloudAnswer.ToString()));
    }
}
