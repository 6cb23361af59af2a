using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace KeyStone.Ioc.Collections.Concurrent
{
    /// <summary>
    /// A thread-safe dictionary holding the container's registrations, built on ConcurrentDictionary.
    /// </summary>
    internal class ObservableConcurrentDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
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

        public void Clear()
        {
            dictionary.Clear();
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return dictionary.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
