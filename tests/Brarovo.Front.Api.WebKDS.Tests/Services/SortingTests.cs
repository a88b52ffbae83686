/*
 * Checks each sortOrderMode of the first role on the HOT screen. The mode is pushed, and the test
 * waits until orders 121, 122 and 123, in screen order, appear in the expected sequence. Orders of
 * other tests on the shared screen are filtered out before the comparison.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static Brarovo.Front.Api.Data.Kitchen.KitchenOrderItemProcessingStatus;
using static Brarovo.Front.Api.WebKDS.Tests.Services.ServiceTestSupport;

namespace Brarovo.Front.Api.WebKDS.Tests.Services
{
    /// <summary>Each sort mode of the cook role, on the HOT screen.</summary>
    [Collection("Plugin")]
    public class SortingTests
    {
        private readonly PluginFixture _plugin;

        public SortingTests(PluginFixture plugin)
        {
            _plugin = plugin;
        }

        private async Task ExpectOrder(string mode, string parameters, params int[] numbers)
        {
            await _plugin.WithConfiguration(c =>
            {
                var role = (JArray)c["roles"][0]["properties"];
                SetProperty(role, "sortOrderMode", mode);
                // Parameters are set only when given; otherwise the base configuration's value
                // stays.
                if (parameters != null)
                    SetProperty(role, "sortOrderParams", parameters);
            }, () => _plugin.WaitForScreen("HOT", s => s["orders"].Select(o => (int)o["number"]).Where(numbers.Contains).SequenceEqual(numbers)));
        }

        [Fact]
        public async Task EachModeOrdersTheScreen()
        {
            // 122 reaches the hot kitchen last: its first dish went to the bar.
            var late = _plugin.NewOrder(122, o => ((JArray)o["items"])[0].Remove());
            // Short pauses, so the orders' timestamps differ.
            Thread.Sleep(30);
            _plugin.NewOrder(121, o => ((JArray)o["items"])[1].Remove());
            Thread.Sleep(30);
            var cooking = _plugin.NewOrder(123, o => ((JArray)o["items"])[1].Remove());
            Thread.Sleep(30);
            // Done after 123 was created, so 122 gets its hot dish last and byFirstPrintTime puts
            // it at the end.
            _plugin.ChangeOrder(late, o => o.Items.Add(new Host.HostOrderItem
            {
                Product = new Host.HostProduct { Id = System.Guid.NewGuid(), Name = "Borscht" },
                Kitchen = new Host.HostSection { Id = System.Guid.Parse(HotKitchen) }
            }));
            await _plugin.WaitForScreen("HOT", s => PluginFixture.Order(s, 122) != null);

            // noSort keeps the creation order, so 122 comes first.
            await ExpectOrder("noSort", null, 122, 121, 123);
            await ExpectOrder("byOrderNumber", null, 121, 122, 123);
            // The mode name in a different case is still accepted here, and the desc direction
            // reverses the number order.
            await ExpectOrder("ByOrderNumber", "{\"direction\":\"desc\"}", 123, 122, 121);
            await ExpectOrder("byFirstPrintTime", null, 121, 123, 122);

            _plugin.SetStatus(cooking, Processing1, dish: "Borscht");
            // After 123's Borscht moves to Processing1, byStatusTime lists 123 first.
            await ExpectOrder("byStatusTime", null, 123, 121, 122);
        }
    }
}
