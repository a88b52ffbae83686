/*
 * Drives the running plug-in into failure cases and checks what it answers: HTTP status codes,
 * error keys in JSON bodies, and the error message it leaves in the host's message log. All tests
 * share one PluginFixture through the "Plugin" collection, and xUnit runs tests in one collection
 * one at a time. Anything a test adds or switches off stays for the tests after it. So orders get
 * fresh ids, and the cloud is always put back online.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Front.Api.WebKDS.Tests
{
    /// <summary>The error answers the jobs rest on.</summary>
    [Collection("Plugin")]
    public class ErrorPathTests
    {
        /// <summary>
        /// The fixture shared by the whole collection. It is not rebuilt per test, so host orders
        /// and cloud state carry over between tests.
        /// </summary>
        private readonly PluginFixture _plugin;

        public ErrorPathTests(PluginFixture plugin)
        {
            _plugin = plugin;
        }

        [Fact]
        public async Task AnUnknownScreenCodeIsNotFound()
        {
            // NOPE is no configured screen code. Reading settings, reading orders and toggling
            // activity must all answer 404 rather than an empty result.
            Assert.Equal(HttpStatusCode.NotFound, (await _plugin.Http.GetAsync("api/screen-settings/NOPE")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await _plugin.Http.GetAsync("api/screen-orders/NOPE")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await _plugin.Post("api/screen-settings/NOPE/toggle-active", new { active = false })).StatusCode);
        }

        [Fact]
        public async Task ABadOrEmptyBodyIsRefused()
        {
            // Four bodies that must be refused with 400: an empty string, a bump carrying only an
            // orderId, JSON cut off after "active":, and an open-shift request with no pin.
            Assert.Equal(HttpStatusCode.BadRequest, (await _plugin.Post("api/bump/item", "")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await _plugin.Post("api/bump/item", new { orderId = Guid.NewGuid() })).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await _plugin.Post("api/screen-settings/HOT/toggle-active", "{\"active\":")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await _plugin.Post("api/personal-shift/open", new { })).StatusCode);
        }

        [Fact]
        public async Task UndoOfADishNoLongerInTheOrderIsRefused()
        {
            var id = Guid.NewGuid();
            // Fresh order and item ids keep this order from colliding with orders other tests
            // added from the same order1.json. The number 31 is how the screen lookup finds it.
            _plugin.AddOrder("order1.json", o => { o["id"] = id; o["number"] = 31; foreach (var i in o["items"]) i["id"] = Guid.NewGuid(); });
            // Orders reach a screen asynchronously, so the order's id is read only once HOT lists
            // number 31.
            var hot = await _plugin.WaitForScreen("HOT", s => PluginFixture.Order(s, 31) != null);
            var orderId = (string)PluginFixture.Order(hot, 31)["id"];

            // The first undo names a real order but an item id that was never in it. The second
            // names an order that does not exist, so each should produce its own error key.
            var response = await _plugin.Post("api/bump/undo", new { orderId, screenCode = "HOT", actions = new[] { new { itemId = Guid.NewGuid(), targetStatus = "Waiting" } } });
            var missingOrder = await _plugin.Post("api/bump/undo", new { orderId = Guid.NewGuid(), screenCode = "HOT", actions = new[] { new { itemId = Guid.NewGuid(), targetStatus = "Waiting" } } });

            // The missing-item case must answer 409 with ITEMS_NOT_FOUND. For the missing order
            // only the key is checked, not the status.
            Assert.Equal((HttpStatusCode)409, response.StatusCode);
            Assert.Equal("ITEMS_NOT_FOUND", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["errorMessage"]);
            Assert.Equal("ORDER_NOT_FOUND", (string)JObject.Parse(await missingOrder.Content.ReadAsStringAsync())["errorMessage"]);
        }

        [Fact]
        public async Task ARefusedPinSignsNobodyIn()
        {
            // Both calls send a pin that is expected to match no one. The login still returns a
            // body, and that body must report isAuthorized false.
            var login = await _plugin.Post("api/cook/login", new { screenCode = "HOT", pin = "0000" });
            var shift = await _plugin.Post("api/personal-shift/status", new { pin = "0000" });

            Assert.Equal(HttpStatusCode.Unauthorized, login.StatusCode);
            Assert.False((bool)JObject.Parse(await login.Content.ReadAsStringAsync())["isAuthorized"]);
            Assert.Equal(HttpStatusCode.Unauthorized, shift.StatusCode);
        }

        [Fact]
        public void ACloudErrorIsReportedByTheRequestButton()
        {
            // The button is found by its localized caption, so the lookup follows the current
            // resource culture.
            var button = _plugin.Host.GetPluginsMenu().Single(b => b.Caption == Resources.PluginLocalResources.RequestSettingsButtonCaption);
            // With the cloud offline the settings request fails. The finally block restores it, so
            // later tests on the shared fixture can still fetch settings.
            _plugin.Cloud.Online = false;
            try
            {
                _plugin.Host.PressPluginsMenuButton(button);
                // The press is handled asynchronously, so this polls the host's messages for an
                // error entry ending in the localized update-failure text.
                PluginFixture.WaitUntil(() => _plugin.Host.Messages.Any(m => m.StartsWith("ERROR MESSAGE") && m.EndsWith(Resources.PluginLocalResources.SettingsUpdateErrorNotification)), "error message");
            }
            finally
            {
                _plugin.Cloud.Online = true;
            }
        }
    }
}
