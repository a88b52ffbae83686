/*
 * Sends cloud API client log messages unchanged to PluginContext.Log, at the same level and with
 * any exception, so client output ends up in the plugin's own log.
 */
using Brarovo.Front.Api.CloudApi.Client;

namespace Brarovo.Front.Api.WebKDS
{
    public class PluginCloudApiLog : ICloudApiClientLog
    {
        public void Info(string message)
        {
            PluginContext.Log.Info(message);
        }

        public void Warn(string message)
        {
            PluginContext.Log.Warn(message);
        }

        public void Error(string message)
        {
            PluginContext.Log.Error(message);
        }

        public void Error(string message, System.Exception exception)
        {
            PluginContext.Log.Error(message, exception);
        }
    }
}
