/*
 * Data shapes that describe recorded media: a stream probe, one minute file with its wall-clock
 * start, one segment of a run, and a whole run. A run carries codec parameters, tick-based timing,
 * a truncation flag and its segment list.
 */
using System;
using System.Collections.Generic;

namespace ObdeNix.ALPR.WebServer.Playback.Contracts
{
    public sealed class MediaProbe
    {
        public string Codec { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool HasAudio { get; set; }
    }

    public sealed class MediaRunFile
    {
        public string Path { get; set; }
        /// <summary>
        /// When filled by RunFileResolver, this is seconds since local midnight of the file's
        /// minute. For example, 13:05 gives 13*3600 + 5*60 = 47100.
        /// </summary>
        public int WallStartSec { get; set; }
    }

    public sealed class MediaSegment
    {
        public int Index { get; set; }
        public long StartTicks { get; set; }
        public long DurationTicks { get; set; }
    }

    public sealed class MediaRun
    {
        public string Codec { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Profile { get; set; }
        public int Level { get; set; }
        public int TickRate { get; set; }
        public long TotalTicks { get; set; }
        public long BitrateBps { get; set; }
        public int FirstWallSec { get; set; }
        public bool Truncated { get; set; }
        public string TruncateReason { get; set; }
        public byte[] Extradata { get; set; }
        public IList<MediaSegment> Segments { get; set; }
    }
}
