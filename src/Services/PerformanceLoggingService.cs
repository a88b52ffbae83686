/*
 * Writes CPU and memory readings to the plugin log when ExtendedLogging was on at construction;
 * the flag is read only once.
 */
using Brarovo.Front.Api.WebKDS.Settings;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Brarovo.Front.Api.WebKDS.Services
{
    public class PerformanceLoggingService
    {
        private readonly bool _logPerformance;

        public PerformanceLoggingService(AppSettings appSettings)
        {
            _logPerformance = appSettings.ExtendedLogging;
        }

        /// <summary>
        /// CallerMemberName fills method with the caller's name, which prefixes each line; any
        /// failure is logged as a warning, so callers never see an exception.
        /// </summary>
        public void TryLogPerformance([CallerMemberName] string method = null)
        {
            if (!_logPerformance)
            {
                return;
            }

            try
            {
                // Only the first webkdsScreen process found is measured; if none is found, a
                // warning is logged instead.
                var process = Process.GetProcessesByName("webkdsScreen").FirstOrDefault();
                if (process == null)
                {
                    PluginContext.Log.Warn($"webkdsScreen is not running");
                    return;
                }

                var mem = MemoryStatus.CreateInstance();
                var ramTotal = mem.TotalPhys;

                var ramCounter = new PerformanceCounter("Memory", "Available MBytes");
                var cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                // A % Processor Time counter reads 0 on its first NextValue, so only the second
                // read can carry a measured value.
                PluginContext.Log.Info($"{method} LogPerf:cpu NextValue: {cpuCounter.NextValue()}");
                // The total memory figure is divided by 1024 twice to be shown in Mb, while the
                // working set is printed in bytes.
                PluginContext.Log.Info($"{method} LogPerf:CPU {cpuCounter.NextValue()} / webkdsScreenProcess:{process.WorkingSet64} / totalRAM:{ramTotal/1024/1024}Mb / freeRAM:{ramCounter.NextValue()}Mb");
            }
            catch (Exception e)
            {
                PluginContext.Log.Warn($"{method} Error: {e}");
            }
        }
    }
}
