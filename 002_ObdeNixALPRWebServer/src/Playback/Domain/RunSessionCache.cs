/*
 * Caches open run sessions by key in an LRU list and hands out counted leases. TryAcquire only
 * reads. Acquire serializes builders per key, runs the open callback outside the table lock, then
 * inserts the session and trims to capacity. A session's handle is disposed only once it is both
 * evicted and has no leases. Eviction is therefore deferred to the final Release.
 */
using System;
using System.Collections.Generic;
using ObdeNix.ALPR.WebServer.Playback.Util;

namespace ObdeNix.ALPR.WebServer.Playback.Domain
{
    /// <summary>
    /// Keeps open run sessions in least-recently-used order. Acquire holds a lease so a concurrent
    /// request cannot evict and dispose a session mid-read. Open-ended sessions also expire after a
    /// fixed time.
    /// </summary>
    public sealed class RunSessionCache
    {
        private readonly Dictionary<string, LinkedListNode<RunSession>> _sessions =
            new Dictionary<string, LinkedListNode<RunSession>>();
        /// <summary>
        /// The head is the most recently used session and the tail is the least, so eviction takes
        /// the tail.
        /// </summary>
        private readonly LinkedList<RunSession> _order = new LinkedList<RunSession>();
        private readonly Dictionary<string, object> _keyLocks = new Dictionary<string, object>();
        private readonly object _sync = new object();

        private readonly int _capacity;
        private readonly IClock _clock;
        private readonly TimeSpan _openEndedTtl;

        public RunSessionCache(int capacity, IClock clock, TimeSpan openEndedTtl)
        {
            _capacity = capacity;
            _clock = clock;
            _openEndedTtl = openEndedTtl;
        }

        public RunLease TryAcquire(string key)
        {
            lock (_sync)
            {
                LinkedListNode<RunSession> node;
                // A stale session is not evicted here. The caller falls through to Acquire, which
                // evicts it and reopens.
                if (!_sessions.TryGetValue(key, out node) || IsStale(node.Value)) return null;

                _order.Remove(node);
                _order.AddFirst(node);
                // Each lease raises the count, and its Dispose lowers it again through Release.
                node.Value.Leases++;
                return new RunLease(this, node.Value);
            }
        }

        /// <summary>One lock per key keeps concurrent openers of the same run serialized.</summary>
        public RunLease Acquire(string key, Func<RunSession> open)
        {
            object keyLock;
            lock (_sync)
            {
                if (!_keyLocks.TryGetValue(key, out keyLock))
                {
                    keyLock = new object();
                    _keyLocks[key] = keyLock;
                }
            }

            // The second caller for a key waits here. It then finds the first caller's session in
            // the table and leases it instead of opening again.
            lock (keyLock)
            {
                lock (_sync)
                {
                    LinkedListNode<RunSession> existing;
                    if (_sessions.TryGetValue(key, out existing))
                    {
                        if (!IsStale(existing.Value))
                        {
                            _order.Remove(existing);
                            _order.AddFirst(existing);
                            existing.Value.Leases++;
                            return new RunLease(this, existing.Value);
                        }
                        // Evicting an expired session that is still leased only marks it. Its
                        // holders keep reading, and the handle is disposed on their last release.
                        Evict(existing);
                    }
                }

                // File IO happens outside the table lock so one camera's hour read cannot stall every
                // other camera's playlist request; the per-key lock keeps same-key openers serialized.
                RunSession session = open();

                lock (_sync)
                {
                    session.Key = key;
                    session.Leases = 1;
                    var node = new LinkedListNode<RunSession>(session);
                    _order.AddFirst(node);
                    _sessions[key] = node;

                    // "Count > 1" keeps the new entry even when capacity is 0. With capacity 2 and
                    // three entries, the tail entry is evicted.
                    while (_sessions.Count > _capacity && _order.Count > 1)
                    {
                        Evict(_order.Last);
                    }
                }

                return new RunLease(this, session);
            }
        }

        internal void Release(RunSession session)
        {
            lock (_sync)
            {
                session.Leases--;
                // This defers disposal for sessions evicted while leased. A session still in the
                // table is never disposed here.
                if (session.Evicted && session.Leases == 0) session.Handle.Dispose();
            }
        }

        private bool IsStale(RunSession session)
        {
            // Only open-ended sessions expire. Closed runs stay until they are pushed out by
            // capacity.
            return session.OpenEnded && _clock.UtcNow - session.OpenedUtc > _openEndedTtl;
        }

        private void Evict(LinkedListNode<RunSession> node)
        {
            _order.Remove(node);
            _sessions.Remove(node.Value.Key);
            node.Value.Evicted = true;
            if (node.Value.Leases == 0) node.Value.Handle.Dispose();
        }
    }
}
