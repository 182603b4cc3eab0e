/*
 * Parses an HLS request path into a route, rejecting anything outside the fixed shape before any
 * part is converted. Camera and segment numbers are limited to nine digits, so int.Parse cannot
 * overflow (999,999,999 is below int.MaxValue). The route is set only on success and is null
 * otherwise.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ObdeNix.ALPR.WebServer.Playback.Hls
{
    /// <summary>
    /// The HLS URL grammar. Every component that becomes part of a file path
    /// or a video URI is matched against a bounded pattern first, so nothing
    /// below this point sees traversal input.
    /// </summary>
    public static class HlsPath
    {
        private static readonly Regex Number = new Regex("^[0-9]{1,9}\\z", RegexOptions.Compiled);
        private static readonly Regex RunId = new Regex("^[0-9]{14}\\z", RegexOptions.Compiled);
        private static readonly Regex Quality = new Regex("^[a-z0-9]{2,8}\\z", RegexOptions.Compiled);

        public static bool TryParse(string path, out HlsRoute route)
        {
            route = null;

            if (path == null)
            {
                return false;
            }

            // A leading slash makes the first element empty; a trailing slash adds an empty last
            // element, which then fails the length or name checks below.
            string[] segments = path.Split('/');

            // ["", "playback", "hls", camera, run, ...]
            if (segments.Length < 6 || segments[0] != "" || segments[1] != "playback" || segments[2] != "hls")
            {
                return false;
            }

            // Leading zeros pass, so camera "007" and "7" both parse to 7.
            if (!Number.IsMatch(segments[3]) || !RunId.IsMatch(segments[4]))
            {
                return false;
            }

            var parsed = new HlsRoute
            {
                CameraId = int.Parse(segments[3], CultureInfo.InvariantCulture),
                RunId = segments[4]
            };

            // The quality pattern allows no dot, so "master.m3u8" can never be taken for a quality
            // name, and the master route must be exactly six elements.
            if (segments.Length == 6 && segments[5] == "master.m3u8")
            {
                parsed.Kind = HlsRouteKind.Master;
                route = parsed;
                return true;
            }

            if (!Quality.IsMatch(segments[5]))
            {
                return false;
            }

            parsed.Quality = segments[5];

            if (segments.Length == 7 && segments[6] == "index.m3u8")
            {
                parsed.Kind = HlsRouteKind.Media;
                route = parsed;
                return true;
            }

            if (segments.Length == 7 && segments[6] == "init.mp4")
            {
                parsed.Kind = HlsRouteKind.Init;
                route = parsed;
                return true;
            }

            if (segments.Length == 8 && segments[6] == "seg" && segments[7].EndsWith(".m4s", StringComparison.Ordinal))
            {
                // Strips the four-character ".m4s" suffix: "12.m4s" gives "12", while a bare
                // ".m4s" gives an empty string that fails the digit check.
                string digits = segments[7].Substring(0, segments[7].Length - 4);

                if (!Number.IsMatch(digits))
                {
                    return false;
                }

                parsed.Kind = HlsRouteKind.Segment;
                parsed.SegmentIndex = int.Parse(digits, CultureInfo.InvariantCulture);
                route = parsed;
                return true;
            }

            return false;
        }
    }
}
