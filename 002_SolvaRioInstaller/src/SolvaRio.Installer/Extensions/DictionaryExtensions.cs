/*
 * Copies every entry of values into self, overwriting existing keys so the incoming value wins; a
 * null values leaves self unchanged.
 */
using System.Collections.Generic;

namespace SolvaRio.Installer
{
    public static class DictionaryExtensions
    {
        public static void Merge<TKey, TValue>(this Dictionary<TKey, TValue> self, IReadOnlyDictionary<TKey, TValue>? values)
        {
            if (values != null)
                foreach (var kv in values)
                    self[kv.Key] = kv.Value;
        }
    }
}
