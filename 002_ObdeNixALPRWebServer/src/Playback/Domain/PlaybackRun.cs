/*
 * Holds one run's id, start and end times and time records, as RunBuilder produces them for the
 * timeline.
 */
using System;
using System.Collections.Generic;
using ObdeNix.ALPR.WebServer.Playback.Contracts;

namespace ObdeNix.ALPR.WebServer.Playback.Domain
{
    public sealed class PlaybackRun
    {
        public string Id { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public IList<PlaybackTimeRecordDto> Records { get; set; }
    }
}
