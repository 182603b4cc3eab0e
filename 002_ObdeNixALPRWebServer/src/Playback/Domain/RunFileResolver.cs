/*
 * Maps a run to the minute files that exist on disk. The method walks every minute the run
 * touches. For each minute, it takes the RecordPath of the first record overlapping that minute
 * and builds <RecordPath>/<hour>/vid_<minute>.nit. It keeps the file only if fileExists accepts
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ObdeNix.ALPR.WebServer.Playback.Contracts;

namespace ObdeNix.ALPR.WebServer.Playback.Domain
{
    public static class RunFileResolver
    {
        public static IList<MediaRunFile> Resolve(PlaybackRun run, Func<string, bool> fileExists)
        {
            var files = new List<MediaRunFile>();
            DateTime first = MinuteOf(run.Start);
            // End is exclusive, so one tick is taken off. A run from 10:00:00 to 10:02:00 covers
            // the minutes 10:00 and 10:01, not 10:02.
            DateTime last = MinuteOf(run.End.AddTicks(-1));
            for (DateTime minute = first; minute <= last; minute = minute.AddMinutes(1))
            {
                var recordPath = FindRecordPath(run, minute);
                if (recordPath == null) continue;

                string path = Path.Combine(
                    recordPath,
                    minute.Hour.ToString(CultureInfo.InvariantCulture),
                    "vid_" + minute.Minute.ToString(CultureInfo.InvariantCulture) + ".nit");
                if (!fileExists(path)) continue;

                files.Add(new MediaRunFile { Path = path, WallStartSec = minute.Hour * 3600 + minute.Minute * 60 });
            }
            return files;
        }

        private static DateTime MinuteOf(DateTime time)
        {
            return new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, 0);
        }

        private static string FindRecordPath(PlaybackRun run, DateTime minute)
        {
            DateTime minuteEnd = minute.AddMinutes(1);
            foreach (var record in run.Records)
            {
                if (string.IsNullOrWhiteSpace(record.RecordPath)) continue;
                // A record overlaps the minute when it ends after the minute starts and begins
                // before the minute ends.
                if (record.End <= minute || record.Start >= minuteEnd) continue;
                return record.RecordPath;
            }
            return null;
        }
    }
}
