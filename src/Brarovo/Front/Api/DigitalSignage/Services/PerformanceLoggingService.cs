/*
 * Writes a one-line snapshot of CPU and memory figures to the plugin log when the LogPerformance
 * setting is on. The flag is read once in the constructor, so later changes to AppSettings do not
 * affect an existing instance. TryLogPerformance checks the flag, looks up the webkdsScreen
 * process, reads performance counters and logs them. Any exception inside the try block is logged
 * as a warning instead of reaching the caller.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Brarovo.Front.Api.DigitalSignage.Settings;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
    /// <summary>
    /// Логирует метрики производительности (CPU, RAM) для отладки и мониторинга.
    /// Включается через AppSettings.LogPerformance.
    /// </summary>
    public class PerformanceLoggingService
    {
        private readonly bool _logPerformance;

        public PerformanceLoggingService(AppSettings appSettings)
        {
            _logPerformance = appSettings.LogPerformance;
        }

        /// <summary>
        /// Пишет в лог текущие метрики производительности, если LogPerformance = true.
        /// </summary>
        public void TryLogPerformance([CallerMemberName] string method = null)
        {
            // method is filled with the calling member's name through CallerMemberName unless the
            // caller passes a value, and it prefixes every log line below.
            if (!_logPerformance) return;

            try
            {
                // If no process has this name, a warning is logged and nothing else is done;
                // otherwise only the first one found is reported.
                Process[] processes = Process.GetProcessesByName("webkdsScreen");
                if (processes == null || processes.Length == 0)
                {
                    PluginContext.Log.Warn("webkdsScreen is not running");
                    return;
                }

                ulong totalRAM = MemoryStatus.CreateInstance().TotalPhys;
                PerformanceCounter freeRAM = new PerformanceCounter("Memory", "Available MBytes");
                // Both counters are created anew on each call, so their readings are not carried
                // over from a previous call.
                PerformanceCounter cpuTimeOnApp = new PerformanceCounter("Processor", "% Processor Time", "_Total");

                PluginContext.Log.Info($"{method} LogPerf:cpu NextValue: {cpuTimeOnApp.NextValue()}");

                // The working set is logged in bytes, while totalRAM is divided by 1024 twice; for
                // example, a TotalPhys of 8589934592 is logged as 8192Mb.
                PluginContext.Log.Info($"{method} LogPerf:CPU {cpuTimeOnApp} / webkdsScreenProcess:{processes[0].WorkingSet64} / totalRAM:{totalRAM / 1024 / 1024}Mb / freeRAM:{freeRAM.NextValue()}Mb");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn($"{method} Error: {ex}");
            }
        }
    }
}
