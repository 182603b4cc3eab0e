using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ObdeNix.ALPR.WebServer.Playback.Contracts;
using ObdeNix.ALPR.WebServer.Playback.Util;

namespace ObdeNix.ALPR.WebServer.Playback.Domain
{
    public sealed class RunService
    {
        // Reads can fail transiently while the database is held elsewhere. Retry inside a small
        // budget; past it the request fails with BusyException.
        private const int ReadAttempts = 3;
        /// <summary>
        /// Up to three reads with two 150 ms pauses, about 300 ms of waiting before BusyException.
        /// </summary>
        private const int ReadRetryDelayMs = 150;

        private readonly IPlaybackCatalog _catalog;
        private readonly IPlaybackMedia _media;
        private readonly RunSessionCache _cache;
        private readonly IClock _clock;
        private readonly Func<string, bool> _fileExists;

        public RunService(IPlaybackCatalog catalog, IPlaybackMedia media, RunSessionCache cache, IClock clock, Func<string, bool> fileExists)
        {
            _catalog = catalog;
            _media = media;
            _cache = cache;
            _clock = clock;
            _fileExists = fileExists;
        }

        /// <summary>
        /// Null means the run id is invalid or no run with that id exists for the camera.
        /// </summary>
        public RunLease Open(int cameraId, string runId)
        {
            DateTime parsed;
            // Ids are exactly yyyyMMddHHmmss; any other shape is treated as not found, not as an
            // error.
            if (runId == null || runId.Length != 14 ||
                !DateTime.TryParseExact(runId, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            {
                return null;
            }

            // The last representable day has no following midnight to end it.
            if (parsed.Date >= DateTime.MaxValue.Date) return null;

            DateTime dayStart = parsed.Date;
            // Cache key is camera plus run id, so the same hour on different cameras stays
            // separate.
            string key = cameraId.ToString(CultureInfo.InvariantCulture) + "|" + runId;
            var cached = _cache.TryAcquire(key);
            // A cache hit skips the database read and file lookup entirely.
            if (cached != null) return cached;

            var runs = RunBuilder.Build(ReadTimeRecords(cameraId, dayStart), dayStart);
            // The id must match a piece start exactly; a time inside a run but not at its start
            // finds nothing.
            PlaybackRun run = runs.FirstOrDefault(r => r.Id == runId);
            if (run == null) return null;

            return _cache.Acquire(key, () => OpenSession(run));
        }

        /// <summary>
        /// Transient read failures are retried; once the attempts are used up BusyException is thrown.
        /// </summary>
        private IList<PlaybackTimeRecordDto> ReadTimeRecords(int cameraId, DateTime dayStart)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    // Reads the whole day so runs crossing the hour into the requested one are
                    // merged the same way every time.
                    return _catalog.GetTimeRecords(cameraId, dayStart, dayStart.AddDays(1));
                }
                catch (Exception ex) when (IsTransientDatabaseError(ex) && attempt < ReadAttempts)
                {
                    System.Threading.Thread.Sleep(ReadRetryDelayMs);
                }
                catch (Exception ex) when (IsTransientDatabaseError(ex))
                {
                    // Non-transient exceptions match neither filter and propagate unchanged.
                    throw new BusyException();
                }
            }
        }

        private static readonly TimeSpan OpenEndedWindow = TimeSpan.FromMinutes(3);

        // IO errors and any SQLite exception, matched by type name.
        private static bool IsTransientDatabaseError(Exception ex)
        {
            return ex is IOException || ex.GetType().Name.IndexOf("SQLite", StringComparison.Ordinal) >= 0;
        }

        private RunSession OpenSession(PlaybackRun run)
        {
            var files = RunFileResolver.Resolve(run, _fileExists);
            // A run with records but no files on disk fails here rather than opening an empty
            // media run.
            if (files.Count == 0) throw new InvalidOperationException("no_files");

            MediaRun media;
            var handle = _media.OpenRun(files, out media);
            return new RunSession
            {
                Run = run,
                Media = media,
                Handle = handle,
                OpenedUtc = _clock.UtcNow,
                // A run that ended within the last few minutes may still be growing.
                OpenEnded = run.End >= _clock.UtcNow.ToLocalTime() - OpenEndedWindow
            };
        }
    }
}
