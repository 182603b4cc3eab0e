/*
 * Builds the HLS handlers, giving the four run-based handlers one run service and the three
 * segment readers one segment service, so they share the same run-session and segment caches.
 * CreateHandlers is an iterator, so the plugin check, the log line and the caches come into being
 * only when the caller enumerates it, and each enumeration builds fresh caches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ObdeNix.ALPR.WebServer.Playback.Contracts;
using ObdeNix.ALPR.WebServer.Playback.Domain;
using ObdeNix.ALPR.WebServer.Playback.Http;
using ObdeNix.ALPR.WebServer.Playback.Plugins;

namespace ObdeNix.ALPR.WebServer.Playback.Hls
{
    public sealed class HlsModule : IPlaybackModule
    {
        /// <summary>
        /// Segment cache budget in bytes, 256 × 1024 × 1024 = 268,435,456; the sizer below counts
        /// each entry by its array length.
        /// </summary>
        private const long SegmentCacheBytes = 256L * 1024 * 1024;
        private const int RunCacheCount = 8;

        private readonly IPlaybackMedia _media;
        private readonly Func<string, bool> _fileExists;

        /// <summary>
        /// Resolves the media plugin from the loaded assemblies, which may yield null, and checks
        /// real files on disk.
        /// </summary>
        public HlsModule()
            : this(PluginLocator.Resolve<IPlaybackMedia>(), File.Exists)
        {
        }

        /// <param name="media">Null when no media plugin is loaded.</param>
        /// <param name="fileExists">File existence check, injectable for tests.</param>
        public HlsModule(IPlaybackMedia media, Func<string, bool> fileExists)
        {
            _media = media;
            _fileExists = fileExists;
        }

        public IEnumerable<IPlaybackHandler> CreateHandlers(PlaybackContext context)
        {
            if (_media == null)
            {
                // Not an error: the rest of the service still runs without
                // the video endpoints.
                context.Log.Info("web playback: no IPlaybackMedia plugin found, the video endpoints are disabled");
                yield break;
            }

            // Holds up to eight run sessions, with a 30-second span passed alongside the clock.
            var cache = new RunSessionCache(RunCacheCount, context.Clock, TimeSpan.FromSeconds(30));
            var runs = new RunService(context.Catalog, _media, cache, context.Clock, _fileExists);
            var segments = new SegmentService(_media, new LruCache<string, byte[]>(
                SegmentCacheBytes,
                v => v.Length,
                v => { /* managed memory; nothing to release explicitly */ }));

            yield return new TimelineHandler(context.Catalog, _media, _fileExists);
            yield return new MasterPlaylistHandler(runs, _media, segments);
            yield return new MediaPlaylistHandler(runs, _media, context.Catalog);
            yield return new InitSegmentHandler(runs, _media, segments, context.Log);
            yield return new MediaSegmentHandler(runs, _media, segments, context.Log);
        }
    }
}
