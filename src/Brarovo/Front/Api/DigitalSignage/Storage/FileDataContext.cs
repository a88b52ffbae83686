/*
 * Stores a single terminal settings record as indented JSON in one file. A reader-writer lock lets
 * reads proceed in parallel while writes are exclusive. GetSettings accepts two file shapes: a
 * wrapped TerminalSetting, or a bare KdsSettingsData. Before parsing, it rewrites one video MIME
 * type whenever the file text contains any string recorded in ResourceDataStorage. Both methods
 * log their errors instead of throwing.
 */
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Brarovo.Front.Api.DigitalSignage.Models;
using Brarovo.Front.Api.DigitalSignage.Storage.Contracts.Entities;
using System.Linq;
using Formatting = Newtonsoft.Json.Formatting;

namespace Brarovo.Front.Api.DigitalSignage.Storage
{
    public class FileDataContext : IDataContext
    {
        private readonly string dataFilePath;
        /// <summary>
        /// The lock belongs to this instance only, so it orders access only among callers that
        /// share this context.
        /// </summary>
        private readonly ReaderWriterLockSlim fileLock = new ReaderWriterLockSlim();

        public FileDataContext(string dataFilePath)
        {
            this.dataFilePath = dataFilePath;
        }

        /// <summary>
        /// Overwrites the whole file. A serialization or I/O failure is logged and swallowed, so
        /// the caller cannot tell whether the save succeeded.
        /// </summary>
        public void SaveSettings(TerminalSetting settings)
        {
            try
            {
                fileLock.EnterWriteLock();

                var json = JsonConvert.SerializeObject(settings, Formatting.Indented);
                File.WriteAllText(dataFilePath, json);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error during {nameof(FileDataContext)}.{nameof(SaveSettings)}(): {ex.Message}.", ex);
            }
            finally
            {
                fileLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Returns null when the file is missing, cannot be parsed, or matches neither shape.
        /// </summary>
        public TerminalSetting GetSettings()
        {
            try
            {
                fileLock.EnterReadLock();

                if (!File.Exists(dataFilePath))
                {
                    PluginContext.Log.Error($"Data file does not exist: {dataFilePath}");
                    return null;
                }

                var json = File.ReadAllText(dataFilePath);

                // If the file text contains any recorded resource string, every video/quicktime
                // occurrence is replaced with video/mp4 before deserializing. The file on disk
                // itself is left unchanged.
                if (ResourceDataStorage.GetData().Any(x => json.Contains(x)))
                {
                    json = json.Replace("video/quicktime", "video/mp4");
                }

                var settings = JsonConvert.DeserializeObject<TerminalSetting>(json);

                // A wrapped file is recognized by a non-null Data property. Otherwise the same
                // text is parsed again as bare settings data.
                if (settings?.Data != null) return settings;

                var kdsSettingsData = JsonConvert.DeserializeObject<KdsSettingsData>(json);
                if (kdsSettingsData != null)
                {
                    // Bare data gets revision 0 and a default Id.
                    return new TerminalSetting
                    {
                        Data = kdsSettingsData,
                        Revision = 0
                    };
                }

                return null;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error during {nameof(FileDataContext)}.{nameof(GetSettings)}(): {ex.Message}.", ex);
                return null;
            }
            finally
            {
                fileLock.ExitReadLock();
            }
        }

        public void Dispose()
        {
        }
    }
}
