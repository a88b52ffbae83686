/*
 * Stores terminal settings as indented JSON in one file and reads them back, accepting three
 * shapes of stored content. SaveSettings overwrites the file under a write lock. GetSettings reads
 * it under a read lock and tries, in order, a TerminalSetting wrapper, then a transport response
 * converted through SettingsService, then a bare KdsSettingsData. A missing file or any exception
 * is logged and gives null, so callers must handle null. The lock belongs to each instance, so it
 * orders only calls made on the same object.
 */
using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Brarovo.Front.Api.WebKDS.Services;
using Brarovo.Front.Api.WebKDS.Storage.Contracts.Entities;
using File = System.IO.File;
using Formatting = Newtonsoft.Json.Formatting;

namespace Brarovo.Front.Api.WebKDS.Storage
{
    public class FileDataContext : IDataContext
    {
        private readonly string dataFilePath;
        /// <summary>
        /// Lets GetSettings calls read at the same time while SaveSettings holds exclusive access.
        /// </summary>
        private readonly ReaderWriterLockSlim fileLock = new ReaderWriterLockSlim();

        public FileDataContext(string dataFilePath)
        {
            this.dataFilePath = dataFilePath;
        }

        public void SaveSettings(TerminalSetting settings)
        {
            try
            {
                fileLock.EnterWriteLock();

                var data = JsonConvert.SerializeObject(settings, Formatting.Indented);
                File.WriteAllText(dataFilePath, data);
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed, so the caller gets no signal that the
                // save failed.
                PluginContext.Log.Error($"Error during FileDataContext.SaveSettings(): {e.Message}.", e);
            }
            finally
            {
                fileLock.ExitWriteLock();
            }
        }

        public TerminalSetting GetSettings()
        {
            try
            {
                fileLock.EnterReadLock();

                // A missing file is logged at Info level, not as an error, and returns null.
                if (!File.Exists(dataFilePath))
                {
                    PluginContext.Log.Info($"Data file does not exist: {dataFilePath}");
                    return null;
                }

                var data = File.ReadAllText(dataFilePath);

                // When the raw text contains any string registered in ResourceDataStorage, every
                // quicktime MIME type in it is rewritten to mp4 before parsing. With an empty
                // resource list the text is parsed unchanged.
                if (ResourceDataStorage.GetData().Any(x => data.Contains(x)))
                {
                    data = data.Replace("video/quicktime", "video/mp4");
                }

                // A wrapper whose Data is populated is returned as stored, keeping its own
                // Revision.
                var settings = JsonConvert.DeserializeObject<TerminalSetting>(data);
                if (settings?.Data != null)
                {
                    return settings;
                }

                // The same text is parsed again as a transport response. It counts only if
                // IsTransportSettingsPayload finds some field set, because an unrelated JSON
                // object still deserializes into an all-default instance.
                var transportResponse = JsonConvert.DeserializeObject<Models.TransportApiResponse>(data);
                if (IsTransportSettingsPayload(transportResponse))
                {
                    return new TerminalSetting
                    {
                        Data = SettingsService.ConvertToKdsSettings(transportResponse!),
                        Revision = transportResponse!.Revision
                    };
                }

                // A stored object that matched neither earlier shape still yields settings here,
                // with Revision 0.
                var kdsSettingsData = JsonConvert.DeserializeObject<Models.KdsSettingsData>(data);
                if (kdsSettingsData != null)
                {
                    return new TerminalSetting { Data = kdsSettingsData, Revision = 0 };
                }

                return null;
            }
            catch (Exception e)
            {
                // Malformed JSON and read failures end here and return null, the same result as a
                // missing file.
                PluginContext.Log.Error($"Error during FileDataContext.GetSettings(): {e.Message}.", e);
                return null;
            }
            finally
            {
                fileLock.ExitReadLock();
            }
        }

        /// <summary>
        /// True when at least one listed field carries a value: a non-null Terminal, a nullable
        /// setting with a value, a nonzero Revision or a non-empty collection. For example, a
        /// payload whose only populated field is Revision = 3 qualifies, while one with only empty
        /// Screens and Roles lists does not.
        /// </summary>
        private static bool IsTransportSettingsPayload(Models.TransportApiResponse response)
        {
            return response is not null
                && (response.Terminal is not null
                    || response.CookModeEnabled.HasValue
                    || response.BalancerMaxOrderLifetimeMinutes.HasValue
                    || response.BalancerFinishedRetentionMinutes.HasValue
                    || response.Revision != 0
                    || (response.Screens?.Count ?? 0) > 0
                    || (response.Roles?.Count ?? 0) > 0
                    || (response.Queues?.Count ?? 0) > 0
                    || (response.QueueTypes?.Count ?? 0) > 0
                    || (response.QueueGroups?.Count ?? 0) > 0
                    || (response.Headers?.Count ?? 0) > 0);
        }

        public void Dispose()
        {
        }
    }
}
