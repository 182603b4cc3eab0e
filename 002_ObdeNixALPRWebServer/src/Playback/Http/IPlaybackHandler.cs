using ObdeNix.ALPR.WebServer.Playback.Http;

namespace ObdeNix.ALPR.WebServer.Playback.Http
{
    // A single route.
    public interface IPlaybackHandler
    {
        // True if this handler owns the request.
        bool Matches(IPlaybackRequest request);
        /// <summary>
        /// Session may be null for routes where RequiresSession is false.
        /// </summary>
        PlaybackReply Handle(IPlaybackRequest request, Security.PlaybackSession session);

        // Whether the route needs an authenticated session.
        bool RequiresSession { get; }
    }
}
