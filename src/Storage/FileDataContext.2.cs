/*
 * Stores a terminal's settings as a single JSON file. A reader-writer lock lets reads overlap
 * while a write excludes everything else. SaveSettings always writes the TerminalSetting shape,
 * indented. GetSettings accepts three stored shapes and tries them in order: a TerminalSetting
 * with Data, a transport API response converted through SettingsService, and a bare
 * KdsSettingsData given revision 0. Failures in either method are logged rather than thrown, and
 * GetSettings then returns null.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Brarovo.Front.Api.WebKDS.Models;
using Brarovo.Front.Api.WebKDS.Services;
using Brarovo.Front.Api.WebKDS.Storage.Contracts.Entities;

namespace Brarovo.Front.Api.WebKDS.Storage
{
    public class FileDataContext: IDataContext
    {
        private readonly string dataFilePath;
        private readonly ReaderWriterLockSlim fileLock = new ReaderWriterLockSlim();

        public FileDataContext(string dataFilePath)
        {
            this.dataFilePath = dataFilePath;
        }

        #region Implementation of IDataContext

        public void SaveSettings(TerminalSetting settings)
        {
            try
            {
                fileLock.EnterWriteLock();
                string settingsJson = JsonConvert.SerializeObject(settings, Formatting.Indented);
                // Replaces the whole file contents; nothing is merged with what was there before.
                File.WriteAllText(dataFilePath, settingsJson);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Error during FileDataContext.SaveSettings(): " + e.Message + ".", e);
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
				if (!File.Exists(dataFilePath))
				{
					PluginContext.Log.Info("Data file does not exist: " + dataFilePath);
					return null;
				}
				string contents = File.ReadAllText(dataFilePath);
				// If the text contains any string recorded by ResourceDataStorage, every
				// "video/quicktime" in it becomes "video/mp4" before parsing. The change is made
				// only in memory; the file itself is not rewritten.
				if (ResourceDataStorage.GetData().Any(x => contents.Contains(x)))
				{
					contents = contents.Replace("video/quicktime", "video/mp4");
				}
				TerminalSetting storedSetting = JsonConvert.DeserializeObject<TerminalSetting>(contents);
				// A TerminalSetting whose Data is null does not count as this shape, so the same
				// text is parsed again as the next shape.
				if (storedSetting?.Data != null)
				{
					return storedSetting;
				}

				// Newtonsoft ignores unknown members by default, so this deserialization succeeds
				// for almost any object. IsTransportSettingsPayload decides whether the result
				// really is a transport response.
				TransportApiResponse transportSettings = JsonConvert.DeserializeObject<TransportApiResponse>(contents);
				if (IsTransportSettingsPayload(transportSettings))
				{
					return new TerminalSetting
					{
						Data = SettingsService.ConvertToKdsSettings(transportSettings),
						Revision = transportSettings.Revision
					};
				}

				// Any JSON object gives a non-null instance here even when no fields match. Every
				// object not recognised above is therefore taken as legacy settings with revision
				// 0.
				KdsSettingsData legacySettings = JsonConvert.DeserializeObject<KdsSettingsData>(contents);
				if (legacySettings != null)
				{
					return new TerminalSetting
					{
						Data = legacySettings,
						Revision = 0
					};
				}

				return null;
			}
			catch (Exception e)
			{
				PluginContext.Log.Error("Error during FileDataContext.GetSettings(): " + e.Message + ".", e);
				return null;
			}
			finally
			{
				fileLock.ExitReadLock();
			}
		}

		#endregion

        #region Implementation of IDisposable

        public void Dispose()
        {
        }

        #endregion

        /// <summary>
        /// One set marker is enough: {"revision": 5} alone qualifies. An object whose fields are
        /// all default or empty, such as {}, does not.
        /// </summary>
        private static bool IsTransportSettingsPayload(TransportApiResponse response)
        {
            if (response == null)
            {
                return false;
            }

            if (response.Terminal != null
                || response.CookModeEnabled.HasValue
                || response.BalancerMaxOrderLifetimeMinutes.HasValue
                || response.BalancerFinishedRetentionMinutes.HasValue
                || response.Screens?.Count > 0
                || response.Roles?.Count > 0
                || response.Queues?.Count > 0
                || response.QueueTypes?.Count > 0
                || response.QueueGroups?.Count > 0
                || response.Revision != 0)
            {
                return true;
            }

            return false;
        }
    }
}
