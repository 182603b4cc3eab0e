namespace ObdeNix.ALPR.WebServer.Playback.Contracts
{
    // Media access for playback: probing, runs of files, init and segment building.
    public interface IPlaybackMedia
    {
        /// <summary>
        /// When false, callers should not ask for a quality that would need re-encoding.
        /// </summary>
        bool SupportsTranscode { get; }
        MediaProbe Probe(string path);
        /// <summary>
        /// The run description comes back through the out parameter. The handle is then passed to
        /// the build calls.
        /// </summary>
        IMediaRunHandle OpenRun(System.Collections.Generic.IList<MediaRunFile> files, out MediaRun run);
        byte[] BuildInit(IMediaRunHandle handle, string quality);
        /// <summary>
        /// segmentIndex counts within the run opened by the handle.
        /// </summary>
        byte[] BuildSegment(IMediaRunHandle handle, int segmentIndex, string quality);
    }
}
