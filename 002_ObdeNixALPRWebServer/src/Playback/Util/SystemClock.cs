/*
 * Supplies the real UTC time to code that takes an IClock.
 */
using System;

namespace ObdeNix.ALPR.WebServer.Playback.Util
{
    /// <summary>The system clock.</summary>
    public sealed class SystemClock : IClock
    {
        public DateTime UtcNow
        {
            get { return DateTime.UtcNow; }
        }
    }
}
