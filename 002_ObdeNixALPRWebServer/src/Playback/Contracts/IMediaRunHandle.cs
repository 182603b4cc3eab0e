using System;

namespace ObdeNix.ALPR.WebServer.Playback.Contracts
{
    // An opened run; Dispose releases what the media implementation holds for it.
    public interface IMediaRunHandle : IDisposable
    {
    }
}
