/*
 * Names four HLS request kinds: master and media playlists, init, segments.
 */
using ObdeNix.ALPR.WebServer.Playback.Assets;
using ObdeNix.ALPR.WebServer.Playback.Http;

namespace ObdeNix.ALPR.WebServer.Playback.Hls
{
    public enum HlsRouteKind
    {
        Master,
        Media,
        Init,
        Segment
    }
}
