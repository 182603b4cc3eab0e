using System;
using System.Collections.Generic;

namespace ObdeNix.ALPR.WebServer.Playback.Domain
{
    public sealed class TranscodeTarget
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int BitrateBps { get; set; }
    }

    public static class TranscodeTargets
    {
        /// <summary>
        /// Resolves a video quality id to a transcode target, reusing QualityLadder so the id set and the
        /// bitrates match the advertised variants. "orig" and unknown ids return null.
        /// </summary>
        public static TranscodeTarget Resolve(string quality, string codec, int width, int height, long sourceBitrate)
        {
            if (quality == QualityLadder.Original) return null;
            // Tries the first variant set, then the second; the first matching non-remux level
            // wins.
            var target = Find(quality, QualityLadder.For(codec, width, height, sourceBitrate, false, true));
            if (target == null) target = Find(quality, QualityLadder.For(codec, width, height, sourceBitrate, true, true));
            return target;
        }

        private static TranscodeTarget Find(string quality, IList<QualityLevel> levels)
        {
            foreach (var level in levels)
            {
                // Remux levels keep the source encoding and have no transcode target.
                if (level.Id != quality || level.IsRemux) continue;
                return new TranscodeTarget
                {
                    Width = level.Width,
                    Height = level.Height,
                    BitrateBps = (int)Math.Min(level.BandwidthBps, int.MaxValue)
                };
            }
            return null;
        }
    }
}
