/*
 * Answers the timeline request for one camera and day. The day's time records are grouped into
 * runs, and each run's files are resolved against the file system. A run is kept only when it has
 * a resolvable file and its first file can be probed. Each kept run is written with its id, bounds
 * and stream properties, followed by the day's event markers. Probe results are kept in a
 * dictionary guarded by a lock, so repeated timeline requests need not probe the same file again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using ObdeNix.ALPR.WebServer.Playback.Contracts;
using ObdeNix.ALPR.WebServer.Playback.Domain;
using ObdeNix.ALPR.WebServer.Playback.Http;
using ObdeNix.ALPR.WebServer.Playback.Security;
using ObdeNix.ALPR.WebServer.Playback.Util;

namespace ObdeNix.ALPR.WebServer.Playback.Hls
{
    // /playback/api/timeline: the day's continuous runs (for the seek bar) and the event
    // markers. The client never receives a file path, only a run id.
    public sealed class TimelineHandler : IPlaybackHandler
    {
        /// <summary>
        /// Times are written without an offset; the reply's serverUtcOffsetMinutes field goes
        /// alongside them.
        /// </summary>
        private const string TimeFormat = "yyyy-MM-ddTHH:mm:ss";
        /// <summary>
        /// When the probe cache holds this many entries, it is emptied before the next one is
        /// stored.
        /// </summary>
        private const int MaxCachedProbes = 2000;
        private readonly IPlaybackCatalog _catalog;
        private readonly IPlaybackMedia _media;
        /// <summary>
        /// The existence check is injected, so run files can be resolved without touching the disk
        /// directly.
        /// </summary>
        private readonly Func<string, bool> _fileExists;
        private readonly Dictionary<string, MediaProbe> _probes = new Dictionary<string, MediaProbe>();
        private readonly object _gate = new object();

        public TimelineHandler(IPlaybackCatalog catalog, IPlaybackMedia media, Func<string, bool> fileExists)
        {
            _catalog = catalog;
            _media = media;
            _fileExists = fileExists;
        }

        public bool RequiresSession { get { return true; } }

        public bool Matches(IPlaybackRequest request) { return request.Method == "GET" && request.Path == "/playback/api/timeline"; }

        public PlaybackReply Handle(IPlaybackRequest request, PlaybackSession session)
        {
            int cam;
            DateTime date;
            // cam must be a non-negative integer and date exactly yyyy-MM-dd. The last check
            // rejects 9999-12-31, where AddDays(1) would overflow DateTime and throw.
            if (!int.TryParse(request.GetQuery("cam"), out cam) || !DateTime.TryParseExact(request.GetQuery("date"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                || cam < 0 || date.Date >= DateTime.MaxValue.Date) return PlaybackReply.Error(400, "bad_request");
            DateTime dayStart = date;
            // The queried range is the whole day, from midnight to the next midnight.
            DateTime dayEnd = date.AddDays(1);

            IList<PlaybackRun> runs = RunBuilder.Build(_catalog.GetTimeRecords(cam, dayStart, dayEnd), date);

            var w = new JsonWriter().BeginObject();
            w.Field("date", date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            w.Field("serverUtcOffsetMinutes", _catalog.ServerUtcOffsetMinutes);

            w.Property("runs").BeginArray();
            foreach (PlaybackRun run in runs)
            {
                IList<MediaRunFile> runFiles = RunFileResolver.Resolve(run, _fileExists);
                // A run with no resolvable files is left off the timeline without notice.
                if (runFiles.Count == 0) continue;
                // Only the run's first file is probed, and its codec and size stand for the whole
                // run; a failed probe drops the run.
                MediaProbe info = ProbeOf(runFiles[0].Path);
                if (info == null) continue;
                w.BeginObject();
                w.Field("id", run.Id);
                w.Field("start", run.Start.ToString(TimeFormat, CultureInfo.InvariantCulture));
                w.Field("end", run.End.ToString(TimeFormat, CultureInfo.InvariantCulture));
                w.Field("codec", info.Codec);
                w.Field("width", info.Width);
                w.Field("height", info.Height);
                // fps is always sent as null.
                w.Property("fps").Null();
                w.Field("hasAudio", info.HasAudio);
                w.EndObject();
            }
            w.EndArray();

            w.Property("events").BeginArray();
            foreach (PlaybackEventDto e in _catalog.GetEvents(cam, dayStart, dayEnd))
            {
                w.BeginObject();
                // Motion events and all other events are told apart only by this type field.
                w.Field("type", e.IsMotion ? "motion" : "event");
                w.Field("start", e.Start.ToString(TimeFormat, CultureInfo.InvariantCulture));
                w.Field("end", e.End.ToString(TimeFormat, CultureInfo.InvariantCulture));
                w.EndObject();
            }
            w.EndArray();

            w.EndObject();
            return PlaybackReply.Json(200, w.ToString());
        }

        // Probe results are cached per path. The cache is bounded: once it is full it
        // is cleared before the next entry is added.
        private MediaProbe ProbeOf(string path)
        {
            MediaProbe cached;
            // The lookup happens under the lock but the probe does not. Two requests missing the
            // same path may both probe it, and the later store overwrites the earlier one.
            lock (_gate) { if (_probes.TryGetValue(path, out cached)) return cached; }
            MediaProbe probed = _media.Probe(path);
            // Failed probes are not cached, so the same path is probed again on the next request.
            if (probed != null)
                lock (_gate)
                {
                    // At 2000 entries, storing a new path empties the whole cache and leaves just
                    // that one entry.
                    if (_probes.Count >= MaxCachedProbes) _probes.Clear();
                    _probes[path] = probed;
                }
            return probed;
        }
    }
}
