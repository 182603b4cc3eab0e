using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Threading;
using ObdeNix.ALPR.WebServer.Playback.Contracts;
using ObdeNix.ALPR.WebServer.Playback.Util;

namespace ObdeNix.ALPR.WebServer.Playback.Domain
{
    public sealed class SegmentService
    {
        private readonly IPlaybackMedia _media;
        private readonly LruCache<string, byte[]> _cache;
        private readonly TimeSpan _flightWait;

        /// <summary>
        /// Followers wait at most ten seconds for a concurrent build by default.
        /// </summary>
        public SegmentService(IPlaybackMedia media, LruCache<string, byte[]> cache)
            : this(media, cache, TimeSpan.FromSeconds(10))
        {
        }

        public SegmentService(IPlaybackMedia media, LruCache<string, byte[]> cache, TimeSpan flightWait)
        {
            _media = media;
            _cache = cache;
            _flightWait = flightWait;
        }

        private readonly Dictionary<string, Flight> _flights = new Dictionary<string, Flight>();
        private readonly object _flightGate = new object();

        // A non-zero value after a request has finished means a build was not unregistered.
        internal int InFlightCount { get { lock (_flightGate) return _flights.Count; } }

        public byte[] GetInit(RunSession session, string quality)
        {
            return GetOrBuild(KeyPrefix(session, quality) + "init", () => _media.BuildInit(session.Handle, quality));
        }

        public byte[] GetSegment(RunSession session, int index, string quality)
        {
            string key = KeyPrefix(session, quality) + index.ToString(CultureInfo.InvariantCulture);
            return GetOrBuild(key, () => _media.BuildSegment(session.Handle, index, quality));
        }

        /// <summary>Open-ended runs version their keys on open time so reopened geometry never reuses stale bytes.</summary>
        private static string KeyPrefix(RunSession session, string quality)
        {
            string prefix = session.Key + "|" + quality + "|";
            // Open-ended prefix example: "5|20240315103000|720p|638461234567890000|".
            if (session.OpenEnded) prefix += session.OpenedUtc.Ticks.ToString(CultureInfo.InvariantCulture) + "|";
            return prefix;
        }

        /// <summary>
        /// Concurrent first reads of the same key must not run two builds. The first caller builds and
        /// publishes; followers wait. A bounded wait answers BusyException; if the builder itself failed
        /// the error is re-raised in the follower too.
        /// </summary>
        private byte[] GetOrBuild(string key, Func<byte[]> build)
        {
            byte[] cached;
            if (_cache.TryGet(key, out cached)) return cached;

            Flight flight;
            bool building = false;
            lock (_flightGate)
            {
                if (!_flights.TryGetValue(key, out flight))
                {
                    flight = new Flight();
                    _flights[key] = flight;
                    building = true;
                }
            }

            if (!building)
            {
                // A timed-out follower gets BusyException while the builder keeps going and may
                // still publish.
                if (!flight.Done.Wait(_flightWait)) throw new BusyException();
                // Keeps the builder's original stack trace in the follower's exception.
                if (flight.Error != null) ExceptionDispatchInfo.Capture(flight.Error).Throw();
                return flight.Result;
            }

            try
            {
                // Closes the check-then-register race: a request can miss the cache, then find the
                // flight already unregistered because its previous builder just published.
                if (!_cache.TryGet(key, out cached))
                {
                    cached = build();
                    _cache.Set(key, cached);
                }
                // Set before Done is signalled in finally, so followers read the finished value.
                flight.Result = cached;
                return cached;
            }
            catch (Exception ex)
            {
                flight.Error = ex;
                throw;
            }
            finally
            {
                lock (_flightGate)
                {
                    // Unregistered before signalling, so a later caller either hits the cache or
                    // starts a fresh build; a failed build is not cached and the next request
                    // retries it.
                    _flights.Remove(key);
                }
                flight.Done.Set();
            }
        }

        private sealed class Flight
        {
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
            public byte[] Result;
            public Exception Error;
        }
    }
}
