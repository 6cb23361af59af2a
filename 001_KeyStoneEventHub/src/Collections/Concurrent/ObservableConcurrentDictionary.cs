using System.Collections.Concurrent;
using System.Collections.Generic;

namespace KeyStone.EventHub.Collections.Concurrent
{
    /// <summary>
    /// A thread-safe dictionary holding the hub's events, built on ConcurrentDictionary.
    /// </summary>
    internal class ObservableConcurrentDictionary<TKey, TValue>
    {
        private readonly ConcurrentDictionary<TKey, TValue> dictionary = new ConcurrentDictionary<TKey, TValue>();

        public TValue this[TKey key]
        {
            get { return dictionary[key]; }
        }

        public bool ContainsKey(TKey key)
        {
            return dictionary.ContainsKey(key);
        }

        /// <summary>
        /// Adds the pair, throwing ArgumentException when the key already exists.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            ((IDictionary<TKey, TValue>)dictionary).Add(key, value);
        }

        public bool Remove(TKey key)
        {
            TValue removed;
            return dictionary.TryRemove(key, out removed);
        }

        public void Clear()
        {
            dictionary.Clear();
        }
    }
}
