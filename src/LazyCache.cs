/*
 * Cache that hands out one Lazy wrapper per key, created with a caller-supplied callback. GetValue
 * looks up the key and, when it is absent, tries to store a new Lazy. A thread that loses the race
 * to add it uses the one that was stored. The callback runs only when a caller reads Value, and at
 * most once per stored Lazy.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// Thread safe cache with a delegate callback for cache population.
    /// </summary>
    /// <typeparam name="KeyType">Key for the cache.</typeparam>
    /// <typeparam name="ValueType">Value for the cache.</typeparam>
    public class LazyCache<KeyType, ValueType>
    {
        /// <summary>
        /// Delegate to add an item to the cache.
        /// </summary>
        /// <param name="keyName">Key name.</param>
        /// <returns>Value</returns>
        public delegate ValueType GetValueFunc(KeyType keyName);

        /// <summary>
        /// Ctor
        /// </summary>
        public LazyCache(GetValueFunc callback)
        {
            // Entries are never removed, so every key requested stays cached.
            this.Map = new ConcurrentDictionary<KeyType, Lazy<ValueType>>();
            this.GetValueCallback = callback;
        }

        /// <summary>
        /// Gets callback to populate cache.
        /// </summary>
        protected GetValueFunc GetValueCallback { get; private set; }

        /// <summary>
        /// Gets the map.
        /// </summary>
        protected ConcurrentDictionary<KeyType, Lazy<ValueType>> Map { get; private set; }

        /// <summary>
        /// Get value from cache.  If value does not exist, call create callback.
        /// </summary>
        /// <param name="keyName">Key for cache.</param>
        /// <returns>Value from cache.</returns>
        public Lazy<ValueType> GetValue(KeyType keyName)
        {
            Lazy<ValueType> value = null;
            // A null key makes ConcurrentDictionary throw ArgumentNullException.
            if (!this.Map.TryGetValue(keyName, out value))
            {
                // Create a lazy value that calls the callback on first access.
                value = new Lazy<ValueType>(() => this.GetValueCallback(keyName), LazyThreadSafetyMode.ExecutionAndPublication);
                // Creating a Lazy is cheap and does not run the callback, so a Lazy that loses the
                // race is dropped without side effects. ExecutionAndPublication lets only one
                // thread run the callback, and an exception from the callback is cached and
                // rethrown on later reads.
                if (!this.Map.TryAdd(keyName, value))
                {
                    // Another thread added the value first; use that one.
                    value = this.Map[keyName];
                }
            }

            // The caller must read Value to trigger or get the cached result.
            return value;
        }
    }
}
