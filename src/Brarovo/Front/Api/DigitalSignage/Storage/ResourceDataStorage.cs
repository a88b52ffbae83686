/*
 * Keeps a static list of resource strings in memory and persists it as ResourceData.json in the
 * plugin's data storage directory. The list is loaded once, on first use. Unlike the discount
 * store, AddData saves immediately. FileDataContext reads the live list to decide whether to
 * rewrite a video MIME type.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Brarovo.Front.Api.DigitalSignage.Storage
{
    public class ResourceDataStorage
    {
        private static object lock_obj = new object();

        private static List<string> data { get; set; }

        /// <summary>
        /// A missing file, or content that deserializes to null, yields an empty list.
        /// </summary>
        static ResourceDataStorage()
        {
            var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "ResourceData.json");

            if (!File.Exists(path))
            {
                data = new List<string>();
            }
            else
            {
                data = JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(path));
                if (data == null)
                {
                    data = new List<string>();
                }
            }
        }

        public static void AddData(string item)
        {
            lock (lock_obj)
            {
                data.Add(item);
                // Save takes the same lock again. This works because C# lock is re-entrant on the
                // same thread.
                Save();
            }
        }

        public static string GetData(string item)
        {
            // Returns the matching string, or null when it is not in the list.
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
            // Replaces the list and writes the empty list to disk.
            data = new List<string>();
            Save();
        }
        public static void Remove(string Data)
        {
            data.Remove(Data);
        }

        /// <summary>
        /// Returns the live list itself, not a copy.
        /// </summary>
        internal static List<string> GetData()
        {
            return data;
        }
    }
}
