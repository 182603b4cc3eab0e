/*
 * Result of HlsPath.TryParse; Quality stays null for master routes, and SegmentIndex stays 0
 * except for segments.
 */
namespace ObdeNix.ALPR.WebServer.Playback.Hls
{
    public sealed class HlsRoute
    {
        public HlsRouteKind Kind { get; set; }
        public int CameraId { get; set; }
        public string RunId { get; set; }
        public string Quality { get; set; }
        public int SegmentIndex { get; set; }
    }
}
