/*
 * Starts the example host from Program.Start on a fresh temporary work folder and writes the
 * plug-in settings there with fixed test ports. It then runs the optional prepare callback and
 * only after that constructs WebKDSPlugin, so the plug-in sees whatever prepare changed. Host
 * access and the configs and data folders are read from the static PluginContext rather than
 * stored, so they follow the context that the last start set up. The helpers reach the plug-in
 * only from outside: HTTP calls through one shared HttpClient, polling loops for asynchronous
 * results, and reflection to read services from the plug-in's web host.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Host;
using Brarovo.Front.ExampleHost;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Front.Api.WebKDS.Tests
{
    /// <summary>
    /// The plug-in started as the example host starts it, on the sample data, with the ports of
    /// the settings file in its own configs folder.
    /// </summary>
    public sealed class PluginFixture : IDisposable
    {
        /// <summary>
        /// These replace the sample's 19214 and 19215 in the settings file, and the tests also use
        /// them for direct TCP checks.
        /// </summary>
        public const int HttpPort = 19314;
        public const int HttpsPort = 19315;

        /// <summary>
        /// This is the constructor xUnit uses when it shares one fixture across the "Plugin"
        /// collection.
        /// </summary>
        public PluginFixture() : this(null)
        {
        }

        /// <param name="prepare">Runs after the host is set up and before the plug-in starts.</param>
        internal PluginFixture(Action<PluginFixture> prepare)
        {
            // The "N" GUID format gives 32 hex digits without dashes, so every fixture gets its
            // own folder and no run reads another's files.
            WorkDir = Path.Combine(Path.GetTempPath(), "webkds-tests", Guid.NewGuid().ToString("N"));
            SampleDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample");
            // Default settings: HTTPS on with no custom certificate. A prepare callback may call
            // WriteSettings again to overwrite them before the plug-in starts.
            WriteSettings(WorkDir, "True", "");
            // Writes can come from more than one thread, so the log is wrapped in
            // TextWriter.Synchronized, which serializes them.
            Log = new StringWriter();
            Cloud = Program.Start(WorkDir, SampleDir, TextWriter.Synchronized(Log));
            prepare?.Invoke(this);
            Plugin = new WebKDSPlugin();
            // The trailing slash in the base address makes relative paths such as "api/…" resolve
            // under the root.
            Http = new HttpClient { BaseAddress = new Uri($"http://localhost:{HttpPort}/") };
        }

        public string WorkDir { get; }
        public string SampleDir { get; }
        public StringWriter Log { get; }
        public FileCloud Cloud { get; }
        public WebKDSPlugin Plugin { get; }
        public HttpClient Http { get; }
        public HostOperations Host => PluginContext.Operations;

        public string ConfigsDir => PluginContext.Integration.GetConfigsDirectoryPath();
        public string DataDir => PluginContext.Integration.GetDataStorageDirectoryPath();

        /// <summary>The plug-in's settings file, as the example host finds it in its configs folder.</summary>
        public static void WriteSettings(string workDir, string httpsEnabled, string customPfxPath)
        {
            var configsDir = Path.Combine(workDir, "Plugins", "Configs");
            Directory.CreateDirectory(configsDir);
            // Each Replace needs an exact text match, so sample markup written differently leaves
            // that setting unchanged. For example, an empty customPfxPath turns "<value />" into
            // "<value></value>".
            var sample = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample", "Brarovo.Front.Api.WebKDS.dll.config"))
                .Replace(":19214", ":" + HttpPort).Replace(":19215", ":" + HttpsPort)
                .Replace("<setting name=\"HttpsEnabled\" serializeAs=\"String\"><value>True</value>", $"<setting name=\"HttpsEnabled\" serializeAs=\"String\"><value>{httpsEnabled}</value>")
                .Replace("<setting name=\"CustomPfxPath\" serializeAs=\"String\"><value /></setting>", $"<setting name=\"CustomPfxPath\" serializeAs=\"String\"><value>{customPfxPath}</value></setting>");
            File.WriteAllText(Path.Combine(configsDir, "Brarovo.Front.Api.WebKDS.dll.config"), sample);
        }

        /// <summary>A service as the plug-in's web host built it.</summary>
        public T Get<T>()
        {
            // Reads the private instance field "webHost" by reflection. For a type that is not
            // registered, GetService returns null.
            var webHost = (IWebHost)typeof(WebKDSPlugin).GetField("webHost", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Plugin);
            return (T)webHost.Services.GetService(typeof(T));
        }

        /// <summary>Adds (or changes) a sample order in the host; returns its kitchen order.</summary>
        public HostKitchenOrder AddOrder(string sampleFile, Action<JObject> change = null)
        {
            // The change callback edits the raw sample JSON before Program.ReadOrder converts it,
            // so one sample file can serve many variants.
            var json = JObject.Parse(File.ReadAllText(Path.Combine(SampleDir, sampleFile)));
            change?.Invoke(json);
            return Host.AddOrUpdateOrder(Program.ReadOrder(json.ToString()));
        }

        public async Task<JObject> GetJson(string path)
        {
            var response = await Http.GetAsync(path);
            // The status is asserted before parsing, so a failed call reports its status code
            // instead of a JSON parse error.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// A string body is sent as it is, and any other object is serialized with Json.NET.
        /// Passing a client lets a test post with different settings or a different address.
        /// </summary>
        public Task<HttpResponseMessage> Post(string path, object body, HttpClient client = null) =>
            (client ?? Http).PostAsync(path, new StringContent(body is string text ? text : JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));

        /// <summary>The screen's order list, once it satisfies the condition.</summary>
        public async Task<JObject> WaitForScreen(string code, Func<JObject, bool> condition, int attempts = 100)
        {
            // Keeps the last successful response so the timeout message can show how far the
            // screen got.
            JObject screen = null;
            // Up to 100 polls 50 ms apart, about five seconds plus request time. Non-200 answers
            // are simply polled again.
            for (var i = 0; i < attempts; i++)
            {
                var response = await Http.GetAsync("api/screen-orders/" + code);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    screen = JObject.Parse(await response.Content.ReadAsStringAsync());
                    if (condition(screen))
                        return screen;
                }
                await Task.Delay(50);
            }
            throw new TimeoutException($"Screen {code} never got there: {screen}");
        }

        /// <summary>
        /// Returns null when the screen has no "orders" array or no order with that number.
        /// </summary>
        public static JObject Order(JObject screen, int number) =>
            (JObject)screen["orders"]?.FirstOrDefault(o => (int)o["number"] == number);

        /// <summary>
        /// Polls at most 100 times, 50 ms apart. The final assert evaluates the condition once more
        /// and fails with the given description.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, string what)
        {
            for (var i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition(), what);
        }

        public void Dispose()
        {
            Http.Dispose();
            Plugin.Dispose();
        }
    }

    /// <summary>
    /// Every test class in the "Plugin" collection shares one PluginFixture, so they share one
    /// running plug-in and its ports.
    /// </summary>
    [CollectionDefinition("Plugin")]
    public class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }
}
