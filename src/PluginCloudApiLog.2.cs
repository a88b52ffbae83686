using System;
using Brarovo.Front.Api.CloudApi.Client;

namespace Brarovo.Front.Api.WebKDS
{
    /// <summary>
    /// Logging bridge: implements Cloud API ICloudApiClientLog interface,
    /// forwards log calls to the plugin's logger
    /// </summary>
    public class PluginCloudApiLog : ICloudApiClientLog
    {
        /// <inheritdoc />
        public void Info(string message) => PluginContext.Log.Info(message);
        
        /// <inheritdoc />
        public void Warn(string message) => PluginContext.Log.Warn(message);
        
        /// <inheritdoc />
        public void Error(string message) => PluginContext.Log.Error(message);
        
        /// <inheritdoc />
        public void Error(string message, Exception exception) => PluginContext.Log.Error(message, exception);
    }
}
