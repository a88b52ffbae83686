using System.IO;
using System.Threading.Tasks;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Services;
using Newtonsoft.Json.Linq;
using Xunit;
using static Brarovo.Front.Api.WebKDS.Tests.Services.ServiceTestSupport;

namespace Brarovo.Front.Api.WebKDS.Tests.Services
{
    /// <summary>SettingsService's revision rule and ScreenActivityService's effect on the screens, on the running plug-in.</summary>
    [Collection("Plugin")]
    public class SettingsAndActivityTests
    {
        private readonly PluginFixture _plugin;

        public SettingsAndActivityTests(PluginFixture plugin)
        {
            _plugin = plugin;
        }

        private long Saved => (long)JObject.Parse(File.ReadAllText(Path.Combine(_plugin.DataDir, "data.json")))["Revision"];

        [Fact]
        public async Task OnlyANewerRevisionIsAppliedAndSaved()
        {
            var original = File.ReadAllText(_plugin.Cloud.ConfigurationPath);
            var held = _plugin.Get<TerminalSettings>().Revision;
            var barName = (string)(await _plugin.GetJson("api/screen-settings/BAR"))["name"];
            try
            {
                foreach (var (revision, error) in new[] { (held, false), (held - 1, false), (held + 1, true) })
                {
                    var stale = JObject.Parse(original);
                    stale["screens"][1]["name"] = "Stale bar";
                    stale["revision"] = revision;
                    stale["error"] = error;
                    _plugin.Cloud.Push(stale.ToString());
                }

                Assert.Equal(barName, (string)(await _plugin.GetJson("api/screen-settings/BAR"))["name"]);
                Assert.Equal(held, _plugin.Get<TerminalSettings>().Revision);
                Assert.Equal(held, Saved);
            }
            finally
            {
                _plugin.PushConfiguration(original);
            }

            Assert.True(_plugin.Get<TerminalSettings>().Revision > held);
            Assert.Equal(_plugin.Get<TerminalSettings>().Revision, Saved);
        }

        [Fact]
        public async Task AnInactiveScreenRefreshesOnlyTheOrdersItShows()
        {
            var shown = _plugin.NewOrder(131);
            await _plugin.WaitForScreen("BAR", s => PluginFixture.Order(s, 131) != null);
            var activity = _plugin.Get<ScreenActivityService>();
            activity.ToggleScreenActive("BAR", false);
            try
            {
                _plugin.NewOrder(132);
                await _plugin.WaitForScreen("HOT", s => PluginFixture.Order(s, 132) != null);
                _plugin.ChangeOrder(shown, o => o.Items[1].Amount = 3);

                var bar = await _plugin.WaitForScreen("BAR", s => (string)Item(PluginFixture.Order(s, 131), "Lemonade")["amountText"] == "3×");
                Assert.Null(PluginFixture.Order(bar, 132));
            }
            finally
            {
                activity.ToggleScreenActive("BAR", true);
            }

            // Switched on again, the screen catches up with what it missed.
            await _plugin.WaitForScreen("BAR", s => PluginFixture.Order(s, 132) != null);
        }
    }
}
