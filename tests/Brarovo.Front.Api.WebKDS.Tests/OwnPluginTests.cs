/*
 * Integration tests that each build a private PluginFixture and pass a prepare callback, which
 * changes the data or settings folders after the example host is up but before the plug-in starts.
 * Each test then checks the running plug-in over HTTP or raw TCP and disposes it in a finally
 * block. The tests cover three cases: importing a JSON bump file into SQLite storage, falling back
 * to the local configuration when the cloud is offline, and refusing HTTPS over a missing
 * certificate file while HTTP keeps serving.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Brarovo.Front.Api.WebKDS.Resources;
using Brarovo.Front.Api.WebKDS.Storage;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Front.Api.WebKDS.Tests
{
    /// <summary>Starts that need a host set up otherwise: each test starts and stops its own plug-in.</summary>
    [Collection("OwnPlugin")]
    public class OwnPluginTests
    {
        /// <summary>
        /// After Dispose the host's plug-in menu must be empty and nothing may accept connections
        /// on the HTTP port, so the web host has really stopped.
        /// </summary>
        [Fact]
        public async Task DisposeStopsTheWebHostAndOldJsonBumpFilesAreImportedAtStart()
        {
            var orderId = Guid.NewGuid();
            // The bump file is written before the plug-in is constructed, so it is already in the
            // data folder when startup imports it into SQLite and renames it with the ".migrated"
            // suffix. The timestamp uses the round-trip "O" format.
            var plugin = new PluginFixture(p => File.WriteAllText(Path.Combine(p.DataDir, "orders.json"),
                $"[{{\"OrderId\":\"{orderId}\",\"ScreenCode\":\"HOT\",\"DateTime\":\"{DateTime.Now:O}\"}}]"));
            try
            {
                Assert.Contains(plugin.Get<KdsSqliteStorage>().LoadAllBumpedOrders(), r => r.OrderId == orderId);
                Assert.True(File.Exists(Path.Combine(plugin.DataDir, "orders.json.migrated")));
                Assert.Equal(HttpStatusCode.OK, (await plugin.Http.GetAsync("api")).StatusCode);
            }
            finally
            {
                plugin.Dispose();
            }

            // Checked only after the finally block, because the plug-in has to be disposed first.
            Assert.Empty(PluginContext.Operations.GetPluginsMenu());
            using (var client = new TcpClient())
                Assert.ThrowsAny<Exception>(() => client.Connect("localhost", PluginFixture.HttpPort));
        }

        [Fact]
        public async Task CloudUnreachableAtStartUsesTheLocalConfiguration()
        {
            // With the cloud offline, the only source for screen BAR is the sample configuration
            // copied into data.json. The host log must also show the retry diagnostic.
            var plugin = new PluginFixture(p =>
            {
                File.WriteAllText(Path.Combine(p.DataDir, "data.json"), File.ReadAllText(Path.Combine(p.SampleDir, "configuration.json")));
                p.Cloud.Online = false;
            });
            try
            {
                Assert.Equal("Bar", (string)(await plugin.GetJson("api/screen-settings/BAR"))["name"]);
                Assert.Contains(plugin.Host.Messages, m => m.EndsWith(PluginLocalResources.DiagRemoteConfigRetry));
            }
            finally
            {
                plugin.Dispose();
            }
        }

        [Fact]
        public async Task HttpsWithAMissingCustomCertificateIsRefusedAndHttpGoesOn()
        {
            // HTTPS stays requested but points at a certificate file that does not exist. GetJson
            // asserts a 200, so HTTP must still answer while the HTTPS port has no listener.
            var plugin = new PluginFixture(p => PluginFixture.WriteSettings(p.WorkDir, "True", Path.Combine(p.WorkDir, "missing.pfx")));
            try
            {
                Assert.False((bool)(await plugin.GetJson("api/certificate/status"))["httpsEnabled"]);
                using (var client = new TcpClient())
                    Assert.ThrowsAny<Exception>(() => client.Connect("localhost", PluginFixture.HttpsPort));
            }
            finally
            {
                plugin.Dispose();
            }
        }
    }
}
