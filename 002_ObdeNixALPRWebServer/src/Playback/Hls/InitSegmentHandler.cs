/*
 * Serves the initialization segment for one quality of a run. A disallowed quality, a busy segment
 * service or an init that cannot be built is answered with an error code instead of bytes.
 */
using ObdeNix.ALPR.WebServer.Playback.Contracts;
using ObdeNix.ALPR.WebServer.Playback.Domain;
using ObdeNix.ALPR.WebServer.Playback.Http;
using ObdeNix.ALPR.WebServer.Playback.Util;

namespace ObdeNix.ALPR.WebServer.Playback.Hls
{
    public sealed class InitSegmentHandler : HlsHandlerBase
    {
        private readonly SegmentService _segments;
        private readonly IPlaybackLog _log;

        public InitSegmentHandler(RunService runs, IPlaybackMedia media, SegmentService segments, IPlaybackLog log)
            : base(runs, media)
        {
            _segments = segments;
            _log = log;
        }

        protected override HlsRouteKind Kind => HlsRouteKind.Init;

        protected override PlaybackReply Respond(IPlaybackRequest request, HlsRoute route, RunSession session)
        {
            // Checked before building, so a level the configuration excludes is never produced.
            if (!QualityAllowed(route, session))
            {
                return PlaybackReply.Error(404, "quality_unavailable");
            }

            byte[] init;
            try
            {
                init = _segments.GetInit(session, route.Quality);
            }
            catch (BusyException)
            {
                return Busy();
            }
            catch (System.InvalidOperationException ex)
            {
                // The cause goes only to the log; the client sees the fixed code.
                _log.Info("web playback: init segment unavailable: " + ex.Message);
                return PlaybackReply.Error(404, "segment_unavailable");
            }

            PlaybackReply reply = PlaybackReply.Bytes(200, "video/mp4", init);
            // Cached privately for an hour, the same policy as media segments.
            reply.Headers["Cache-Control"] = ImmutableCache;
            return reply;
        }
    }
}
