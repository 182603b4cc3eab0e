/*
 * Serves one media fragment of a run at a given quality. The quality and the index are checked
 * before the segment service is asked, and its failures map to 503 or 404.
 */
using ObdeNix.ALPR.WebServer.Playback.Contracts;
using ObdeNix.ALPR.WebServer.Playback.Domain;
using ObdeNix.ALPR.WebServer.Playback.Http;
using ObdeNix.ALPR.WebServer.Playback.Util;

namespace ObdeNix.ALPR.WebServer.Playback.Hls
{
    public sealed class MediaSegmentHandler : HlsHandlerBase
    {
        private readonly SegmentService _segments;
        private readonly IPlaybackLog _log;

        public MediaSegmentHandler(RunService runs, IPlaybackMedia media, SegmentService segments, IPlaybackLog log)
            : base(runs, media)
        {
            _segments = segments;
            _log = log;
        }

        protected override HlsRouteKind Kind => HlsRouteKind.Segment;

        protected override PlaybackReply Respond(IPlaybackRequest request, HlsRoute route, RunSession session)
        {
            if (!QualityAllowed(route, session))
            {
                return PlaybackReply.Error(404, "quality_unavailable");
            }

            // Parsing admits only indices of zero or more, so only the upper bound needs checking;
            // with 120 segments, index 120 is refused and 119 is the last one served.
            if (route.SegmentIndex >= session.Media.Segments.Count)
            {
                return PlaybackReply.Error(404, "segment_not_found");
            }

            byte[] fragment;
            try
            {
                fragment = _segments.GetSegment(session, route.SegmentIndex, route.Quality);
            }
            catch (BusyException)
            {
                // Sends 503 with a Retry-After of two seconds.
                return Busy();
            }
            catch (System.InvalidOperationException ex)
            {
                // A fragment the recording left unreadable must not take the
                // run down with it.
                _log.Info("web playback: segment " + route.SegmentIndex + " unavailable: " + ex.Message);
                return PlaybackReply.Error(404, "segment_unavailable");
            }

            PlaybackReply reply = PlaybackReply.Bytes(200, "video/mp4", fragment);
            // Fragments are cached privately for 3600 seconds.
            reply.Headers["Cache-Control"] = ImmutableCache;
            return reply;
        }
    }
}
