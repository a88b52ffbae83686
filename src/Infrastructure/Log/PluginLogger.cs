/*
 * Passes info and error messages, with or without an exception, unchanged to PluginContext.Log,
 * holding no state of its own.
 */
using System;

namespace Brarovo.Front.Api.WebKDS.Infrastructure.Log
{
    public sealed class PluginLogger
    {
        public void Info(string message)
        {
            PluginContext.Log.Info(message);
        }

        public void Error(string message)
        {
            PluginContext.Log.Error(message);
        }

        public void Error(string message, Exception exc)
        {
            PluginContext.Log.Error(message, exc);
        }
    }
}
