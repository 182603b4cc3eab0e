namespace ObdeNix.ALPR.Interface;

using ObdeNix.ALPR.UserControls.Base;
using ObdeNix.ALPR.WebServer.Playback.Contracts;
using System;

/// <summary>The playback portal's log, written into the program's log.</summary>
public sealed class PlaybackLog : IPlaybackLog
{
    public void Error(Exception ex)
    {
        Global.WriteLog(ex);
    }

    public void Info(string message)
    {
        Global.WriteLog(message);
    }
}
