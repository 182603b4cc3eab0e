/*
 * Handlers behind the playback page's JSON API, each claiming a request by exact method and path
 * in Matches and building a PlaybackReply in Handle. Camera, day and profile lookups are marked as
 * needing a session. Login and logout are not, and work directly with the playback cookie. Login
 * maps each LoginService outcome to an HTTP status, sets the session cookie on success and delays
 * plain failures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ObdeNix.ALPR.WebServer.Playback.Contracts;
using ObdeNix.ALPR.WebServer.Playback.Http;
using ObdeNix.ALPR.WebServer.Playback.Security;
using ObdeNix.ALPR.WebServer.Playback.Util;

namespace ObdeNix.ALPR.WebServer.Playback.Handlers
{
    // The small JSON API the playback page's controls are built from. All of it is
    // read-only; login/logout only create and release the playback session.

    public sealed class CamerasHandler : IPlaybackHandler
    {
        private readonly IPlaybackCatalog _catalog;
        public CamerasHandler(IPlaybackCatalog catalog) { _catalog = catalog; }

        public bool RequiresSession { get { return true; } }

        public bool Matches(IPlaybackRequest request) { return request.Method == "GET" && request.Path == "/playback/api/cameras"; }

        public PlaybackReply Handle(IPlaybackRequest request, PlaybackSession session)
        {
            // Each camera becomes an object with id, name and group.
            var w = new JsonWriter().BeginArray();
            foreach (PlaybackCameraDto camera in _catalog.GetCameras())
                w.BeginObject().Field("id", camera.Id).Field("name", camera.Name).Field("group", camera.Group).EndObject();
            return PlaybackReply.Json(200, w.EndArray().ToString());
        }
    }

    public sealed class DaysHandler : IPlaybackHandler
    {
        private readonly IPlaybackCatalog _catalog;
        public DaysHandler(IPlaybackCatalog catalog) { _catalog = catalog; }

        public bool RequiresSession { get { return true; } }

        public bool Matches(IPlaybackRequest request) { return request.Method == "GET" && request.Path == "/playback/api/days"; }

        public PlaybackReply Handle(IPlaybackRequest request, PlaybackSession session)
        {
            int cam, year;
            // Both cam and year must parse as integers, and year must lie in 2000 to 2100
            // inclusive; otherwise the reply is 400.
            if (!int.TryParse(request.GetQuery("cam"), out cam) || !int.TryParse(request.GetQuery("year"), out year) || year < 2000 || year > 2100)
                return PlaybackReply.Error(400, "bad_request");
            var w = new JsonWriter().BeginArray();
            foreach (DateTime day in _catalog.GetDaysWithRecords(cam, year))
                w.String(day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            return PlaybackReply.Json(200, w.EndArray().ToString());
        }
    }

    public sealed class LoginHandler : IPlaybackHandler
    {
        /// <summary>
        /// Used only for the catch-all failure branch; lockouts and permission refusals reply at
        /// once.
        /// </summary>
        private const int FailureDelayMs = 500;
        private readonly LoginService _login;
        /// <summary>
        /// Sleeping goes through a delegate, so the delay can be replaced where waiting is
        /// unwanted.
        /// </summary>
        private readonly Action<int> _sleepMs;
        private readonly IPlaybackLog _log;

        /// <summary>
        /// Without a log, the unreadable-body case is not recorded.
        /// </summary>
        public LoginHandler(LoginService login, Action<int> sleepMs) : this(login, sleepMs, null) { }

        public LoginHandler(LoginService login, Action<int> sleepMs, IPlaybackLog log)
        {
            _login = login;
            _sleepMs = sleepMs;
            _log = log;
        }

        public bool RequiresSession { get { return false; } }

        public bool Matches(IPlaybackRequest request) { return request.Method == "POST" && request.Path == "/playback/api/login"; }

        public PlaybackReply Handle(IPlaybackRequest request, PlaybackSession session)
        {
            // A body the JSON reader rejects is a bad request.
            Dictionary<string, string> body;
            try { body = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(request.ReadBodyText()); }
            catch (Exception e)
            {
                // Only the exception's type name is logged, so the body, which carries the
                // password, does not reach the log.
                if (_log != null) _log.Info("web playback login: unreadable request body (" + e.GetType().Name + ")");
                return PlaybackReply.Error(400, "bad_request");
            }
            string username, password;
            // A body of JSON null deserializes to null, and a missing username or password key is
            // treated the same way: 400.
            if (body == null || !body.TryGetValue("username", out username) || !body.TryGetValue("password", out password))
                return PlaybackReply.Error(400, "bad_request");

            // The client IP and any cookie already held are passed along for LoginService to use.
            LoginResult result = _login.Login(username, password, request.ClientIp, request.GetCookie(PlaybackCookie.Name));
            switch (result.Error)
            {
                case LoginError.None:
                    var reply = PlaybackReply.Json(200, new JsonWriter()
                        .BeginObject().Field("ok", true).Field("name", result.Session.Account.Name)
                        .Field("username", result.Session.Account.Username).EndObject().ToString());
                    // On success the reply carries a cookie holding the new session token.
                    reply.SetCookies.Add(PlaybackCookie.Set(result.Session.Token));
                    return reply;
                case LoginError.NoPermission:
                    return PlaybackReply.Error(403, "no_permission");
                case LoginError.DefaultPassword:
                    return PlaybackReply.Error(403, "default_password");
                case LoginError.Locked:
                    // A lockout replies 429 with retryAfterSec in the body and the same seconds in
                    // a Retry-After header.
                    var locked = PlaybackReply.Json(429, new JsonWriter().BeginObject()
                        .Field("error", "locked").Field("retryAfterSec", result.RetryAfterSec).EndObject().ToString());
                    locked.Headers["Retry-After"] = result.RetryAfterSec.ToString();
                    return locked;
                default:
                    // Every other error, such as wrong credentials, waits FailureDelayMs before
                    // answering 401, which holds the handling thread for that time.
                    _sleepMs(FailureDelayMs);
                    return PlaybackReply.Error(401, "invalid");
            }
        }
    }

    public sealed class LogoutHandler : IPlaybackHandler
    {
        private readonly SessionStore _sessions;
        public LogoutHandler(SessionStore sessions) { _sessions = sessions; }

        public bool RequiresSession { get { return false; } }

        public bool Matches(IPlaybackRequest request) { return request.Method == "POST" && request.Path == "/playback/api/logout"; }

        public PlaybackReply Handle(IPlaybackRequest request, PlaybackSession session)
        {
            // The reply is 200 with a clearing cookie, whether or not the cookie named a live
            // session.
            _sessions.Remove(request.GetCookie(PlaybackCookie.Name));
            var reply = PlaybackReply.Json(200, new JsonWriter().BeginObject().Field("ok", true).EndObject().ToString());
            reply.SetCookies.Add(PlaybackCookie.Clear());
            return reply;
        }
    }

    public sealed class MeHandler : IPlaybackHandler
    {
        private readonly IPlaybackCatalog _catalog;
        public MeHandler(IPlaybackCatalog catalog) { _catalog = catalog; }

        public bool RequiresSession { get { return true; } }

        public bool Matches(IPlaybackRequest request) { return request.Method == "GET" && request.Path == "/playback/api/me"; }

        public PlaybackReply Handle(IPlaybackRequest request, PlaybackSession session)
        {
            // The server's UTC offset goes back with the account so the page can place server
            // times.
            var body = new JsonWriter().BeginObject()
                .Field("name", session.Account.Name).Field("username", session.Account.Username)
                .Field("serverUtcOffsetMinutes", _catalog.ServerUtcOffsetMinutes).EndObject().ToString();
            return PlaybackReply.Json(200, body);
        }
    }
}
