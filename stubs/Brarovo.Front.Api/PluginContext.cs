// Stand-in for the Front host's PluginContext: the host hands the plug-in its log, folders,
// licences, operations and notifications through these static members. The example host and the
// tests fill them with Initialize.
using System;
using System.IO;

namespace Brarovo.Front.Api
{
    public static class PluginContext
    {
        public static HostLog Log { get; private set; }
        public static HostIntegration Integration { get; private set; }
        public static HostLicensing Licensing { get; private set; }
        public static HostOperations Operations { get; private set; }
        public static HostNotifications Notifications { get; private set; }

        public static void Initialize(HostLog log, HostIntegration integration, HostLicensing licensing)
        {
            Log = log;
            Integration = integration;
            Licensing = licensing;
            Notifications = new HostNotifications();
            Operations = new HostOperations(log, Notifications);
        }
    }

    /// <summary>Host log: written to a text writer (the example host's console or a test buffer).</summary>
    public class HostLog
    {
        private readonly TextWriter _writer;
        private readonly object _sync = new object();

        public HostLog(TextWriter writer)
        {
            _writer = writer;
        }

        public void Info(string message) => Write("INFO", message, null);
        public void Warn(string message) => Write("WARN", message, null);
        public void Error(string message) => Write("ERROR", message, null);
        public void Error(string message, Exception exception) => Write("ERROR", message, exception);

        private void Write(string level, string message, Exception exception)
        {
            lock (_sync)
            {
                _writer.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {message}{(exception == null ? "" : " | " + exception)}");
                _writer.Flush();
            }
        }
    }

    /// <summary>The host's folders for plug-in configuration and data.</summary>
    public class HostIntegration
    {
        private readonly string _configsDirectory;
        private readonly string _dataStorageDirectory;

        public HostIntegration(string configsDirectory, string dataStorageDirectory)
        {
            _configsDirectory = configsDirectory;
            _dataStorageDirectory = dataStorageDirectory;
            Directory.CreateDirectory(configsDirectory);
            Directory.CreateDirectory(dataStorageDirectory);
        }

        public string GetConfigsDirectoryPath() => _configsDirectory;
        public string GetDataStorageDirectoryPath() => _dataStorageDirectory;
    }

    /// <summary>
    /// The host's licence check. This stand-in holds no licence: every module answers false.
    /// </summary>
    public class HostLicensing
    {
        public bool IsEnabled(int moduleId) => false;
    }
}
