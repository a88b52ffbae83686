/*
 * Provides two static caches backed by files: a string list in ResourceData.json and a
 * DiscountData list in DiscountData.json, both in the host's data storage directory. Each static
 * constructor loads its file on first use of the class and falls back to an empty list when the
 * file is absent or holds JSON null. ResourceDataStorage writes its file on every AddData, while
 * DiscountStorage.AddData changes only memory and needs a later Save. Remove on either class
 * changes memory only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.WebKDS.Storage
{
    public class ResourceDataStorage
    {
        private static object lock_obj = new object();
        private static List<string> data { get; set; }
        /// <summary>
        /// Runs once, on the first access to the class. If it throws, every later access to the
        /// type fails under the runtime's type-initializer rules.
        /// </summary>
        static ResourceDataStorage()
        {
            var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "ResourceData.json");
            if (!File.Exists(path))
            {
                data = new List<string>();
                return;
            }
            var json = File.ReadAllText(path);
            data = JsonConvert.DeserializeObject<List<string>>(json);
            if (data == null)
            {
                data = new List<string>();
            }
        }

        public static void AddData(string item)
        {
            lock (lock_obj)
            {
                data.Add(item);
                // Save takes the same lock again. Monitor locks are reentrant, so the nested
                // acquire on this thread does not block.
                Save();
            }
        }

        /// <summary>
        /// Returns the stored string equal to item, or null when it is absent, which makes it a
        /// membership test.
        /// </summary>
        public static string GetData(string item)
        {
            return data.LastOrDefault(x => x == item);
        }

        public static void Save()
        {
            lock (lock_obj)
            {
                var json = JsonConvert.SerializeObject(data);
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "ResourceData.json"), json);
            }
        }

        public static void RemoveAllData()
        {
            // Replaces the list rather than clearing it, then writes an empty JSON array to the
            // file.
            data = new List<string>();

            Save();
        }

        public static void Remove(string Data)
        {
            data.Remove(Data);
        }
        /// <summary>
        /// Hands out the live list itself, which FileDataContext scans during GetSettings.
        /// </summary>
        internal static List<string> GetData()
        {
            return data;
        }
    }

    public static class DiscountStorage
    {
        private static object lock_obj = new object();
        private static List<DiscountData> data { get; set; }

        static DiscountStorage()
        {
            var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "DiscountData.json");
            if (!File.Exists(path))
            {
                data = new List<DiscountData>();
                return;
            }
            var json = File.ReadAllText(path);
            data = JsonConvert.DeserializeObject<List<DiscountData>>(json);
            if (data == null)
            {
                data = new List<DiscountData>();
            }
        }

        /// <summary>
        /// Only the in-memory list changes; call Save to persist the record.
        /// </summary>
        public static void AddData(DiscountData item)
        {
            lock (lock_obj)
            {
                data.Add(item);
            }
        }

        public static void Save()
        {
            lock (lock_obj)
            {
                var json = JsonConvert.SerializeObject(data);
                File.WriteAllText(
                    Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "DiscountData.json"),
                    json);
            }
        }

        public static DiscountData GetData(Guid orderId, Guid id)
        {
            // Matches on order and PaymentTypeId, not on DiscountTypeId. When several records
            // match, the one added most recently wins.
            return data.LastOrDefault(a => a.OrderId == orderId && a.PaymentTypeId == id);
        }

        public static void RemoveAllData()
        {
            data = new List<DiscountData>();

            Save();
        }

        public static void Remove(DiscountData Data)
        {
            // DiscountData does not override equality, so only the same instance, for example one
            // returned by GetData, is removed.
            data.Remove(Data);
        }
    }

    /// <summary>
    /// One discount result per order and payment type, which DiscountStorage serializes to
    /// DiscountData.json.
    /// </summary>
    public class DiscountData
    {
        public Guid OrderId { get; set; }
        public Guid DiscountTypeId { get; set; }
        public decimal ResultSum { get; set; }
        public decimal ResultSumAfterDiscount { get; set; }
        public Guid PaymentTypeId { get; set; }
        public bool Ignore { get; set; }
    }
}
