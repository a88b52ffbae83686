using System.Collections.Concurrent;

namespace Brarovo.Front.Api.WebKDS
{
    public static class ConcurrentDictionaryExtensions
    {
        /// <summary>Sets the value of the key, adding the key when it is missing.</summary>
        public static void AddOrUpdate<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            dictionary[key] = value;
        }
    }
}
