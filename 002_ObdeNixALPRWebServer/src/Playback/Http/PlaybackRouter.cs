/*
 * Dispatches a request to the first handler that claims it. POSTs first pass an origin check, and
 * handlers that need a session get one looked up from the playback cookie. Every failure becomes a
 * uniform JSON error, and an exception from a handler is logged and turned into a 500.
 */
using System;
using System.Collections.Generic;
using ObdeNix.ALPR.WebServer.Playback.Contracts;
using ObdeNix.ALPR.WebServer.Playback.Security;

namespace ObdeNix.ALPR.WebServer.Playback.Http
{
    public sealed class PlaybackRouter
    {
        private readonly IList<IPlaybackHandler> _handlers;
        private readonly SessionStore _sessions;
        private readonly IPlaybackLog _log;
        /// <summary>
        /// Null when no account source is given; it is still passed to Touch.
        /// </summary>
        private readonly Func<PlaybackAccount, bool> _stillAllowed;

        public PlaybackRouter(IEnumerable<IPlaybackHandler> handlers, SessionStore sessions, IPlaybackLog log)
            : this(handlers, sessions, log, null)
        {
        }

        public PlaybackRouter(IEnumerable<IPlaybackHandler> handlers, SessionStore sessions, IPlaybackLog log, IPlaybackAccounts accounts)
        {
            _handlers = new List<IPlaybackHandler>(handlers);
            _sessions = sessions;
            _log = log;

            if (accounts != null)
            {
                _stillAllowed = accounts.StillAllowed;
            }
        }

        public PlaybackReply Route(IPlaybackRequest request)
        {
            var isCommand = string.Equals(request.Method, "POST", StringComparison.OrdinalIgnoreCase);

            // Checked before routing, so a cross-origin POST gets 403 even for a path that no
            // handler knows.
            if (isCommand && !OriginGuard.IsAllowed(request.GetHeader("Origin"), request.GetHeader("Host")))
            {
                return PlaybackReply.Error(403, "bad_origin");
            }

            IPlaybackHandler match = null;
            // Handler order decides ties: the first match wins, in the order given to the
            // constructor.
            foreach (IPlaybackHandler handler in _handlers)
            {
                if (handler.Matches(request))
                {
                    match = handler;
                    break;
                }
            }

            if (match == null)
            {
                return PlaybackReply.Error(404, "not_found");
            }

            PlaybackSession session = null;

            if (match.RequiresSession)
            {
                session = _sessions.Touch(request.GetCookie(PlaybackCookie.Name), _stillAllowed);

                // A missing cookie and a session that Touch rejects both end here as 401.
                if (session == null)
                {
                    return PlaybackReply.Error(401, "unauthorized");
                }
            }

            try
            {
                return match.Handle(request, session);
            }
            catch (Exception ex)
            {
                _log.Error(ex);
                return PlaybackReply.Error(500, "server_error");
            }
        }
    }
}
