/*
 * Builds the master playlist from the quality ladder allowed by the source codec, size and
 * bitrate, client HEVC support and transcoding ability. A remuxed level takes its codec string
 * from the source extradata; an encoded level takes it from its own init segment.
 */
using System.Collections.Generic;
using System.Text;
using ObdeNix.ALPR.WebServer.Playback.Contracts;
using ObdeNix.ALPR.WebServer.Playback.Domain;
using ObdeNix.ALPR.WebServer.Playback.Http;

namespace ObdeNix.ALPR.WebServer.Playback.Hls
{
    public sealed class MasterPlaylistHandler : HlsHandlerBase
    {
        private readonly SegmentService _segments;

        /// <summary>
        /// Without a segment service, codec strings for encoded levels are built by calling the
        /// media plugin directly, bypassing the segment cache.
        /// </summary>
        public MasterPlaylistHandler(RunService runs, IPlaybackMedia media)
            : this(runs, media, null)
        {
        }

        public MasterPlaylistHandler(RunService runs, IPlaybackMedia media, SegmentService segments)
            : base(runs, media)
        {
            _segments = segments;
        }

        protected override HlsRouteKind Kind => HlsRouteKind.Master;

        protected override PlaybackReply Respond(IPlaybackRequest request, HlsRoute route, RunSession session)
        {
            MediaRun media = session.Media;
            // Only the exact value "1" turns HEVC support on; any other value or a missing
            // parameter counts as no support.
            bool clientSupportsHevc = request.GetQuery("hevc") == "1";

            IList<QualityLevel> levels = QualityLadder.For(
                media.Codec,
                media.Width,
                media.Height,
                media.BitrateBps,
                clientSupportsHevc,
                Media.SupportsTranscode);

            // An empty ladder is answered with 422 rather than with a playlist that has no
            // variants.
            if (levels.Count == 0)
            {
                return PlaybackReply.Error(422, "transcode_required");
            }

            var entries = new List<MasterLevel>();

            foreach (QualityLevel level in levels)
            {
                entries.Add(new MasterLevel
                {
                    Id = level.Id,
                    BandwidthBps = level.BandwidthBps,
                    Width = level.Width,
                    Height = level.Height,
                    Codecs = level.IsRemux
                        ? CodecString.For(media.Codec, media.Extradata)
                        : EncodedCodec(session, level)
                });
            }

            string body = PlaylistBuilder.BuildMaster(entries);

            PlaybackReply reply = PlaybackReply.Bytes(200, "application/vnd.apple.mpegurl", Encoding.UTF8.GetBytes(body));
            // The master is never cached as fresh, even for a closed run.
            reply.Headers["Cache-Control"] = OpenPlaylistCache;
            return reply;
        }

        /// <summary>
        /// Derived from the same init segment the client will fetch, so the
        /// codec it is promised is the one it then receives. Null when the
        /// init cannot be built.
        /// </summary>
        private string EncodedCodec(RunSession session, QualityLevel level)
        {
            try
            {
                byte[] init = _segments != null
                    ? _segments.GetInit(session, level.Id)
                    : Media.BuildInit(session.Handle, level.Id);

                return CodecString.FromInit(init);
            }
            catch (System.InvalidOperationException)
            {
                // A failed build leaves the level in the playlist with a null codec string rather
                // than failing the whole playlist.
                return null;
            }
        }
    }
}
