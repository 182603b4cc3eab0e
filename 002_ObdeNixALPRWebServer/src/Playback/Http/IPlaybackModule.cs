using ObdeNix.ALPR.WebServer.Playback.Http;
using System.Collections.Generic;
using System.Linq;

namespace ObdeNix.ALPR.WebServer.Playback.Http
{
    // One feature module; creates its handlers from the shared context.
    public interface IPlaybackModule
    {
        /// <summary>
        /// Handlers get their shared services from the context and do not build their own.
        /// </summary>
        IEnumerable<IPlaybackHandler> CreateHandlers(PlaybackContext context);
    }
}
