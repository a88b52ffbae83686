/*
 * Keeps discount records in a static in-memory list, persisted as DiscountData.json in the
 * plugin's data storage directory. The list is loaded once when the class is first used. Records
 * are then added, looked up by order and payment type, removed, or cleared. Only Save and
 * RemoveAllData write to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.DigitalSignage.Storage
{
    public static class DiscountStorage
    {
        private static object lock_obj = new object();

        private static List<DiscountData> data { get; set; }

        /// <summary>
        /// A missing file, or a file whose JSON deserializes to null, both start with an empty
        /// list. Invalid JSON throws out of this static constructor.
        /// </summary>
        static DiscountStorage()
        {
            var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "DiscountData.json");

            if (!File.Exists(path))
            {
                data = new List<DiscountData>();
            }
            else
            {
                data = JsonConvert.DeserializeObject<List<DiscountData>>(File.ReadAllText(path));
                if (data == null)
                {
                    data = new List<DiscountData>();
                }
            }
        }

        /// <summary>
        /// The lock guards only the in-memory add. Nothing reaches disk until Save is called.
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
                // Overwrites the whole file with the current list.
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "DiscountData.json"), JsonConvert.SerializeObject(data));
            }
        }

        public static DiscountData GetData(Guid orderId, Guid id)
        {
            // If several records match, the last one added wins. Returns null when nothing
            // matches.
            return data.LastOrDefault(a=> a.OrderId == orderId && a.PaymentTypeId == id);
        }

        /// <summary>
        /// Replaces the list with an empty one and immediately writes the empty list to disk.
        /// </summary>
        public static void RemoveAllData()
        {
            data = new List<DiscountData>();
            Save();
        }

        public static void Remove(DiscountData Data)
        {
            data.Remove(Data);
        }
    }

    /// <summary>
    /// One discount result for an order and payment type: the sum before and after the discount,
    /// plus an Ignore flag.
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
