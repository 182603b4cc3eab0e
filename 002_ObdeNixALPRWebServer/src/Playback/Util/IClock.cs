using System;

namespace ObdeNix.ALPR.WebServer.Playback.Util
{
    // "Now" as UTC.
    public interface IClock
    {
        DateTime UtcNow { get; }
    }
}
