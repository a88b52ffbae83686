/*
 * Checks that pushed settings are applied only when their revision is above the one held. There
 * are two stale pushes: one at the held revision, and one above it that carries an error. Both
 * must leave the BAR screen's name, the revision in memory and the one saved in data.json
 * unchanged.
 */
using System.IO;
using System.Threading.Tasks;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Services;
using Newtonsoft.Json.Linq;
using Xunit;
using static Brarovo.Front.Api.WebKDS.Tests.Services.ServiceTestSupport;

namespace Brarovo.Front.Api.WebKDS.Tests.Services
{
    /// <summary>SettingsService's revision rule, on the running plug-in.</summary>
    [Collection("Plugin")]
    public class SettingsRevisionTests
    {
        private readonly PluginFixture _plugin;

        public SettingsRevisionTests(PluginFixture plugin)
        {
            _plugin = plugin;
        }

        /// <summary>
        /// Revision as saved in data.json in the plug-in's data directory, read fresh on each
        /// access.
        /// </summary>
        private long Saved => (long)JObject.Parse(File.ReadAllText(Path.Combine(_plugin.DataDir, "data.json")))["Revision"];

        [Fact]
        public async Task OnlyANewerRevisionIsAppliedAndSaved()
        {
            var original = File.ReadAllText(_plugin.Cloud.ConfigurationPath);
            var held = _plugin.Get<TerminalSettings>().Revision;
            var barName = (string)(await _plugin.GetJson("api/screen-settings/BAR"))["name"];
            try
            {
                // The first push repeats the held revision; the second is newer but carries error,
                // so neither may be applied.
                foreach (var (revision, error) in new[] { (held, false), (held + 1, true) })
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
                // Pushes the original back with a fresh revision, so the stale name can never
                // linger.
                _plugin.PushConfiguration(original);
            }
        }
    }
}
