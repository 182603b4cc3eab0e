/*
 * Writes HLS playlists as plain text. The master playlist gives one variant per quality level,
 * each pointing at the level id's index.m3u8. The media playlist lists a run's segments as
 * seg/N.m4s, behind a shared init.mp4. Numbers and dates are formatted with the invariant culture,
 * so output does not change with the server's locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using ObdeNix.ALPR.WebServer.Playback.Contracts;

namespace ObdeNix.ALPR.WebServer.Playback.Domain
{
    /// <summary>
    /// One variant line of the master playlist; an empty or null Codecs leaves out the CODECS
    /// attribute.
    /// </summary>
    public sealed class MasterLevel
    {
        public string Id { get; set; }
        public long BandwidthBps { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string Codecs { get; set; }
    }

    // Two playlist shapes:
    //  - master: one variant per quality level;
    //  - media: the segments of one run, with PROGRAM-DATE-TIME so the player's
    //    position maps back onto the run's start.
    //
    // Byte ranges (EXT-X-BYTERANGE) are not used: each segment is its own fragment.
    public static class PlaylistBuilder
    {
        public static string BuildMaster(IList<MasterLevel> levels)
        {
            var sb = new StringBuilder();
            sb.Append("#EXTM3U\n");
            sb.Append("#EXT-X-VERSION:7\n");
            sb.Append("#EXT-X-INDEPENDENT-SEGMENTS\n");
            foreach (MasterLevel level in levels)
            {
                sb.Append("#EXT-X-STREAM-INF:BANDWIDTH=").Append(level.BandwidthBps.ToString(CultureInfo.InvariantCulture));
                sb.Append(",RESOLUTION=").Append(level.Width.ToString(CultureInfo.InvariantCulture)).Append('x').Append(level.Height.ToString(CultureInfo.InvariantCulture));
                if (!string.IsNullOrEmpty(level.Codecs)) sb.Append(",CODECS=\"").Append(level.Codecs).Append('"');
                // The same Id serves as the variant's NAME and as the directory of its media
                // playlist.
                sb.Append(",NAME=\"").Append(level.Id).Append("\"\n");
                sb.Append(level.Id).Append("/index.m3u8\n");
            }
            return sb.ToString();
        }

        public static string BuildMedia(IList<MediaSegment> segments, int tickRate, DateTimeOffset programDateTime, bool endList)
        {
            // A zero tick rate would divide by zero in every duration below.
            if (tickRate <= 0) throw new ArgumentOutOfRangeException("tickRate");
            double maxDuration = 0;
            foreach (MediaSegment s in segments)
            {
                double d = (double)s.DurationTicks / tickRate;
                if (d > maxDuration) maxDuration = d;
            }
            // The target duration is the longest segment rounded up, and at least 1. At 90000
            // ticks per second, segments of 180000 and 216000 ticks are 2.0 and 2.4 seconds,
            // giving 3. An empty list gives 1.
            int target = Math.Max(1, (int)Math.Ceiling(maxDuration));

            var sb = new StringBuilder();
            sb.Append("#EXTM3U\n");
            sb.Append("#EXT-X-VERSION:7\n");
            sb.Append("#EXT-X-TARGETDURATION:").Append(target.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("#EXT-X-MEDIA-SEQUENCE:0\n");
            // A finished playlist is marked VOD and ends with EXT-X-ENDLIST; otherwise EVENT tells
            // players that segments may still be appended and the list should be reloaded.
            sb.Append(endList ? "#EXT-X-PLAYLIST-TYPE:VOD\n" : "#EXT-X-PLAYLIST-TYPE:EVENT\n");
            sb.Append("#EXT-X-INDEPENDENT-SEGMENTS\n");
            sb.Append("#EXT-X-MAP:URI=\"init.mp4\"\n");
            // Gives millisecond precision and a colon offset, such as
            // 2024-01-02T03:04:05.000+01:00.
            sb.Append("#EXT-X-PROGRAM-DATE-TIME:").Append(programDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture)).Append('\n');

            foreach (MediaSegment segment in segments)
            {
                double duration = (double)segment.DurationTicks / tickRate;
                sb.Append("#EXTINF:").Append(duration.ToString("0.000", CultureInfo.InvariantCulture)).Append(",\n");
                // The URI uses each segment's own Index, not its position in the list.
                sb.Append("seg/").Append(segment.Index.ToString(CultureInfo.InvariantCulture)).Append(".m4s\n");
            }
            if (endList) sb.Append("#EXT-X-ENDLIST\n");
            return sb.ToString();
        }
    }
}
