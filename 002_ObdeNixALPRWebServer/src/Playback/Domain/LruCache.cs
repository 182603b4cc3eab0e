using System;
using System.Collections.Generic;

namespace ObdeNix.ALPR.WebServer.Playback.Domain
{
    // A byte-capped, thread-safe least-recently-used cache. Entries carry their own
    // weight because the things it holds can differ in size by orders of magnitude,
    // and a flat entry count would be wrong for some of them.
    //
    // Every method takes the lock, so there is no separate synchronised wrapper.
    public sealed class LruCache<TKey, TValue>
    {
        private readonly long _capacity;
        private readonly Func<TValue, long> _weigh;
        private readonly Action<TValue> _onEvict;
        private long _size;

        private readonly Dictionary<TKey, LinkedListNode<Entry>> _map = new Dictionary<TKey, LinkedListNode<Entry>>();
        private readonly LinkedList<Entry> _order = new LinkedList<Entry>();
        private readonly object _gate = new object();

        public LruCache(long capacity, Func<TValue, long> weigh, Action<TValue> onEvict)
        {
            _capacity = capacity;
            _weigh = weigh;
            _onEvict = onEvict;
        }

        /// <summary>
        /// Count and Size take the lock so readers never see a half-updated pair.
        /// </summary>
        public int Count { get { lock (_gate) return _map.Count; } }
        public long Size { get { lock (_gate) return _size; } }

        public bool TryGet(TKey key, out TValue value)
        {
            lock (_gate)
            {
                LinkedListNode<Entry> node;
                if (!_map.TryGetValue(key, out node))
                {
                    value = default(TValue);
                    return false;
                }
                // Moving the hit to the front makes the list tail the least recently used entry.
                _order.Remove(node);
                _order.AddFirst(node);
                value = node.Value.Value;
                return true;
            }
        }

        public void Set(TKey key, TValue value)
        {
            lock (_gate)
            {
                LinkedListNode<Entry> existing;
                if (_map.TryGetValue(key, out existing))
                {
                    _order.Remove(existing);
                    _map.Remove(key);
                    _size -= existing.Value.Weight;
                    // A replaced value is passed to onEvict just like an evicted one, so owned
                    // resources are released.
                    _onEvict(existing.Value.Value);
                }

                // The weigher runs under the lock and should be cheap; a zero weight lets an entry
                // stay without using capacity.
                var entry = new Entry { Key = key, Value = value, Weight = _weigh(value) };
                var node = new LinkedListNode<Entry>(entry);
                _order.AddFirst(node);
                _map[key] = node;
                _size += entry.Weight;

                // The `_order.Count > 1` guard matters: a single value larger than the
                // whole capacity is still cached, at the cost of letting the cache exceed
                // its stated bound until something else arrives. Without it, every insert
                // of such a value would evict straight back out and cause a miss on every
                // subsequent lookup.
                while (_size > _capacity && _order.Count > 1)
                {
                    LinkedListNode<Entry> last = _order.Last;
                    _order.RemoveLast();
                    _map.Remove(last.Value.Key);
                    _size -= last.Value.Weight;
                    _onEvict(last.Value.Value);
                }
            }
        }

        public bool Remove(TKey key)
        {
            lock (_gate)
            {
                LinkedListNode<Entry> node;
                if (!_map.TryGetValue(key, out node)) return false;
                // Removal does not call onEvict; the caller keeps ownership of the removed value.
                _order.Remove(node);
                _map.Remove(key);
                _size -= node.Value.Weight;
                return true;
            }
        }

        private sealed class Entry
        {
            public TKey Key;
            public TValue Value;
            public long Weight;
        }
    }
}
