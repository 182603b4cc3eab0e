/*
 * Serves the media playlist for one quality, built from the run's segment list and tick rate, with
 * the run start as program date.
 */
using System;
using ObdeNix.ALPR.WebServer.Playback.Contracts;
using ObdeNix.ALPR.WebServer.Playback.Domain;
using ObdeNix.ALPR.WebServer.Playback.Http;

namespace ObdeNix.ALPR.WebServer.Playback.Hls
{
    public sealed class MediaPlaylistHandler : HlsHandlerBase
    {
        private readonly IPlaybackCatalog _catalog;

        public MediaPlaylistHandler(RunService runs, IPlaybackMedia media, IPlaybackCatalog catalog)
            : base(runs, media)
        {
            _catalog = catalog;
        }

        protected override HlsRouteKind Kind => HlsRouteKind.Media;

        protected override PlaybackReply Respond(IPlaybackRequest request, HlsRoute route, RunSession session)
        {
            // Refused before any playlist work, as in the init and segment handlers.
            if (!QualityAllowed(route, session))
            {
                return PlaybackReply.Error(404, "quality_unavailable");
            }

            // The program date is the run's start tagged with the server's
            // UTC offset.
            DateTimeOffset programDate = new DateTimeOffset(
                session.Run.Start,
                TimeSpan.FromMinutes(_catalog.ServerUtcOffsetMinutes));

            // The last argument is true only for a closed run, one that is not open-ended.
            string body = PlaylistBuilder.BuildMedia(
                session.Media.Segments,
                session.Media.TickRate,
                programDate,
                !session.OpenEnded);

            PlaybackReply reply = PlaybackReply.Bytes(200, "application/vnd.apple.mpegurl", System.Text.Encoding.UTF8.GetBytes(body));
            // An open-ended run gets no-cache; a closed run may be reused privately for 60
            // seconds.
            reply.Headers["Cache-Control"] = session.OpenEnded ? OpenPlaylistCache : ClosedPlaylistCache;
            return reply;
        }
    }
}
