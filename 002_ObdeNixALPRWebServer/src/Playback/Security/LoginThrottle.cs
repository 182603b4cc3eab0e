/*
 * Tracks login attempts per key under one lock and refuses a key once it has used up its allowance
 * within a window. TryBegin both checks and counts an attempt, and RegisterSuccess forgets the
 * key. A caller that calls TryBegin before the check and RegisterSuccess after a good one
 * therefore needs no failure call; RegisterFailure instead counts a failure after the fact.
 * Entries go away on success or, once the map holds more than 2000 keys, when their window and
 * lock have both run out.
 */
using System;
using System.Collections.Generic;
using ObdeNix.ALPR.WebServer.Playback.Util;

namespace ObdeNix.ALPR.WebServer.Playback.Security
{
    /// <summary>Counts failed logins per key and locks after a limit.</summary>
    public sealed class LoginThrottle
    {
        /// <summary>
        /// Prune runs only when the map grows past this size; below it, stale entries stay until
        /// their key succeeds.
        /// </summary>
        private const int MaxEntries = 2000;
        private readonly IClock _clock;
        private readonly int _maxFailures;
        private readonly TimeSpan _window;
        private readonly TimeSpan _lockDuration;
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();
        private readonly object _gate = new object();

        public LoginThrottle(IClock clock, int maxFailures, TimeSpan window, TimeSpan lockDuration)
        {
            _clock = clock;
            _maxFailures = maxFailures;
            _window = window;
            _lockDuration = lockDuration;
        }

        /// <summary>True while the key is locked; fills in the time left in seconds.</summary>
        public bool IsLocked(string key, out int retryAfterSec)
        {
            retryAfterSec = 0;
            DateTime now = _clock.UtcNow;
            lock (_gate)
            {
                Entry entry;
                if (!_entries.TryGetValue(key, out entry))
                {
                    return false;
                }
                if (entry.LockedUntil > now)
                {
                    // Rounded up, so 90.2 seconds left reports 91, and the value never reads 0
                    // while the key is still locked.
                    retryAfterSec = (int)Math.Ceiling((entry.LockedUntil - now).TotalSeconds);
                    return true;
                }
                return false;
            }
        }

        /// <summary>Atomically checks the lock and charges the attempt before the credential check runs.</summary>
        public bool TryBegin(string key, out int retryAfterSec)
        {
            retryAfterSec = 0;
            DateTime now = _clock.UtcNow;
            lock (_gate)
            {
                if (_entries.Count > MaxEntries)
                {
                    Prune(now);
                }

                Entry entry;
                if (!_entries.TryGetValue(key, out entry))
                {
                    entry = new Entry { WindowStart = now };
                    _entries[key] = entry;
                }

                if (entry.LockedUntil > now)
                {
                    retryAfterSec = (int)Math.Ceiling((entry.LockedUntil - now).TotalSeconds);
                    return false;
                }
                // The window is fixed from its first attempt, not sliding: with a five-minute
                // window, attempts at 10:00 and 10:04 share it, and one at 10:06 starts a new
                // count.
                if (now - entry.WindowStart > _window)
                {
                    entry.Failures = 0;
                    entry.WindowStart = now;
                }
                // With a limit of 5, calls one to five pass and raise Failures to 5. A sixth call
                // in the window sets the lock and reports the full lock duration, and the count
                // starts again from zero.
                if (entry.Failures >= _maxFailures)
                {
                    entry.LockedUntil = now + _lockDuration;
                    entry.Failures = 0;
                    entry.WindowStart = now;
                    retryAfterSec = (int)Math.Ceiling(_lockDuration.TotalSeconds);
                    return false;
                }
                entry.Failures++;
                return true;
            }
        }

        public void RegisterFailure(string key)
        {
            DateTime now = _clock.UtcNow;
            lock (_gate)
            {
                if (_entries.Count > MaxEntries)
                {
                    Prune(now);
                }

                Entry entry;
                if (!_entries.TryGetValue(key, out entry))
                {
                    entry = new Entry { WindowStart = now };
                    _entries[key] = entry;
                }
                if (now - entry.WindowStart > _window)
                {
                    entry.Failures = 0;
                    entry.WindowStart = now;
                }
                entry.Failures++;
                // Here the count rises before the test, so with a limit of 5 the fifth recorded
                // failure sets the lock.
                if (entry.Failures >= _maxFailures)
                {
                    entry.LockedUntil = now + _lockDuration;
                    entry.Failures = 0;
                    entry.WindowStart = now;
                }
            }
        }

        public void RegisterSuccess(string key)
        {
            lock (_gate)
            {
                _entries.Remove(key);
            }
        }

        private void Prune(DateTime now)
        {
            var stale = new List<string>();
            foreach (var pair in _entries)
            {
                // Locked entries are kept even when their window is old, so pruning never lifts a
                // lock early.
                if (pair.Value.LockedUntil <= now && now - pair.Value.WindowStart > _window)
                {
                    stale.Add(pair.Key);
                }
            }
            foreach (var key in stale)
            {
                _entries.Remove(key);
            }
        }

        private sealed class Entry
        {
            public int Failures;
            public DateTime WindowStart;
            public DateTime LockedUntil;
        }
    }
}
