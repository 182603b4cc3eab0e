/*
 * Holds one opened run with its media description and its handle. A RunLease keeps the handle
 * alive until the last holder releases it.
 */
using System;
using ObdeNix.ALPR.WebServer.Playback.Contracts;

namespace ObdeNix.ALPR.WebServer.Playback.Domain
{
    public sealed class RunSession
    {
        /// <summary>
        /// Leases and Evicted are read and changed only under RunSessionCache's _sync lock.
        /// </summary>
        internal int Leases;
        internal bool Evicted;

        public string Key { get; set; }
        public PlaybackRun Run { get; set; }
        public MediaRun Media { get; set; }
        public IMediaRunHandle Handle { get; set; }
        public DateTime OpenedUtc { get; set; }
        public bool OpenEnded { get; set; }
    }

    /// <summary>While held the session cannot be disposed; Dispose releases the lease.</summary>
    public sealed class RunLease : IDisposable
    {
        private readonly RunSessionCache _owner;
        private bool _released;

        public RunSession Session { get; private set; }

        internal RunLease(RunSessionCache owner, RunSession session)
        {
            _owner = owner;
            Session = session;
        }

        public void Dispose()
        {
            // Dispose is idempotent, so releasing the same lease twice does not lower the count
            // twice.
            if (_released) return;
            _released = true;
            _owner.Release(Session);
        }
    }
}
