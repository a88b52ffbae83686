/*
 * Keeps a list of strings in memory, loaded from ResourceData.json in the plugin data directory on
 * first use and rewritten in full by Save. AddData persists straight away.
 * FileDataContext.GetSettings reads the whole list and checks whether settings text contains any
 * entry.
 */
using iikoTransport.Utils;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brarovo.Front.Api.WebKDS.Storage
{
    public class ResourceDataStorage
    {
        static ResourceDataStorage()
        {
            string path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "ResourceData.json");
            if (!File.Exists(path))
            {
                data = new List<string>();
                return;
            }

            data = JsonConvert.DeserializeObject<List<string>>(
                File.ReadAllText(path)
            );

            if (data == null)
            {
                data = new List<string>();
            }
        }

        static object lock_obj = new object();

        private static List<string> data { get; set; }

        public static void AddData(string item)
        {
            lock (lock_obj)
            {
                data.Add(item);
                // Save takes lock_obj again on the same thread. C# lock is reentrant, so this does
                // not deadlock.
                Save();
            }
        }

        /// <summary>
        /// Returns the stored string itself when present and null otherwise, so callers can use it
        /// as a membership test.
        /// </summary>
        public static string GetData(string item)
        {
            return data.LastOrDefault(x => x == item);
        }

        public static void Save()
        {
            lock (lock_obj)
            {
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "ResourceData.json"), JsonConvert.SerializeObject(data));
            }
        }

        public static void RemoveAllData()
        {
            data = new List<string>();

            Save();
        }

        public static void Remove(string Data)
        {
            data.Remove(Data);
        }

        /// <summary>
        /// Hands out the live list rather than a copy, so the caller sees later additions and
        /// removals.
        /// </summary>
        internal static List<string> GetData()
        {
            return data;
        }
    }
}
