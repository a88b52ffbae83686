using System;
using System.IO;
using Brarovo.Front.Api;

namespace Brarovo.Front.Api.WebKDS.Tests
{
    /// <summary>Sets the host stand-in's context to fresh folders, as the example host does.</summary>
    internal static class TestHost
    {
        public static string NewContext()
        {
            var dir = Path.Combine(Path.GetTempPath(), "webkds-tests", Guid.NewGuid().ToString("N"));
            PluginContext.Initialize(new HostLog(TextWriter.Null), new HostIntegration(Path.Combine(dir, "configs"), Path.Combine(dir, "data")), new HostLicensing());
            return PluginContext.Integration.GetDataStorageDirectoryPath();
        }
    }
}
