/*
 * Checks screen filtering end to end. A changed configuration is pushed with WithConfiguration,
 * and the test waits for the screen JSON until the filter's effect shows. The first test binds
 * each shown status to a production place through mainItemPredicates. The second leaves orders out
 * by order type, origin and queue, and checks how screen codes are looked up, including unknown
 * ones.
 */
using System;
using System.Threading.Tasks;
using Brarovo.Front.Api.WebKDS.Services;
using Newtonsoft.Json.Linq;
using Xunit;
using static Brarovo.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus;
using static Brarovo.Front.Api.WebKDS.Tests.Services.ServiceTestSupport;

namespace Brarovo.Front.Api.WebKDS.Tests.Services
{
    /// <summary>Screen filters (OrderFilterService, ScreenSelectionService, ScreenFilterSettingsMapper) on pushed configurations.</summary>
    [Collection("Plugin")]
    public class ScreenFilterTests
    {
        private readonly PluginFixture _plugin;

        public ScreenFilterTests(PluginFixture plugin)
        {
            _plugin = plugin;
        }

        [Fact]
        public async Task EachShownStatusIsBoundToItsProductionPlace()
        {
            var order = _plugin.NewOrder(111);
            await _plugin.WaitForScreen("HOT", s => PluginFixture.Order(s, 111) != null);

            // HOT shows hot-kitchen dishes in QUEUED, bumping them to COOKING_1, and bar dishes
            // only in COMPLETED, so at first Lemonade is hidden.
            await _plugin.WithConfiguration(c => SetProperty(ScreenProperties(c, "HOT"), "mainItemPredicates", new JArray(
                Predicate(HotKitchen, "QUEUED", "COOKING_1"), Predicate(BarKitchen, "COMPLETED"))), async () =>
            {
                var hot = PluginFixture.Order(await _plugin.WaitForScreen("HOT", s => PluginFixture.Order(s, 111) != null), 111);
                Assert.NotNull(Item(hot, "Borscht"));
                Assert.Null(Item(hot, "Lemonade"));

                // Finishing both dishes swaps them: Borscht leaves HOT, and Lemonade appears there
                // read-only.
                _plugin.SetStatus(order, Processed, dish: "Borscht");
                _plugin.SetStatus(order, Processed, dish: "Lemonade");

                hot = PluginFixture.Order(await _plugin.WaitForScreen("HOT", s => Item(PluginFixture.Order(s, 111), "Lemonade") != null), 111);
                Assert.True((bool)Item(hot, "Lemonade")["isReadOnly"]);
                Assert.Null(Item(hot, "Borscht"));
            });
        }

        [Fact]
        public async Task OrderTypeSourceAndQueueFiltersLeaveOrdersOut()
        {
            const string deliveryType = "07000000-0000-0000-0000-00000000000D";
            // Three orders, one for each case: 112 has the default order type, 114 a Web origin,
            // and only 113 matches both filters.
            _plugin.NewOrder(112, o => o["originName"] = "Kiosk");
            _plugin.NewOrder(113, o => { o["orderType"]["id"] = deliveryType; o["originName"] = "Kiosk"; });
            _plugin.NewOrder(114, o => { o["orderType"]["id"] = deliveryType; o["originName"] = "Web"; });
            await _plugin.WaitForScreen("BAR", s => PluginFixture.Order(s, 114) != null);

            await _plugin.WithConfiguration(c =>
            {
                SetProperty(ScreenProperties(c, "BAR"), "orderType", new JArray(deliveryType));
                // The source is given in lower case while the orders say "Kiosk", so 113 staying
                // on the screen shows that the match ignores case.
                SetProperty(ScreenProperties(c, "BAR"), "orderSource", new JArray("kiosk"));
            }, async () =>
            {
                var bar = await _plugin.WaitForScreen("BAR", s => PluginFixture.Order(s, 114) == null);
                Assert.NotNull(PluginFixture.Order(bar, 113));
                Assert.Null(PluginFixture.Order(bar, 112));

                var selection = _plugin.Get<IScreenSelectionService>();
                // Codes are looked up regardless of case, and an unknown code falls back to the
                // HOT screen and its filter.
                Assert.Same(selection.GetFilterByCode("BAR"), selection.GetFilterByCode("bar"));
                Assert.Same(selection.GetFilterByCode("HOT"), selection.GetFilterByCode("NOPE"));
                Assert.Equal("HOT", selection.GetScreenByCode("NOPE").Code);
            });

            // Limiting the second screen, BAR, to a queue id that no order uses must empty it.
            await _plugin.WithConfiguration(c => ((JObject)c["screens"][1])["queuesGuids"] = new JArray(Guid.NewGuid()), async () =>
            {
                var bar = await _plugin.WaitForScreen("BAR", s => PluginFixture.Order(s, 113) == null);
                Assert.Empty(bar["orders"]);
            });
        }
    }
}
