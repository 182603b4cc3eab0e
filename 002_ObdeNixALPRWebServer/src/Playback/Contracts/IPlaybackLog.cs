/*
 * Logging sink for playback code: exceptions as errors, text as info.
 */
namespace ObdeNix.ALPR.WebServer.Playback.Contracts
{
    // Tiny logging abstraction.
    public interface IPlaybackLog
    {
        void Error(System.Exception ex);
        void Info(string message);
    }
}
