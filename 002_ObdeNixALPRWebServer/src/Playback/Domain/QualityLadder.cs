using System;
using System.Collections.Generic;
using System.Globalization;

namespace ObdeNix.ALPR.WebServer.Playback.Domain
{
    public sealed class QualityLevel
    {
        public string Id { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public long BandwidthBps { get; set; }
        public bool IsRemux { get; set; }
    }

    // The original-quality rung comes first.
    //  - `orig` is the camera's own stream: a copied remux.
    //  - `h264` is the same footage re-encoded, for an H.265 camera on a browser
    //    without an HEVC decoder.
    //  - Every rung below the native height is a re-encode; nothing is ever upscaled.
    public static class QualityLadder
    {
        public const string Original = "orig";
        public const string OriginalAsH264 = "h264";

        /// <summary>
        /// Heights and Bandwidths pair up by index and must stay the same length.
        /// </summary>
        private static readonly int[] Heights = { 1440, 1080, 720, 480, 360 };
        private static readonly long[] Bandwidths = { 6000000, 3500000, 1800000, 900000, 500000 };
        private const long DefaultBitrate = 2000000;

        public static IList<QualityLevel> For(string codec, int width, int height, long sourceBitrate, bool clientSupportsHevc, bool transcodeAvailable)
        {
            var levels = new List<QualityLevel>();
            // An unknown or zero bitrate falls back to 2 Mbps.
            long bitrate = sourceBitrate > 0 ? sourceBitrate : DefaultBitrate;

            // Remux is offered when the source is already H.264, or HEVC on a browser that decodes
            // it.
            if (codec == "h264" || (codec == "hevc" && clientSupportsHevc))
                levels.Add(Make(Original, width, height, bitrate, true));
            else if (transcodeAvailable)
                levels.Add(Make(OriginalAsH264, width, height, TranscodeBandwidth(height), false));
            // An H.265 camera on an HEVC-less browser with the encoder unavailable
            // yields no original-height rung.

            if (transcodeAvailable)
                for (int i = 0; i < Heights.Length; ++i)
                    if (Heights[i] < height)
                        levels.Add(Make(Heights[i].ToString(CultureInfo.InvariantCulture),
                            EvenWidth(width, height, Heights[i]), Heights[i], Bandwidths[i], false));

            return levels;
        }

        // Refuses a quality id that cannot be served for this source (an unknown id,
        // an upscale, or a re-encode while the encoder is missing).
        public static bool Allows(string id, string codec, int height, bool transcodeAvailable)
        {
            if (id == Original) return codec == "h264" || codec == "hevc";
            if (!transcodeAvailable) return false;
            if (id == OriginalAsH264) return codec != "h264";
            int target;
            if (!int.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out target)) return false;
            // Only heights on the ladder and below the source are accepted, so no upscale.
            return Array.IndexOf(Heights, target) >= 0 && target < height;
        }

        private static QualityLevel Make(string id, int width, int height, long bandwidth, bool remux)
        {
            return new QualityLevel { Id = id, Width = width, Height = height, BandwidthBps = bandwidth, IsRemux = remux };
        }

        private static long TranscodeBandwidth(int height)
        {
            // For example, a 1200-line source matches 1080 and gets 3.5 Mbps; anything under 360
            // gets the lowest rate.
            for (int i = 0; i < Heights.Length; ++i)
                if (height >= Heights[i]) return Bandwidths[i];
            return Bandwidths[Bandwidths.Length - 1];
        }

        // scale=-2:H keeps the source aspect ratio and rounds the width so the encoder
        // gets an even number. The ladder stores the width the filter will actually
        // produce, falling back to 16:9 when the source height is unknown.
        private static int EvenWidth(int sourceWidth, int sourceHeight, int targetHeight)
        {
            if (sourceHeight <= 0) return targetHeight * 16 / 9 / 2 * 2;
            // For example, 1920x1080 down to 720 gives 1280; 1000x750 down to 360 gives 480.
            return (int)Math.Round((double)sourceWidth * targetHeight / sourceHeight) / 2 * 2;
        }
    }
}
