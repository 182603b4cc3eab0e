using System;
using System.Collections.Generic;

namespace ObdeNix.ALPR.WebServer.Playback.Contracts
{
    // Read-only access to the camera catalogue and recorded time ranges.
    public interface IPlaybackCatalog
    {
        IList<PlaybackCameraDto> GetCameras();

        // Days within the given year that have recordings for this camera.
        IList<DateTime> GetDaysWithRecords(int cameraId, int year);

        // Recorded segments in [from, to].
        IList<PlaybackTimeRecordDto> GetTimeRecords(int cameraId, DateTime from, DateTime to);

        // Events in [from, to].
        IList<PlaybackEventDto> GetEvents(int cameraId, DateTime from, DateTime to);

        // Server's UTC offset in minutes.
        int ServerUtcOffsetMinutes { get; }
    }
}
