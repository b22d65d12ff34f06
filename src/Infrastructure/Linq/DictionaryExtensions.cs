using System.Collections.Generic;

namespace LanriZa.Infrastructure.Linq
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// The value stored under key, or null when the key is absent.
        /// </summary>
        public static TValue GetDictValueOrNull<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
            where TValue : class
        {
            return dictionary.TryGetValue(key, out var value) ? value : null;
        }
    }
}
