/*
 * Keeps one object of type T in memory, backed by a JSON file in the integration's data storage
 * directory. The constructor loads the file or starts from a new T, then writes it back at once.
 * SetData and changes made through the object GetData returns reach disk only when Save is called.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace Brarovo.Front.Api.WebKDS.Storage
{
    public class Storage<T> where T : class, new()
    {
        private string filename;
        private T data;
        private object lock_obj = new Object();

        public Storage(string filename)
        {
            this.filename = filename;
            var filepath = Path.Combine(
            PluginContext.Integration.GetDataStorageDirectoryPath(),
            filename);
            if (File.Exists(filepath) == false)
            {
                data = new T();
            }
            else
            {
                data = JsonConvert.DeserializeObject<T>(File.ReadAllText(filepath));
                // A file holding the JSON literal null deserializes to null, so a fresh T replaces
                // it.
                if (data == null)
                {
                    data = new T();
                }
            }

            Save();
        }

        public void Save()
        {
            lock (lock_obj)
            {
                File.WriteAllText(Path.Combine(
                    PluginContext.Integration.GetDataStorageDirectoryPath(),
                    filename
                    ), JsonConvert.SerializeObject(data));
            }
        }

        public void RemoveAllData()
        {
            data = new T();
            Save();
        }

        public T GetData()
        {
            return data;
        }

        public void SetData(T newData)
        {
            // Replaces the in-memory object without writing; call Save to persist it.
            data = newData;
        }
    }
}
