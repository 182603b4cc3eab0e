/*
 * Adapts the program's camera, record and event repositories to the playback portal's catalog
 * contract. Each method opens a fresh repository, queries it and copies the rows into the portal's
 * own DTO types, and the server's current UTC offset is exposed beside them.
 */
namespace ObdeNix.ALPR.Interface;

using ObdeNix.ALPR.Repository.Repositories;
using ObdeNix.ALPR.WebServer.Playback.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>The program's cameras, recordings and events for the playback portal.</summary>
public sealed class PlaybackCatalog : IPlaybackCatalog
{
    public IList<PlaybackCameraDto> GetCameras()
    {
        return new CameraRepository().GetAll()
            .Select(c => new PlaybackCameraDto { Id = c.Id, Name = c.Name, Group = c.Group })
            .ToList();
    }

    public IList<DateTime> GetDaysWithRecords(int cameraId, int year)
    {
        // The year is passed as its January 1 and the January 1 after it, so year 2024 asks for
        // days between 2024-01-01 and 2025-01-01.
        var yearStart = new DateTime(year, 1, 1);
        return new RecordRepository().GetDays(cameraId, yearStart, yearStart.AddYears(1));
    }

    public IList<PlaybackTimeRecordDto> GetTimeRecords(int cameraId, DateTime from, DateTime to)
    {
        return new RecordRepository().Search(cameraId, from, to)
            .Select(r => new PlaybackTimeRecordDto { Start = r.StartTime, End = r.EndTime, RecordPath = r.RecordPath })
            .ToList();
    }

    public IList<PlaybackEventDto> GetEvents(int cameraId, DateTime from, DateTime to)
    {
        return new EventRepository().Search(cameraId, from, to)
            .Select(e => new PlaybackEventDto { Start = e.StartTime, End = e.EndTime, IsMotion = e.IsMotion })
            .ToList();
    }

    public int ServerUtcOffsetMinutes
    {
        // The offset is taken at the current moment, so it follows daylight saving: a zone at
        // UTC+1 in winter and UTC+2 in summer gives 60 or 120.
        get { return (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes; }
    }
}
