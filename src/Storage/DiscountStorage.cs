/*
 * Keeps discount records, each tied to an order and a payment type, in an in-memory list. The list
 * is loaded once from DiscountData.json in the plugin data storage directory when the class is
 * first used, and Save writes the whole list back. AddData appends under a shared lock but does
 * not write the file, so callers must call Save to keep their changes. GetData returns the latest
 * record that matches both an order and a payment type.
 */
using iikoTransport.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Brarovo.Front.Api.WebKDS.Storage
{
    public static class DiscountStorage
    {
        /// <summary>
        /// A missing file, or content that deserializes to null, leaves an empty list, so data is
        /// never null after initialization.
        /// </summary>
        static DiscountStorage()
        {
            string path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "DiscountData.json");
            if (!File.Exists(path))
            {
                data = new List<DiscountData>();
                return;
            }

            data = JsonConvert.DeserializeObject<List<DiscountData>>(
                File.ReadAllText(path)
            );

            if (data == null)
            {
                data = new List<DiscountData>();
            }
        }

        static object lock_obj = new object();

        private static List<DiscountData> data { get; set; }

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
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "DiscountData.json"), JsonConvert.SerializeObject(data));
            }
        }

        public static DiscountData GetData(Guid orderId , Guid id)
        {
            // LastOrDefault makes the most recently added duplicate win. The match uses
            // PaymentTypeId, not DiscountTypeId, and the result is null when nothing matches.
            DiscountData result = data.LastOrDefault(a => a.OrderId == orderId && a.PaymentTypeId == id);

            return result;
        }

        /// <summary>
        /// Swaps in a fresh list and then overwrites the file, so afterwards the file holds an
        /// empty JSON array.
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

    public class DiscountData
    {
        public Guid OrderId { get; set; }

        public Guid DiscountTypeId { get; set; }

        public decimal ResultSum { get; set; }

        public decimal ResultSumAfterDiscount { get; set; }

        public Guid PaymentTypeId { get; set; }

        public bool Ignore { get; set; }

        public DiscountData() { }
    }
}
