using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ObdeNix.ALPR.WebServer.Playback.Contracts;

namespace ObdeNix.ALPR.WebServer.Playback.Domain
{
    /// <summary>
    /// Merges the per-segment time records of one camera into contiguous runs: records separated by a
    /// gap longer than MaxGap stay separate runs, and every run is split at clock-hour boundaries.
    /// </summary>
    public static class RunBuilder
    {
        /// <summary>
        /// Records whose start falls no more than two seconds after the current run's end join that
        /// run; a larger gap starts a new run.
        /// </summary>
        private static readonly TimeSpan MaxGap = TimeSpan.FromSeconds(2);

        /// <summary>
        /// dayStart is the local midnight of the requested date; records outside [dayStart, dayStart+1d)
        /// are clipped at the boundary (a recording crossing midnight shows as two runs, one per day).
        /// </summary>
        public static IList<PlaybackRun> Build(IList<PlaybackTimeRecordDto> records, DateTime dayStart)
        {
            // Half-open day window: a record ending exactly at dayStart or starting exactly at
            // dayEnd is dropped.
            DateTime dayEnd = dayStart.AddDays(1);
            // Zero-length and reversed records are dropped; sorting by Start lets each record be
            // compared only with the run just before it.
            var sorted = records
                .Where(r => r.End > r.Start && r.End > dayStart && r.Start < dayEnd)
                .OrderBy(r => r.Start).ToList();

            var merged = new List<PlaybackRun>();
            PlaybackRun current = null;
            foreach (var record in sorted)
            {
                DateTime start = record.Start < dayStart ? dayStart : record.Start;
                DateTime end = record.End > dayEnd ? dayEnd : record.End;
                // A record that starts inside the current run gives a negative difference and is
                // merged too.
                if (current != null && start - current.End <= MaxGap)
                {
                    // A record nested inside the current run must not pull its end back.
                    if (end > current.End) current.End = end;
                    current.Records.Add(record);
                    continue;
                }

                current = new PlaybackRun { Start = start, End = end, Records = new List<PlaybackTimeRecordDto> { record } };
                merged.Add(current);
            }

            var output = new List<PlaybackRun>();
            foreach (var run in merged) SplitAtHours(run, output);
            return output;
        }

        private static void SplitAtHours(PlaybackRun run, List<PlaybackRun> output)
        {
            DateTime cursor = run.Start;
            while (true)
            {
                // Next clock-hour boundary after cursor, e.g. 10:42:17 gives 11:00:00; a cursor
                // already on 11:00:00 gives 12:00:00.
                DateTime hourEnd = new DateTime(cursor.Year, cursor.Month, cursor.Day, cursor.Hour, 0, 0).AddHours(1);
                DateTime end = run.End > hourEnd ? hourEnd : run.End;
                output.Add(Piece(run, cursor, end));
                // A run ending exactly on the hour yields no trailing zero-length piece.
                if (run.End <= hourEnd) return;
                cursor = hourEnd;
            }
        }

        private static PlaybackRun Piece(PlaybackRun source, DateTime start, DateTime end)
        {
            // Id is the piece start to the second, e.g. 20240315103000, which Open parses back to
            // find the day; each piece keeps only the records overlapping it.
            return new PlaybackRun
            {
                Start = start,
                End = end,
                Id = start.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
                Records = source.Records.Where(r => r.End > start && r.Start < end).ToList()
            };
        }
    }
}
