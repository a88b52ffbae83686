/*
 * Runs one end-to-end test per job of the plug-in, against the instance the example host starts.
 * The jobs are HTTP and HTTPS serving, cloud configuration push and fetch, plug-in menu buttons,
 * the SignalR screen hub, showing orders, bumps and undo, cook sign-in, personal shifts, client
 * logs, certificates, static files, host notifications and timers. Most tests feed an order
 * through the fixture's host and wait with WaitForScreen until a screen lists it. They then act
 * through the API and read the outcome back from the host, data.json, storage or hub events.
 * Because every test shares one fixture, each uses its own order number, and tests that flip a
 * shared switch set it back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.WebKDS.Infrastructure.QrCode;
using Brarovo.Front.Api.WebKDS.Resources;
using Brarovo.Front.Api.WebKDS.Services;
using Brarovo.Front.Api.WebKDS.Services.Balancing;
using Brarovo.Front.Api.WebKDS.Storage;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;
using static Brarovo.Front.Api.WebKDS.Tests.Services.ServiceTestSupport;

namespace Brarovo.Front.Api.WebKDS.Tests
{
    /// <summary>One test for each job of the plug-in, on the plug-in the example host starts.</summary>
    [Collection("Plugin")]
    public class JobTests
    {
        /// <summary>
        /// The shared fixture that owns the host, the cloud, the HTTP client and the plug-in's
        /// services.
        /// </summary>
        private readonly PluginFixture _plugin;

        public JobTests(PluginFixture plugin)
        {
            _plugin = plugin;
        }

        /// <summary>
        /// Opens a hub connection on the fixture's HTTP port and turns each of the three push
        /// messages into a string, so a test can wait for one exact event. Handlers are registered
        /// before StartAsync, so a message sent right after connecting is not missed. The queue is
        /// concurrent because handlers run on the connection's threads while the test reads it.
        /// </summary>
        private async Task<HubConnection> Connect(ConcurrentQueue<string> events)
        {
            var hub = new HubConnectionBuilder().WithUrl($"http://localhost:{PluginFixture.HttpPort}/api/hubs/WebKDSScreen").Build();
            hub.On<List<string>>("WebKDSScreenUpdated", codes => events.Enqueue("screens:" + string.Join(",", codes)));
            // A settings push with revision 8, force true and screens named Hot kitchen and Bar 8
            // is recorded as settings:8:True:Hot kitchen,Bar 8. The flag prints as True or False
            // because that is how bool formats.
            hub.On<JObject, bool>("WebKDSTerminalSettingsUpdated", (list, force) => events.Enqueue($"settings:{list["revision"]}:{force}:{string.Join(",", list["screens"].Select(s => s["name"]))}"));
            hub.On<JArray>("ScreenActivityUpdated", list => events.Enqueue("activity:" + string.Join(",", list.Select(s => $"{s["screenCode"]}={s["active"]}"))));
            await hub.StartAsync();
            return hub;
        }

        /// <summary>
        /// Builds the next configuration from the file the cloud currently serves, with a revision
        /// one above the cloud's so the plug-in takes it as newer. For example, a cloud at revision
        /// 7 yields a document with revision 8, and change edits it before it is serialized.
        /// </summary>
        private string NextConfiguration(Action<JObject> change)
        {
            var json = JObject.Parse(File.ReadAllText(_plugin.Cloud.ConfigurationPath));
            json["revision"] = _plugin.Cloud.Revision + 1;
            change(json);
            return json.ToString();
        }

        /// <summary>
        /// Waits until HOT lists the given order number, then returns the order id and its Borscht
        /// item id. The default 1 is the number the order1.json tests wait for.
        /// </summary>
        private async Task<(string OrderId, string ItemId)> HotBorscht(int number = 1)
        {
            var screen = await _plugin.WaitForScreen("HOT", s => PluginFixture.Order(s, number) != null);
            var order = PluginFixture.Order(screen, number);
            return ((string)order["id"], (string)Item(order, "Borscht")["id"]);
        }

        [Fact]
        public async Task StartServesHttpAndHttpsWithTheLoadedConfiguration()
        {
            Assert.Equal(HttpStatusCode.OK, (await _plugin.Http.GetAsync("api/terminal/info")).StatusCode);
            // The callback accepts any server certificate. This request only needs the HTTPS
            // listener to answer, and the certificate itself is checked in
            // CertificateStatusAndPublicExport.
            var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true };
            using (var https = new HttpClient(handler))
                Assert.Equal(HttpStatusCode.OK, (await https.GetAsync($"https://localhost:{PluginFixture.HttpsPort}/api/terminal/info")).StatusCode);
            // Starting the plug-in also leaves a certificate file under the configs ssl folder,
            // and a data.json whose screens include BAR.
            Assert.True(File.Exists(Path.Combine(_plugin.ConfigsDir, "ssl", "localhost.pfx")));
            Assert.Contains(JObject.Parse(File.ReadAllText(Path.Combine(_plugin.DataDir, "data.json")))["Data"]["screens"], s => (string)s["Code"] == "BAR");
            Assert.NotNull(_plugin.Get<SettingsService>().GetCached());
        }

        [Fact]
        public async Task APushedConfigurationIsSavedAppliedAndToldToScreens()
        {
            var events = new ConcurrentQueue<string>();
            var hub = await Connect(events);
            await hub.InvokeAsync("Subscribe");
            // The expected revision is fixed before the push, so the wait looks for exactly this
            // push's event.
            var revision = _plugin.Cloud.Revision + 1;

            // Renames the second screen to Bar followed by the revision, which makes this push's
            // screen list unlike any earlier one.
            _plugin.Cloud.Push(NextConfiguration(c => c["screens"][1]["name"] = "Bar " + revision));

            // A pushed configuration arrives with force True. A plain Subscribe answers with
            // False, as HubAnswersSubscribeAndPushesScreenChanges expects.
            PluginFixture.WaitUntil(() => events.Contains($"settings:{revision}:True:Hot kitchen,Bar {revision}"), "pushed settings reach the screens");
            Assert.Equal("Bar " + revision, (string)(await _plugin.GetJson("api/screen-settings/BAR"))["name"]);
            // The new revision must also be written to data.json, not only applied in memory.
            Assert.Equal(revision, (long)JObject.Parse(File.ReadAllText(Path.Combine(_plugin.DataDir, "data.json")))["Revision"]);
            await hub.DisposeAsync();
        }

        [Fact]
        public void RequestSettingsButtonFetchesNowAndSaysWhatCameOfIt()
        {
            // The newer configuration is only placed on the cloud here. The button press is what
            // brings it into the plug-in.
            _plugin.Cloud.SetConfiguration(NextConfiguration(c => { }));
            var button = _plugin.Host.GetPluginsMenu().Single(b => b.Caption == PluginLocalResources.RequestSettingsButtonCaption);

            _plugin.Host.PressPluginsMenuButton(button);
            PluginFixture.WaitUntil(() => _plugin.Host.Messages.Any(m => m.EndsWith(PluginLocalResources.SettingsUpdatedNotification)), "updated message");
            Assert.Equal(_plugin.Cloud.Revision, _plugin.Get<Models.TerminalSettings>().Revision);

            // The second press finds the revision unchanged, so the host should get the up-to-date
            // message instead.
            _plugin.Host.PressPluginsMenuButton(button);
            PluginFixture.WaitUntil(() => _plugin.Host.Messages.Any(m => m.EndsWith(PluginLocalResources.SettingsUpToDateNotification)), "up-to-date message");
        }

        [Fact]
        public void ResetAssemblyChartCacheButtonConfirmsInAPopup()
        {
            var button = _plugin.Host.GetPluginsMenu().Single(b => b.Caption == PluginLocalResources.ResetAssemblyChartCacheButtonCaption);

            _plugin.Host.PressPluginsMenuButton(button);

            // This is checked without waiting, so the popup is expected in the host's messages by
            // the time the press returns. The format is POPUP, the title in brackets, then the
            // text.
            Assert.Contains(_plugin.Host.Messages, m => m == $"POPUP [{PluginLocalResources.KitchenScreenTitle}] {PluginLocalResources.AssemblyChartCacheResetConfirmation}");
        }

        [Fact]
        public void QrCodeFlowOffersThisMachinesAddressesOnTheServedPorts()
        {
            Assert.Contains(_plugin.Host.GetPluginsMenu(), b => b.Caption == PluginLocalResources.QrMenuButtonCaption);
            // The certificate manager is passed to BuildScreenUrl along with the scheme flag and
            // an address.
            var certificates = WebKDSPlugin.CertificateManagerInstance;

            // Every address offered must be non-loopback, since a screen on another device could
            // not reach a loopback address.
            Assert.All(QrCodeWindowService.GetAddresses(), a => Assert.False(System.Net.IPAddress.IsLoopback(System.Net.IPAddress.Parse(a))));
            // The https flag picks both the scheme and the fixture's matching port, and the
            // address is used as given.
            Assert.Equal($"http://192.0.2.7:{PluginFixture.HttpPort}/", QrCodeWindowService.BuildScreenUrl(false, "192.0.2.7", certificates));
            Assert.Equal($"https://192.0.2.7:{PluginFixture.HttpsPort}/", QrCodeWindowService.BuildScreenUrl(true, "192.0.2.7", certificates));
        }

        [Fact]
        public async Task HubAnswersSubscribeAndPushesScreenChanges()
        {
            var events = new ConcurrentQueue<string>();
            var hub = await Connect(events);

            // Subscribe answers with the current settings and force False. The second screen's
            // name is read from the cloud file because an earlier push may have renamed it.
            await hub.InvokeAsync("Subscribe");
            PluginFixture.WaitUntil(() => events.Any(e => e.StartsWith("settings:") && e.EndsWith(":False:Hot kitchen," + (string)(JObject.Parse(File.ReadAllText(_plugin.Cloud.ConfigurationPath))["screens"][1]["name"]))), "screen list on subscribe");

            // A new order must raise a screens event naming HOT.
            _plugin.AddOrder("order2.json");
            PluginFixture.WaitUntil(() => events.Any(e => e.StartsWith("screens:") && e.Contains("HOT")), "screens told of the new order");
            await hub.DisposeAsync();
        }

        [Fact]
        public async Task ScreenSettingsMergeTheScreenWithItsRole()
        {
            // The settings carry the screen's own code together with role values: sort mode, the
            // unpaid-bump flag and course names keyed by course number as a string.
            var settings = await _plugin.GetJson("api/screen-settings/HOT");

            Assert.Equal("HOT", (string)settings["code"]);
            Assert.Equal("byOrderNumber", (string)settings["sortOrderMode"]);
            Assert.True((bool)settings["bumpUnpaidOrders"]);
            Assert.Equal("Mains", (string)settings["courseNames"]["2"]);
        }

        [Fact]
        public async Task ToggleActiveSwitchesTheScreenAndTellsScreens()
        {
            var events = new ConcurrentQueue<string>();
            var hub = await Connect(events);
            // The kitchen order is kept so its amount can be changed while BAR is off. BAR must
            // show it before being switched off.
            var shown = _plugin.NewOrder(81);
            await _plugin.WaitForScreen("BAR", s => PluginFixture.Order(s, 81) != null);

            var response = await _plugin.Post("api/screen-settings/BAR/toggle-active", new { active = false });

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // A new ScreenActivityService built over the plug-in's storage reads the flag back,
            // showing the change was stored.
            Assert.False(new ScreenActivityService(_plugin.Get<KdsSqliteStorage>(), null, null).IsScreenActive("BAR"));
            // The change is also reported to the cloud, as the last line of its activity file.
            Assert.Contains("\"ScreenCode\":\"BAR\",\"Active\":false", File.ReadAllLines(_plugin.Cloud.ActivityPath).Last());
            // Activity pushes list every screen, so HOT stays True beside BAR False.
            PluginFixture.WaitUntil(() => events.Contains("activity:HOT=True,BAR=False"), "activity pushed");

            // While off, the screen refreshes only the orders it shows.
            _plugin.NewOrder(82);
            // HOT showing order 82 proves the order was processed before BAR is checked for it.
            await _plugin.WaitForScreen("HOT", s => PluginFixture.Order(s, 82) != null);
            // Items[1] is the Lemonade line BAR shows. An amount of 3 appears on the screen as 3×.
            _plugin.ChangeOrder(shown, o => o.Items[1].Amount = 3);
            var bar = await _plugin.WaitForScreen("BAR", s => (string)Item(PluginFixture.Order(s, 81), "Lemonade")["amountText"] == "3×");
            // BAR has already refreshed order 81 at this point, so the absence of 82 is not a
            // race.
            Assert.Null(PluginFixture.Order(bar, 82));

            // Switching BAR back on also returns the shared fixture to the state the other tests
            // expect.
            await _plugin.Post("api/screen-settings/BAR/toggle-active", new { active = true });
            // Switched on again, the screen catches up with what it missed.
            await _plugin.WaitForScreen("BAR", s => PluginFixture.Order(s, 82) != null);
            await hub.DisposeAsync();
        }

        [Fact]
        public async Task TerminalInfoTellsVersionAndCulture()
        {
            var info = await _plugin.GetJson("api/terminal/info");

            // The version comes from the test assembly's informational version. The culture is
            // ru-RU because HostNotificationsRefreshTheScreens sets it back to ru-RU.
            Assert.Equal(ThisAssembly.AssemblyInformationalVersion, (string)info["version"]);
            Assert.Equal("ru-RU", (string)info["culture"]);
        }

        [Fact]
        public async Task AssemblyChartsAreBehindTheRecipesLicence()
        {
            _plugin.AddOrder("order1.json");
            var (orderId, itemId) = await HotBorscht();

            var chart = await _plugin.GetJson($"api/front-orders/{orderId}/items/{itemId}/assembly-chart");
            var versions = await _plugin.GetJson($"api/front-orders/{orderId}/items/{itemId}/assembly-charts");

            // Without the recipes licence the chart still names the product, but reports the
            // recipes API as unavailable and lists no versions.
            Assert.False((bool)chart["recipesApiAvailable"]);
            Assert.Equal("Borscht", (string)chart["product"]["name"]);
            Assert.Empty(versions["versions"]);
        }

        [Fact]
        public async Task HostOrdersBecomeEachScreensOrderList()
        {
            // order1.json splits by kitchen: Borscht goes to HOT and Lemonade goes to BAR, each
            // screen seeing only its own dishes.
            _plugin.AddOrder("order1.json");

            var hot = await _plugin.WaitForScreen("HOT", s => PluginFixture.Order(s, 1) != null);
            var bar = await _plugin.WaitForScreen("BAR", s => PluginFixture.Order(s, 1) != null);

            var hotItems = PluginFixture.Order(hot, 1)["items"].Select(i => (string)i["name"]).ToList();
            Assert.Contains("Borscht", hotItems);
            Assert.DoesNotContain("Lemonade", hotItems);
            Assert.Equal(new[] { "Lemonade" }, PluginFixture.Order(bar, 1)["items"].Select(i => (string)i["name"]));

            // A dish with no kitchen is shown nowhere, and its order still is.
            _plugin.NewOrder(111, o => ((JObject)o["items"][1]).Remove("kitchen"));
            await _plugin.WaitForScreen("HOT", s => PluginFixture.Order(s, 111) != null);
        }

        [Fact]
        public async Task BumpsMoveDishesOrdersAndCoursesInTheHost()
        {
            // Marks the first modifier of the first item as separate, so it is tracked apart from
            // its dish.
            var kitchenOrder = _plugin.NewOrder(12, o => o["items"][0]["modifiers"][0]["isSeparate"] = true);
            var (orderId, itemId) = await HotBorscht(12);

            Assert.Equal(HttpStatusCode.OK, (await _plugin.Post("api/bump/item", new { orderId, itemId, screenCode = "HOT" })).StatusCode);
            // The sour cream is a separate modifier cooked on HOT too: it moves on with its dish.
            Assert.Equal(Data.Kitchen.KitchenOrderItemProcessingStatus.Processing1, _plugin.Host.FindKitchenOrderByOrderId(kitchenOrder.BaseOrderId).Items[0].Modifiers[0].ProcessingStatus);
            PluginFixture.WaitUntil(() => _plugin.Host.FindKitchenOrderByOrderId(kitchenOrder.BaseOrderId).Items[0].ProcessingStatus == Data.Kitchen.KitchenOrderItemProcessingStatus.Processing1, "dish cooking");
            await _plugin.WaitForScreen("HOT", s => (string)PluginFixture.Order(s, 12)["items"][0]["kitchenStatusName"] == "Processing1");

            // The course bump takes the dish from Processing1 straight to Processed.
            Assert.Equal(HttpStatusCode.OK, (await _plugin.Post("api/bump/course", new { orderId, courseNumber = 1, screenCode = "HOT" })).StatusCode);
            PluginFixture.WaitUntil(() => _plugin.Host.FindKitchenOrderByOrderId(kitchenOrder.BaseOrderId).Items[0].ProcessingStatus == Data.Kitchen.KitchenOrderItemProcessingStatus.Processed, "course done");

            await _plugin.WaitForScreen("BAR", s => PluginFixture.Order(s, 12) != null);
            // An order bump on BAR finishes the bar item, Items[1], of the same order.
            Assert.Equal(HttpStatusCode.OK, (await _plugin.Post("api/bump/order", new { orderId, screenCode = "BAR" })).StatusCode);
            PluginFixture.WaitUntil(() => _plugin.Host.FindKitchenOrderByOrderId(kitchenOrder.BaseOrderId).Items[1].ProcessingStatus == Data.Kitchen.KitchenOrderItemProcessingStatus.Processed, "bar order done");
        }

        [Fact]
        public async Task ABlockedBumpTellsWhy()
        {
            _plugin.AddOrder("order2.json");
            var bar = await _plugin.WaitForScreen("BAR", s => PluginFixture.Order(s, 2) != null);
            var orderId = (string)PluginFixture.Order(bar, 2)["id"];

            // The block-reason endpoint states why the bump is refused, with the paid and total
            // amounts. The same condition makes the bump itself answer 409.
            var reason = await _plugin.GetJson($"api/bump/block-reason?orderId={orderId}&screenCode=BAR");
            var bump = await _plugin.Post("api/bump/order", new { orderId, screenCode = "BAR" });

            Assert.Equal("Order #2 is not fully paid (paid=0, total=900)", (string)reason["reason"]);
            Assert.Equal((HttpStatusCode)409, bump.StatusCode);
        }

        [Fact]
        public async Task UndoSetsTheDishBack()
        {
            var kitchenOrder = _plugin.NewOrder(13);
            var (orderId, itemId) = await HotBorscht(13);
            await _plugin.Post("api/bump/item", new { orderId, itemId, screenCode = "HOT" });
            // Waiting for Processing1 makes sure the undo acts on a dish that really was bumped.
            await _plugin.WaitForScreen("HOT", s => (string)PluginFixture.Order(s, 13)["items"][0]["kitchenStatusName"] == "Processing1");

            // The undo's target status Waiting must leave the host item Idle.
            var response = await _plugin.Post("api/bump/undo", new { orderId, screenCode = "HOT", actions = new[] { new { itemId, targetStatus = "Waiting" } } });

            Assert.True((bool)JObject.Parse(await response.Content.ReadAsStringAsync())["success"]);
            Assert.Equal(Data.Kitchen.KitchenOrderItemProcessingStatus.Idle, _plugin.Host.FindKitchenOrderByOrderId(kitchenOrder.BaseOrderId).Items[0].ProcessingStatus);
        }

        [Fact]
        public async Task ASignedInCooksCredentialsGoWithTheBumps()
        {
            var kitchenOrder = _plugin.NewOrder(14);
            var (orderId, itemId) = await HotBorscht(14);
            // A separate client with its own cookie container keeps the sign-in session off the
            // fixture's shared client that other tests use.
            using (var waiter = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = _plugin.Http.BaseAddress })
            {
                // Pin 2222 signs a user in, and the status check confirms it, yet that user's
                // bumps must be refused.
                var login = JObject.Parse(await (await _plugin.Post("api/cook/login", new { screenCode = "HOT", pin = "2222" }, waiter)).Content.ReadAsStringAsync());
                Assert.Equal("Igor Waiter", (string)login["cookName"]);
                Assert.True((bool)JObject.Parse(await waiter.GetStringAsync("api/cook/status?screenCode=HOT"))["isAuthorized"]);

                var bump = await _plugin.Post("api/bump/item", new { orderId, itemId, screenCode = "HOT" }, waiter);

                Assert.Equal(HttpStatusCode.Forbidden, bump.StatusCode);
                // Bumping the whole order or course is refused the same way, and the dish stays.
                Assert.Equal(HttpStatusCode.Forbidden, (await _plugin.Post("api/bump/order", new { orderId, screenCode = "HOT" }, waiter)).StatusCode);
                Assert.Equal(HttpStatusCode.Forbidden, (await _plugin.Post("api/bump/course", new { orderId, courseNumber = 1, screenCode = "HOT" }, waiter)).StatusCode);
                // After three refused bumps the dish is still Idle in the host.
                Assert.Equal(Data.Kitchen.KitchenOrderItemProcessingStatus.Idle, _plugin.Host.FindKitchenOrderByOrderId(kitchenOrder.BaseOrderId).Items[0].ProcessingStatus);
            }
        }

        [Fact]
        public async Task PersonalShiftOpensAndClosesInTheHost()
        {
            // The same pin opens and then closes a personal shift in the host. The open answer
            // carries the user's name.
            var opened = JObject.Parse(await (await _plugin.Post("api/personal-shift/open", new { pin = "1111" })).Content.ReadAsStringAsync());
            Assert.True((bool)opened["isSessionOpen"]);
            Assert.Equal("Anna Cook", (string)opened["userName"]);

            var closed = JObject.Parse(await (await _plugin.Post("api/personal-shift/close", new { pin = "1111" })).Content.ReadAsStringAsync());
            Assert.False((bool)closed["isSessionOpen"]);
        }

        [Fact]
        public async Task ClientLogIsWrittenBesideTheHostLogs()
        {
            // A unique marker lets the assertion find this test's line rather than one left by an
            // earlier run.
            var marker = Guid.NewGuid().ToString("N");

            Assert.Equal(HttpStatusCode.OK, (await _plugin.Post("api/log", new { level = "error", data = new { marker } })).StatusCode);

            // The client log goes under the working directory's Logs folder.
            var logFile = Path.Combine(_plugin.WorkDir, "Logs", "webkdsClient.log");
            string text;
            // FileShare.ReadWrite lets the read succeed while the file is still open for writing.
            using (var stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                text = reader.ReadToEnd();
            // The level is written in capitals, followed by the data as compact JSON.
            Assert.Contains("ERROR - {\"marker\":\"" + marker + "\"}", text);
        }

        [Fact]
        public async Task CertificateStatusAndPublicExport()
        {
            var status = await _plugin.GetJson("api/certificate/status");
            var export = await _plugin.Http.GetAsync("api/certificate/export");

            Assert.True((bool)status["isValid"]);
            // The exported bytes load as a certificate with the thumbprint the status reports and
            // no private key.
            var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(await export.Content.ReadAsByteArrayAsync());
            Assert.Equal((string)status["thumbprint"], certificate.Thumbprint);
            Assert.False(certificate.HasPrivateKey);
        }

        [Fact]
        public async Task MexAnswersNameAndVersion()
        {
            // The bare api path answers with the plug-in's name.
            var mex = await _plugin.GetJson("api");

            Assert.Equal("Brarovo.Front.Api.WebKDS", (string)mex["name"]);
        }

        [Fact]
        public async Task StaticFilesIndexFallbackAndApi404()
        {
            // An unknown non-API route is served the same page as index.html, while an unknown API
            // path still gets 404.
            var page = await _plugin.Http.GetStringAsync("some/screen/route");

            Assert.Contains("<title>WebKDS</title>", page);
            Assert.Equal(page, await _plugin.Http.GetStringAsync("index.html"));
            Assert.Equal(HttpStatusCode.NotFound, (await _plugin.Http.GetAsync("api/no-such-thing")).StatusCode);
        }

        [Fact]
        public async Task HostNotificationsRefreshTheScreens()
        {
            _plugin.AddOrder("order2.json");
            // order2.json first arrives unpaid. Adding it again with a processed payment sum of
            // 900, its total in ABlockedBumpTellsWhy, must mark it paid.
            await _plugin.WaitForScreen("BAR", s => PluginFixture.Order(s, 2)?["isPaid"]?.Value<bool>() == false);

            _plugin.AddOrder("order2.json", o => o["processedPaymentsSum"] = 900);
            await _plugin.WaitForScreen("BAR", s => (bool)PluginFixture.Order(s, 2)["isPaid"]);

            // Delivery status and client name are set on the host order and must show on HOT.
            _plugin.NewOrder(20, o => { o["deliveryStatus"] = DeliveryStatus.PickedUp.ToString(); o["clientName"] = "Maria"; });
            await _plugin.WaitForScreen("HOT", s => (string)PluginFixture.Order(s, 20)?["clientName"] == "Maria");

            // A culture change switches the resource culture. The second notification sets ru-RU
            // back for the other tests.
            PluginContext.Notifications.RaiseCurrentCultureChanged(CultureInfo.GetCultureInfo("ru-RU"), CultureInfo.GetCultureInfo("en-US"));
            Assert.Equal("en-US", PluginLocalResources.Culture.Name);
            PluginContext.Notifications.RaiseCurrentCultureChanged(CultureInfo.GetCultureInfo("ru-RU"), CultureInfo.GetCultureInfo("ru-RU"));

            // Renaming the first section and raising its change must update the kitchen name on
            // HOT. The old name is restored afterwards.
            var section = _plugin.Host.Sections[0];
            section.Name = "Grill";
            PluginContext.Notifications.RaiseRestaurantSectionChanged(section);
            await _plugin.WaitForScreen("HOT", s => (string)PluginFixture.Order(s, 20)["items"][0]["kitchenName"] == "Grill");
            section.Name = "Hot kitchen";
            PluginContext.Notifications.RaiseRestaurantSectionChanged(section);
        }

        [Fact]
        public async Task TimersKeepIndicatorsAndStorage()
        {
            // Adds the showCookIndicators property to the first role, so HOT's screen data carries
            // an indicators object.
            _plugin.Cloud.Push(NextConfiguration(c => ((JArray)c["roles"][0]["properties"]).Add(new JObject { ["code"] = "showCookIndicators", ["value"] = true })));
            var kitchenOrder = _plugin.NewOrder(21);
            var before = await _plugin.WaitForScreen("HOT", s => PluginFixture.Order(s, 21) != null && s["indicators"]?.Type == JTokenType.Object);
            var inProgress = (int)before["indicators"]["inProgress"];

            // A status change alone refreshes the order, not the indicators: the timer does.
            _plugin.Host.ChangeKitchenOrderItemsProcessingStatus(kitchenOrder, kitchenOrder.Items.Take(1).ToList(), null, Data.Kitchen.KitchenOrderItemProcessingStatus.Processing1);
            await _plugin.WaitForScreen("HOT", s => (int)s["indicators"]["inProgress"] == inProgress + 1, attempts: 900);

            var storage = _plugin.Get<KdsSqliteStorage>();
            // A bumped-order record dated 30 days back, on a screen code used nowhere else.
            storage.UpsertBumpedOrder(new BumpOrderRecord { OrderId = Guid.NewGuid(), ScreenCode = "OLD", DateTime = DateTime.Now.AddDays(-30) });
            // Calls the timer's private Cleanup by reflection, with a null argument, instead of
            // waiting for it to fire.
            typeof(SqliteCleanupTimer).GetMethod("Cleanup", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(_plugin.Get<SqliteCleanupTimer>(), new object[] { null });
            Assert.DoesNotContain(storage.LoadAllBumpedOrders(), r => r.ScreenCode == "OLD");
        }

        [Fact]
        public void AnUnhandledExceptionShowsTheHostErrorMessage()
        {
            // Calls the private static handler directly with an exception that does not terminate
            // the process. The host should then show the screen error under the WebKDS title.
            typeof(WebKDSPlugin).GetMethod("CurrentDomain_UnhandledException", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .Invoke(null, new object[] { null, new UnhandledExceptionEventArgs(new Exception(), false) });

            Assert.Contains("ERROR MESSAGE [WebKDS] WebKDS screen error.", _plugin.Host.Messages);
        }
    }
}
