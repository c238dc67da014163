/*
 * Maps keys to values through weak references, so cached values can still be garbage collected.
 * The setter stores a new weak reference. The getter returns the target, or null or default when
 * the key is absent or its target has been collected. Entries whose targets are dead are swept out
 * only when a read hits one of them.
 */
using System;
using System.Collections.Generic;

namespace TorneTor.Tray.Utils
{
    internal class WeakReferenceCache<TKey, TValue> where TValue : class
    {
        private readonly Dictionary<TKey, WeakReference<TValue>> _cache = new Dictionary<TKey, WeakReference<TValue>>();

        public int Count
        {
            // Includes entries whose targets are already collected, until a sweep removes them.
            get { return _cache.Count; }
        }

        private void CleanUp()
        {
            List<TKey> cleanUpList = new List<TKey>();

            foreach (KeyValuePair<TKey, WeakReference<TValue>> entry in _cache)
            {
                // The target itself is not needed, only whether it is still alive.
                if (!entry.Value.TryGetTarget(out _))
                {
                    cleanUpList.Add(entry.Key);
                }
            }

            foreach (TKey toCleanUp in cleanUpList)
            {
                _cache.Remove(toCleanUp);
            }
        }

        public TValue this[TKey index]
        {
            get
            {
                return GetValue(index);
            }
            set
            {
                // A null value is ignored, so any earlier entry for the key stays in place.
                if (value != null)
                {
                    _cache[index] = new WeakReference<TValue>(value);
                }
            }
        }

        private TValue GetValue(TKey index)
        {
            TValue cachedValue = default;

            if (_cache.TryGetValue(index, out WeakReference<TValue> value))
            {
                if (!value.TryGetTarget(out cachedValue))
                {
                    // One dead hit sweeps every dead entry, not just this key. The method still
                    // returns default.
                    CleanUp();
                }
            }

            return cachedValue;
        }
    }
}
