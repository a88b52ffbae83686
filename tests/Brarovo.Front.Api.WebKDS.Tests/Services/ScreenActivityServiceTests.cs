using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.WebKDS.Services;
using Brarovo.Front.Api.WebKDS.Storage;
using Newtonsoft.Json.Linq;
using Xunit;
using static Brarovo.Front.Api.WebKDS.Tests.Services.ServiceTestSupport;

namespace Brarovo.Front.Api.WebKDS.Tests.Services
{
    public class ScreenActivityServiceTests
    {
        private static readonly Guid Queue = Guid.NewGuid();

        private static JObject Answer(params string[] screens) => new JObject
        {
            ["screens"] = new JArray(screens.Select(code => new JObject
            {
                ["guid"] = Guid.NewGuid(), ["code"] = code, ["changeQueueStatus"] = code == "S1", ["queuesGuids"] = new JArray(Queue)
            })),
            ["queues"] = new JArray(new JObject { ["guid"] = Queue, ["code"] = "Q1" })
        };

        [Fact]
        public void SwitchesArePersistedCarriedToQueuesAndReportedToTheCloud()
        {
            TestHost.NewContext();
            var reports = new List<string>();
            PluginContext.Operations.Cloud = (module, service, operation, json) => { reports.Add(json); return "true"; };
            var storage = new KdsSqliteStorage();
            var service = new ScreenActivityService(storage, null, null);
            var settings = SettingsFrom(Answer("S1", "S2"));
            service.UpdateSettings(settings);

            Assert.False(service.ToggleScreenActive("NOPE", false));
            Assert.True(service.ToggleScreenActive("s1", false));
            service.SyncToCloud();

            Assert.False(service.IsScreenActive("S1"));
            Assert.True(service.IsScreenActive("S2"));
            Assert.False(settings.Queues[Queue].IsActive);
            Assert.Equal(new bool?[] { false, null }, service.GetActivities().Select(a => a.QueueActive));
            Assert.Contains("\"S1\"", Assert.Single(reports));

            PluginContext.Operations.Cloud = null;
            service.ToggleScreenActive("S2", false);
            PluginContext.Operations.Cloud = (module, service2, operation, json) => { reports.Add(json); return "true"; };
            service.SyncToCloud();
            Assert.Contains("\"S2\"", reports.Last());

            var restarted = new ScreenActivityService(storage, null, null);
            var fresh = SettingsFrom(Answer("S1", "S2"));
            restarted.UpdateSettings(fresh);
            Assert.False(restarted.IsScreenActive("S1"));
            Assert.False(fresh.Queues[Queue].IsActive);

            restarted.UpdateSettings(SettingsFrom(Answer("S2")));
            Assert.True(new ScreenActivityService(storage, null, null).IsScreenActive("S1"));
        }
    }
}
