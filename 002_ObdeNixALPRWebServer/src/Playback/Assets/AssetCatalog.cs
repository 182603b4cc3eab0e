/*
 * Serves the playback web client's static files from a fixed list of names. A path under /playback
 * is reduced to a bare file name, checked against AssetCatalog.Names, and fetched through an
 * IAssetSource; AssetSourceFactory picks the embedded-resource source. The handler hashes the
 * bytes into an ETag on each request and answers 304 when If-None-Match equals it. Otherwise it
 * returns the bytes with a content type chosen by file extension.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using ObdeNix.ALPR.WebServer.Playback.Http;
using ObdeNix.ALPR.WebServer.Playback.Security;

namespace ObdeNix.ALPR.WebServer.Playback.Assets
{
    /// <summary>Fixed allow-list: nothing outside it is exposed or reachable by path traversal.</summary>
    public static class AssetCatalog
    {
        /// <summary>
        /// Matching is exact and case-sensitive. Every entry ends in .html, .js, .css or .ico, so
        /// ContentTypeOf returns a type for any listed name.
        /// </summary>
        public static readonly string[] Names = new[]
        {
            "index.html", "app.css", "api.js", "i18n.js", "player.js", "timeline.js", "ui.js", "app.js",
            "hls.min.js", "icon.ico", "sync.js", "grid.js", "sidebar.js"
        };

        public static bool IsAllowed(string name)
        {
            // Default string equality is used, so "App.js" or "./app.js" is not found. A null name
            // is not found either, because no entry is null.
            return Array.IndexOf(Names, name) >= 0;
        }

        public static string ContentTypeOf(string name)
        {
            if (name.EndsWith(".html", StringComparison.Ordinal)) return "text/html; charset=utf-8";
            if (name.EndsWith(".js", StringComparison.Ordinal)) return "application/javascript; charset=utf-8";
            if (name.EndsWith(".css", StringComparison.Ordinal)) return "text/css; charset=utf-8";
            if (name.EndsWith(".ico", StringComparison.Ordinal)) return "image/x-icon";
            return null;
        }
    }

    public static class AssetSourceFactory
    {
        /// <summary>Assets are served from the assembly's manifest resources.</summary>
        public static IAssetSource Create(Assembly assembly)
        {
            return new EmbeddedAssetSource(assembly);
        }
    }

    public sealed class DirectoryAssetSource : IAssetSource
    {
        private readonly string _directory;

        public DirectoryAssetSource(string directory)
        {
            _directory = directory;
        }

        public bool TryGet(string name, out byte[] content)
        {
            content = null;
            if (!AssetCatalog.IsAllowed(name)) return false;

            // Only a listed bare file name gets this far, so Path.Combine yields a file directly
            // inside _directory.
            string path = Path.Combine(_directory, name);
            if (!File.Exists(path)) return false;

            content = File.ReadAllBytes(path);
            return true;
        }
    }

    public sealed class EmbeddedAssetSource : IAssetSource
    {
        private readonly Assembly _assembly;

        public EmbeddedAssetSource(Assembly assembly)
        {
            _assembly = assembly;
        }

        public bool TryGet(string name, out byte[] content)
        {
            content = null;
            if (!AssetCatalog.IsAllowed(name)) return false;

            // The resource name is the file name prefixed with "playback.web.". A missing resource
            // gives a null stream, and the method returns false.
            using (var stream = _assembly.GetManifestResourceStream("playback.web." + name))
            {
                if (stream == null) return false;

                using (var buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    content = buffer.ToArray();
                    return true;
                }
            }
        }
    }

    public sealed class StaticAssetHandler : IPlaybackHandler
    {
        // Scripts only from the origin; inline styles are allowed.
        private const string PagePolicy =
            "default-src 'self'; img-src 'self' data: blob:; media-src 'self' blob:; " +
            "connect-src 'self'; style-src 'self' 'unsafe-inline'; script-src 'self'; " +
            "worker-src 'self' blob:; frame-ancestors 'none'; base-uri 'none'; form-action 'self'";

        private readonly IAssetSource _source;

        public StaticAssetHandler(IAssetSource source)
        {
            _source = source;
        }

        public bool RequiresSession { get { return false; } }

        public bool Matches(IPlaybackRequest request)
        {
            // Only GET requests match, so HEAD or POST to these paths is not served by this
            // handler.
            if (request.Method != "GET") return false;
            return NameOf(request.Path) != null;
        }

        public PlaybackReply Handle(IPlaybackRequest request, PlaybackSession session)
        {
            string name = NameOf(request.Path);
            byte[] content;
            // A name that is listed but that the source cannot supply also answers 404 not_found.
            if (name == null || !_source.TryGet(name, out content))
            {
                return PlaybackReply.Error(404, "not_found");
            }

            string etag = ETagOf(content);
            PlaybackReply reply;
            // This is an exact string comparison. A header with several tags, or with a weak W/
            // prefix, does not match and gets the full 200 body.
            if (request.GetHeader("If-None-Match") == etag)
            {
                reply = PlaybackReply.Empty(304);
            }
            else
            {
                reply = PlaybackReply.Bytes(200, AssetCatalog.ContentTypeOf(name), content);
            }

            // no-cache, always revalidated: after a service update the cached shell would otherwise
            // run a player built for different endpoints. The ETag keeps unchanged assets bandwidth-cheap.
            reply.Headers["ETag"] = etag;
            reply.Headers["Cache-Control"] = "no-cache";
            reply.Headers["X-Content-Type-Options"] = "nosniff";
            reply.Headers["Referrer-Policy"] = "same-origin";
            // Only the page gets this policy. "/playback", "/playback/" and "/playback/index.html"
            // all resolve to this name.
            if (name == "index.html") reply.Headers["Content-Security-Policy"] = PagePolicy;
            return reply;
        }

        private static string NameOf(string path)
        {
            // "/playback/sub/app.js" becomes "sub/app.js", fails the allow-list and yields null.
            if (path == "/playback" || path == "/playback/") return "index.html";
            if (!path.StartsWith("/playback/", StringComparison.Ordinal)) return null;

            string name = path.Substring("/playback/".Length);
            if (!AssetCatalog.IsAllowed(name)) return null;
            return name;
        }

        /// <summary>FNV-1a: a change-detection tag for a handful of small assets, not a security digest.</summary>
        private static string ETagOf(byte[] content)
        {
            ulong hash = 14695981039346656037UL;
            // Each byte is XORed into the 64-bit state, which is then multiplied with ulong
            // wraparound. The tag is the 16 lowercase hex digits wrapped in double quotes.
            foreach (byte b in content)
            {
                hash ^= b;
                hash *= 1099511628211UL;
            }
            return "\"" + hash.ToString("x16", CultureInfo.InvariantCulture) + "\"";
        }
    }
}
