using System;
using System.Collections.Generic;

namespace torneTec.Visualization.Layouter
{
    /// <summary>
    /// Class for storage key value pair in instrument container.
    /// </summary>
    /// <typeparam name="TKey"></typeparam>
    /// <typeparam name="TValue"></typeparam>
    [Serializable]
    internal class Multimap<TKey, TValue>
    {
        /// <summary>
        /// Key value pair, key = instrument core order index, value, lis of instrument cores.
        /// </summary>
        private Dictionary<TKey, List<TValue>> data;

        /// <summary>
        /// Instantiation.
        /// </summary>
        public Multimap()
        {
            // Each key holds a list, so several values can share one key.
            data = new Dictionary<TKey, List<TValue>>();
        }

        /// <summary>
        /// Collection of items (key value pairs).
        /// </summary>
        public List<TValue> Values
        {
            get
            {
                var retValues = new List<TValue>();
                // Builds a new flat list on each call. The order follows Dictionary enumeration,
                // not key order.
                foreach (var t in data.Values)
                {
                    retValues.AddRange(t);
                }

                return retValues;
            }
        }

        /// <summary>
        /// Help method for add new item.
        /// </summary>
        /// <param name="key">Key is index number.</param>
        /// <param name="value">Instrument core.</param>
        public void Add(TKey key, TValue value)
        {
            // Appends without checking, so the same value can appear twice under one key.
            if (data.ContainsKey(key))
            {
                data.TryGetValue(key, out List<TValue> currentValList);
                currentValList?.Add(value);
            }
            else
            {
                data.Add(key, new List<TValue> { value });
            }
        }

        /// <summary>
        /// Clear all kay value pairs.
        /// </summary>
        public void Clear()
        {
            data.Clear();
        }

        /// <summary>
        /// Get value from dictionary.
        /// </summary>
        /// <param name="key">Dictionary key.</param>
        /// <returns>Corresponding value.</returns>
        public List<TValue> GetValues(TKey key)
        {
            // Returns the stored list itself, so changes to it change the map. A missing key gives
            // null.
            List<TValue> list = null;
            if (data.ContainsKey(key))
            {
                data.TryGetValue(key, out list);
            }

            return list;
        }

        /// <summary>
        /// Remove instrument core by given key.
        /// </summary>
        /// <param name="key">Instrument core key.</param>
        /// <returns>If is removed true, otherwise false.</returns>
        public bool Remove(TKey key)
        {
            // Removes the key together with all its values.
            return data.Remove(key);
        }

        /// <summary>
        /// Update instrument core.
        /// </summary>
        /// <param name="oldKey">Instrument interval before changing.</param>
        /// <param name="newKey">New interval.</param>
        /// <param name="value">Item, instrument core.</param>
        public void Update(TKey oldKey, TKey newKey, TValue value)
        {
            // Only the first occurrence is removed, and an emptied list stays under the old key.
            // The value is added under the new key even if it was not under the old one.
            if (data.ContainsKey(oldKey))
            {
                data.TryGetValue(oldKey, out List<TValue> currentValList);
                currentValList?.Remove(value);
            }

            Add(newKey, value);
        }
    }
}
