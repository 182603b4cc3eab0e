using System;
using System.Text.RegularExpressions;
using ObdeNix.ALPR.WebServer.Playback.Contracts;
using ObdeNix.ALPR.WebServer.Playback.Domain;
using ObdeNix.ALPR.WebServer.Playback.Http;
using ObdeNix.ALPR.WebServer.Playback.Security;
using ObdeNix.ALPR.WebServer.Playback.Util;

namespace ObdeNix.ALPR.WebServer.Playback.Hls
{
    /// <summary>
    /// Shared plumbing for the HLS endpoints: path decomposition, the
    /// camera-scoping check, and the run/transcode error mapping.
    /// </summary>
    public abstract class HlsHandlerBase : IPlaybackHandler
    {
        /// <summary>
        /// A run that is not open-ended gets this 60-second private cache; an open-ended one gets
        /// OpenPlaylistCache, so players refetch it as the run grows.
        /// </summary>
        protected const string ClosedPlaylistCache = "private, max-age=60";
        protected const string OpenPlaylistCache = "no-cache";
        /// <summary>
        /// Used for init and media segments, which are addressed by run, quality and index.
        /// </summary>
        protected const string ImmutableCache = "private, max-age=3600";

        /// <summary>
        /// Seconds, sent as Retry-After with every 503 busy reply.
        /// </summary>
        private const string RetryAfterSeconds = "2";

        private readonly RunService _runs;
        private readonly IPlaybackMedia _media;

        protected abstract HlsRouteKind Kind { get; }
        /// <summary>
        /// Called while the run lease is held; the lease is released as soon as this returns.
        /// </summary>
        protected abstract PlaybackReply Respond(IPlaybackRequest request, HlsRoute route, RunSession session);

        protected HlsHandlerBase(RunService runs, IPlaybackMedia media)
        {
            _runs = runs;
            _media = media;
        }

        protected IPlaybackMedia Media => _media;

        public bool RequiresSession => true;

        public bool Matches(IPlaybackRequest request)
        {
            HlsRoute route;
            return request.Method == "GET"
                && HlsPath.TryParse(request.Path, out route)
                && route.Kind == Kind;
        }

        /// <summary>
        /// Only reached after Matches returned true for the same request, so this parse succeeds
        /// and route is not null-checked.
        /// </summary>
        public PlaybackReply Handle(IPlaybackRequest request, PlaybackSession session)
        {
            HlsRoute route;
            HlsPath.TryParse(request.Path, out route);

            // BusyException becomes 503 with Retry-After, InvalidOperationException becomes 404
            // run_unavailable, and a null lease means the run does not exist.
            RunLease lease;
            try
            {
                lease = _runs.Open(route.CameraId, route.RunId);
            }
            catch (BusyException)
            {
                return Busy();
            }
            catch (InvalidOperationException ex)
            {
                return RunUnavailable(ex);
            }

            if (lease == null)
            {
                return PlaybackReply.Error(404, "run_not_found");
            }

            // The reply is fully built inside Respond, so nothing reads the session after the
            // lease is disposed.
            using (lease)
            {
                return Respond(request, route, lease.Session);
            }
        }

        /// <summary>
        /// Only a message of 1 to 40 lowercase letters, digits or underscores is echoed; anything
        /// with spaces, dots or slashes is dropped. \z rather than $ rejects a trailing newline.
        /// </summary>
        private static readonly Regex DetailCode = new Regex("^[a-z0-9_]{1,40}\\z", RegexOptions.Compiled);

        /// <summary>
        /// 404, not 500: the run's data is missing or damaged. The body
        /// carries at most a short notice code, never the full cause.
        /// </summary>
        private static PlaybackReply RunUnavailable(InvalidOperationException ex)
        {
            var json = new JsonWriter().BeginObject().Field("error", "run_unavailable");

            if (ex.Message != null && DetailCode.IsMatch(ex.Message))
            {
                json.Field("detail", ex.Message);
            }

            return PlaybackReply.Json(404, json.EndObject().ToString());
        }

        protected static PlaybackReply Busy()
        {
            PlaybackReply reply = PlaybackReply.Error(503, "busy");
            reply.Headers["Retry-After"] = RetryAfterSeconds;
            return reply;
        }

        /// <summary>
        /// True when the requested quality exists for this run. On a
        /// non-transcoding server the master playlist already left the
        /// unreachable levels out, so refusing them here makes a hand-built
        /// request honour the same configuration instead of serving them from
        /// disk because the files happen to be there.
        /// </summary>
        protected bool QualityAllowed(HlsRoute route, RunSession session)
        {
            return QualityLadder.Allows(route.Quality, session.Media.Codec, session.Media.Height, _media.SupportsTranscode);
        }
    }
}
