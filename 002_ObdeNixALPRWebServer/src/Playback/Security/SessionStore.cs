/*
 * Keeps playback sessions in memory, keyed by a random 32-character hex token, under one lock.
 * Create stores a new session and purges expired ones. Touch looks a token up, drops the session
 * if it has been idle too long or is past its total lifetime, and otherwise marks it seen. The
 * second Touch overload adds a permission recheck at most once a minute per session, through a
 * host callback, and removes the session when the callback says no.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using ObdeNix.ALPR.WebServer.Playback.Contracts;
using ObdeNix.ALPR.WebServer.Playback.Util;

namespace ObdeNix.ALPR.WebServer.Playback.Security
{
    /// <summary>One playback login.</summary>
    public sealed class PlaybackSession
    {
        public string Token { get; set; }
        public PlaybackAccount Account { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }

        /// <summary>
        /// Time of the last permission recheck; it starts at the creation time, so the first
        /// recheck is due a minute after login.
        /// </summary>
        public DateTime CheckedUtc { get; set; }
    }

    /// <summary>Holds live sessions: random token, idle timeout, absolute lifetime.</summary>
    public sealed class SessionStore
    {
        private readonly IClock _clock;
        private readonly TimeSpan _idleTimeout;
        private readonly TimeSpan _maxLifetime;
        private static readonly TimeSpan RecheckInterval = TimeSpan.FromSeconds(60);
        private readonly Dictionary<string, PlaybackSession> _sessions = new Dictionary<string, PlaybackSession>();
        private readonly object _gate = new object();

        public SessionStore(IClock clock, TimeSpan idleTimeout, TimeSpan maxLifetime)
        {
            _clock = clock;
            _idleTimeout = idleTimeout;
            _maxLifetime = maxLifetime;
        }

        public int Count
        {
            get
            {
                lock (_gate)
                {
                    return _sessions.Count;
                }
            }
        }

        public PlaybackSession Create(PlaybackAccount account)
        {
            DateTime now = _clock.UtcNow;
            var session = new PlaybackSession
            {
                Token = NewToken(),
                Account = account,
                CreatedUtc = now,
                LastSeenUtc = now,
                CheckedUtc = now
            };
            lock (_gate)
            {
                // Expired sessions are otherwise removed only when their own token is touched, so
                // this purge clears the rest.
                PurgeExpired(now);
                _sessions[session.Token] = session;
            }
            return session;
        }

        public PlaybackSession Touch(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }
            DateTime now = _clock.UtcNow;
            lock (_gate)
            {
                PlaybackSession session;
                if (!_sessions.TryGetValue(token, out session))
                {
                    return null;
                }
                // Checked before LastSeenUtc is updated, so a request cannot revive an idle
                // session.
                if (IsExpired(session, now))
                {
                    _sessions.Remove(token);
                    return null;
                }
                session.LastSeenUtc = now;
                return session;
            }
        }

        /// <summary>
        /// Touch for authorized requests. Periodically asks the host whether the account
        /// may still sign in (enabled, admin, or still allowed to access the web), so a
        /// permission change ends an open session without a logout.
        /// </summary>
        public PlaybackSession Touch(string token, Func<PlaybackAccount, bool> stillAllowed)
        {
            PlaybackSession session = Touch(token);
            if (session == null || stillAllowed == null)
            {
                return session;
            }

            DateTime now = _clock.UtcNow;
            bool checkDue;
            lock (_gate)
            {
                // CheckedUtc is moved forward under the lock before the callback runs, so of
                // several concurrent requests only one performs the recheck; the callback itself
                // runs outside the lock.
                checkDue = now - session.CheckedUtc >= RecheckInterval;
                if (checkDue)
                {
                    session.CheckedUtc = now;
                }
            }
            // For a login at 10:00:00, a request at 10:00:30 skips the check and one at 10:01:00
            // runs it; if the callback returns false, the session is removed and null returned.
            if (!checkDue || stillAllowed(session.Account))
            {
                return session;
            }

            Remove(token);
            return null;
        }

        public void Remove(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return;
            }
            lock (_gate)
            {
                _sessions.Remove(token);
            }
        }

        private bool IsExpired(PlaybackSession session, DateTime now)
        {
            // Either limit ends a session: with 30 minutes idle and 12 hours total, a session used
            // every 10 minutes still ends 12 hours after creation.
            return now - session.LastSeenUtc > _idleTimeout || now - session.CreatedUtc > _maxLifetime;
        }

        private void PurgeExpired(DateTime now)
        {
            var expired = new List<string>();
            foreach (var pair in _sessions)
            {
                if (IsExpired(pair.Value, now))
                {
                    expired.Add(pair.Key);
                }
            }
            foreach (var token in expired)
            {
                _sessions.Remove(token);
            }
        }

        private static string NewToken()
        {
            // 16 bytes from the cryptographic random generator, each written as two lowercase hex
            // digits, give a 32-character token.
            var bytes = new byte[16];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }
            var sb = new StringBuilder(32);
            foreach (byte b in bytes)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
