/*
 * Drives the running plug-in through PluginFixture. Each test adds a sample order with its own
 * number, waits until the HOT or BAR screen shows it, and then reads the JSON of its items and
 * modifiers. The tests check how modifier rows are split between stations and how amounts are
 * written as text. They also check which rows are read-only and how dish statuses are named. Every
 * configuration or restaurant change is undone afterwards, through WithConfiguration or a finally
 * block, because the "Plugin" collection shares one fixture and the same screens with the other
 * test classes.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static Brarovo.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus;
using static Brarovo.Front.Api.WebKDS.Tests.Services.ServiceTestSupport;

namespace Brarovo.Front.Api.WebKDS.Tests.Services
{
    /// <summary>The order factory's rules, seen in the screens' order lists.</summary>
    [Collection("Plugin")]
    public class OrderFactoryTests
    {
        /// <summary>
        /// Shared plug-in host that xUnit hands in for the "Plugin" collection; anything left
        /// changed on it is seen by later tests.
        /// </summary>
        private readonly PluginFixture _plugin;

        public OrderFactoryTests(PluginFixture plugin)
        {
            _plugin = plugin;
        }

        /// <summary>
        /// Builds a modifier entry in the JSON shape of the sample orders, with fresh ids. A null
        /// kitchen leaves the "kitchen" key out, so the modifier has no station of its own.
        /// </summary>
        private static JObject Mod(string name, decimal amount, string kitchen = null, bool separate = false, bool hidden = false, bool independent = false)
        {
            var modifier = new JObject
            {
                ["id"] = Guid.NewGuid(), ["product"] = new JObject { ["id"] = Guid.NewGuid(), ["name"] = name }, ["amount"] = amount,
                ["isSeparate"] = separate, ["isHidden"] = hidden, ["amountIndependentOfParentAmount"] = independent
            };
            if (kitchen != null)
                modifier["kitchen"] = new JObject { ["id"] = kitchen };
            return modifier;
        }

        [Fact]
        public async Task ModifierRowsFollowTheirStationHiddenFlagAndPortionAmount()
        {
            // In order1.json, item 0 is the Borscht, which already carries a Sour cream modifier,
            // and item 1 is the Lemonade; the assertions below read them from HOT and BAR.
            _plugin.NewOrder(101, o =>
            {
                // A fractional amount, so the bar can be seen printing "0.25×".
                o["items"][1]["amount"] = 0.25;
                var modifiers = (JArray)o["items"][0]["modifiers"];
                // Bound to the bar kitchen, so this modifier must leave the Borscht row on HOT and
                // bring a Borscht row onto BAR to carry it.
                modifiers.Add(Mod("Vodka shot", 4, BarKitchen));
                // A hidden modifier must not be listed at all.
                modifiers.Add(Mod("Salt", 1, hidden: true));
                // Its amount is independent of the parent, so it must stay 3× even when modifiers
                // are multiplied by the dish amount.
                modifiers.Add(Mod("Bread", 3, independent: true));
                // A separate modifier on a kitchen that no screen uses: it stays on the HOT
                // Borscht row, and isSeparate is reported false there.
                modifiers.Add(Mod("Pepper", 1, Guid.NewGuid().ToString(), separate: true));
            });

            var hot = await _plugin.WaitForScreen("HOT", s => PluginFixture.Order(s, 101) != null);
            var bar = await _plugin.WaitForScreen("BAR", s => PluginFixture.Order(s, 101) != null);

            var borscht = Item(PluginFixture.Order(hot, 101), "Borscht");
            // The dish shows 2× but Sour cream shows its own 1×, because modifiers are not
            // multiplied by default.
            Assert.Equal("2×", (string)borscht["amountText"]);
            Assert.Equal("1×", (string)Modifier(borscht, "Sour cream")["amountText"]);
            Assert.Equal("3×", (string)Modifier(borscht, "Bread")["amountText"]);
            Assert.Null(Modifier(borscht, "Salt"));
            Assert.Null(Modifier(borscht, "Vodka shot"));
            Assert.False((bool)Modifier(borscht, "Pepper")["isSeparate"]);

            // On BAR the Borscht only carries the bar-bound modifier, so the row is marked
            // separate and read-only.
            var carrier = Item(PluginFixture.Order(bar, 101), "Borscht");
            Assert.True((bool)carrier["isSeparate"]);
            Assert.True((bool)carrier["isReadOnly"]);
            var vodka = (JObject)Assert.Single(carrier["modifiers"]);
            // The Vodka shot reads 2×, although its amount is 4 and the dish amount is 2.
            Assert.Equal("2×", (string)vodka["amountText"]);
            Assert.True((bool)vodka["isSeparate"]);
            Assert.Equal("0.25×", (string)Item(PluginFixture.Order(bar, 101), "Lemonade")["amountText"]);

            // Turning on autoMultiplyModifiers for the first role makes Sour cream 1 × Borscht 2 =
            // "2×", while the independent Bread stays "3×". The wait ends only when the new text
            // shows up.
            await _plugin.WithConfiguration(c => ((JArray)c["roles"][0]["properties"]).Add(new JObject { ["code"] = "autoMultiplyModifiers", ["value"] = true }), async () =>
            {
                var total = await _plugin.WaitForScreen("HOT", s => (string)Modifier(Item(PluginFixture.Order(s, 101), "Borscht"), "Sour cream")["amountText"] == "2×");
                Assert.Equal("3×", (string)Modifier(Item(PluginFixture.Order(total, 101), "Borscht"), "Bread")["amountText"]);
            });
        }

        [Fact]
        public async Task GroupDefaultsHideAmountsAtTheDefaultAndShowRemovedOnesDeleted()
        {
            // Order 103 comes from order3.json, whose Steak carries the Pepper sauce, Fries and
            // Herb butter modifiers checked below.
            _plugin.NewOrder(103, sample: "order3.json");

            var steak = Item(PluginFixture.Order(await _plugin.WaitForScreen("HOT", s => PluginFixture.Order(s, 103) != null), 103), "Steak");
            // Pepper sauce has an empty amount text, Fries shows 2×, and Herb butter is still
            // listed but flagged deleted.
            Assert.Equal("", (string)Modifier(steak, "Pepper sauce")["amountText"]);
            Assert.Equal("2×", (string)Modifier(steak, "Fries")["amountText"]);
            Assert.True((bool)Modifier(steak, "Herb butter")["deleted"]);

            var section = _plugin.Host.Sections[0];
            try
            {
                // With relative numbers on, Fries must turn from "2×" into "+1". The
                // section-changed notification is what makes the plug-in rebuild its screens with
                // the new flag.
                _plugin.Host.Restaurant.DisplayRelativeNumberOfModifiers = true;
                PluginContext.Notifications.RaiseRestaurantSectionChanged(section);
                await _plugin.WaitForScreen("HOT", s => (string)Modifier(Item(PluginFixture.Order(s, 103), "Steak"), "Fries")["amountText"] == "+1");
            }
            finally
            {
                // Restored and announced again in finally, so later tests see absolute amounts
                // even if the wait above times out.
                _plugin.Host.Restaurant.DisplayRelativeNumberOfModifiers = false;
                PluginContext.Notifications.RaiseRestaurantSectionChanged(section);
            }
        }

        [Fact]
        public async Task DishStatusesFlagsAndTheWaitForSeparateModifiers()
        {
            // Borscht gets a bar-bound Vodka shot, and a deleted Steak for the hot kitchen is
            // added.
            var order = _plugin.NewOrder(102, o =>
            {
                ((JArray)o["items"][0]["modifiers"]).Add(Mod("Vodka shot", 2, BarKitchen));
                ((JArray)o["items"]).Add(new JObject
                {
                    ["id"] = Guid.NewGuid(), ["product"] = new JObject { ["id"] = Guid.NewGuid(), ["name"] = "Steak" },
                    ["kitchen"] = new JObject { ["id"] = HotKitchen }, ["deleted"] = true
                });
            });

            var hot = PluginFixture.Order(await _plugin.WaitForScreen("HOT", s => PluginFixture.Order(s, 102) != null), 102);
            var borscht = Item(hot, "Borscht");
            // While its bar modifier is unfinished, Borscht is Waiting, not final and read-only,
            // and the whole order is read-only too.
            Assert.Equal("Waiting", (string)borscht["kitchenStatusName"]);
            Assert.False((bool)borscht["isFinalState"]);
            Assert.True((bool)borscht["isReadOnly"]);
            Assert.True((bool)hot["isReadOnly"]);
            // The deleted Steak reads Cancelled and stays editable.
            Assert.Equal("Cancelled", (string)Item(hot, "Steak")["kitchenStatusName"]);
            Assert.False((bool)Item(hot, "Steak")["isReadOnly"]);
            Assert.Equal(1, (int)hot["kitchenStatus"]);

            // Finishing only the bar modifier must release the Borscht and then the order.
            _plugin.SetStatus(order, Processed, modifier: "Vodka shot");
            // The cast to bool? and the ?. make the predicate false rather than throwing while the
            // order or item is not on the screen yet.
            hot = PluginFixture.Order(await _plugin.WaitForScreen("HOT", s => (bool?)Item(PluginFixture.Order(s, 102), "Borscht")?["isReadOnly"] == false), 102);
            Assert.False((bool)hot["isReadOnly"]);

            // Moving Borscht itself into Processing1 makes its row final and changes the order's
            // kitchenStatus.
            _plugin.SetStatus(order, Processing1, dish: "Borscht");
            hot = PluginFixture.Order(await _plugin.WaitForScreen("HOT", s => (string)Item(PluginFixture.Order(s, 102), "Borscht")?["kitchenStatusName"] == "Processing1"), 102);
            Assert.True((bool)Item(hot, "Borscht")["isFinalState"]);
            Assert.Equal(3, (int)hot["kitchenStatus"]);
        }
    }
}
