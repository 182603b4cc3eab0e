/*
 * Runs a single background export at a time. StartExportVideo turns a camera's recordings over a
 * period into a list of existing files, writes an ffconcat list beside the output and launches
 * ffmpeg to copy the video stream into one MP4 under the storage folder's exports path. A
 * background thread in Follow reads ffmpeg's progress lines into a percent and sets the final
 * state when the process ends. The state, percent, process and paths are shared between requests
 * and that thread and are changed under _lockExport; GetExportVideoProcess polls them and
 * CancelExportVideo kills the running process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using ObdeNix.ALPR.Repository.Repositories;
using ObdeNix.ALPR.WebServer.Helpers;
using ObdeNix.ALPR.WebServer.Playback.Contracts;
using ObdeNix.ALPR.WebServer.Playback.Domain;
using ObdeNix.WebServer.Core.Base;
using ObdeNix.WebServer.Core.Controlllers;

namespace ObdeNix.ALPR.WebServer.Controlllers
{
    /// <summary>
    /// Cuts a camera's recordings of a period into one MP4 under the storage folder, one export at a
    /// time, in the background.
    /// </summary>
    internal class ExportPBVideoController : BaseController
    {
        private static ExportPBVideoController _instance;
        /// <summary>
        /// The one shared instance is made on the first read, so every request sees the same export
        /// state.
        /// </summary>
        public static ExportPBVideoController Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ExportPBVideoController();
                }

                return _instance;
            }
        }

        private readonly object _lockExport = new object();
        /// <summary>
        /// The process marks which export is current: Follow compares it with its own process so a
        /// thread from an earlier, cancelled export never overwrites a newer export's state.
        /// </summary>
        private Process _process;
        /// <summary>
        /// Moves from "none" to "running", then to "done", "failed" or "cancelled"; a new export
        /// may start from any state but "running".
        /// </summary>
        private string _state = "none";
        private int _percent;
        private string _outputFile;
        private string _relativePath;

        public FQHttpResponse StartExportVideo(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "POST")
            {
                return FQHttpResponse.MethodNotAllowed();
            }
            int cameraId;
            DateTime fromTime, toTime;
            FQHttpResponse refused = CameraController.Instance.ReadPeriod(context, out cameraId, out fromTime, out toTime);
            if (refused != null)
            {
                return refused;
            }

            // The files are found as playback finds them, over the records clipped to the period.
            var records = new RecordRepository().Search(cameraId, fromTime, toTime).Select(r => new PlaybackTimeRecordDto
            {
                Start = r.StartTime < fromTime ? fromTime : r.StartTime,
                End = r.EndTime > toTime ? toTime : r.EndTime,
                RecordPath = r.RecordPath
            }).ToList();
            // Files are gathered in day order and, within a day, in the order the runs and
            // resolver give them, which becomes the order of the concatenation.
            var files = new List<string>();
            DateTime firstFileStart = DateTime.MinValue;
            // Visits each calendar day from fromTime's date while the day starts before toTime:
            // 2024-03-05 22:00 to 2024-03-06 02:00 visits the 5th and the 6th.
            for (DateTime day = fromTime.Date; day < toTime; day = day.AddDays(1))
            {
                foreach (PlaybackRun run in RunBuilder.Build(records, day))
                {
                    foreach (MediaRunFile file in RunFileResolver.Resolve(run, File.Exists))
                    {
                        // Only the first file found fixes firstFileStart, as its day plus its
                        // start in seconds: day 2024-03-05 with WallStartSec 79200 gives 22:00.
                        if (files.Count == 0)
                        {
                            firstFileStart = day.AddSeconds(file.WallStartSec);
                        }
                        files.Add(file.Path);
                    }
                }
            }
            // With no file found the request is refused before any shared state changes.
            if (files.Count == 0)
            {
                return FQHttpResponse.BadRequest("no recording in the period");
            }

            // The export starts at the later of fromTime and the first file's start: first file at
            // 21:58 and fromTime 22:00 gives a start of 22:00 and a seek of 120 s into the
            // concatenation, while a first file at 22:05 gives 22:05 and a seek of 0.
            DateTime start = fromTime > firstFileStart ? fromTime : firstFileStart;
            double duration = (toTime - start).TotalSeconds;
            // Checking for a running export and setting "running" under one lock keeps two
            // requests from both starting.
            lock (_lockExport)
            {
                if (_state == "running")
                {
                    return FQHttpResponse.BadRequest("an export is running");
                }
                // The name comes from the camera and the period, as
                // "exports/camera3_20240305220000_20240306020000.mp4"; the same request again
                // reuses the name, and -y lets ffmpeg overwrite it.
                _relativePath = "exports/camera" + cameraId + "_" + fromTime.ToString("yyyyMMddHHmmss") + "_" + toTime.ToString("yyyyMMddHHmmss") + ".mp4";
                _outputFile = WebServerHelper.GetAbsoluteFilePath(_relativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(_outputFile));
                // The list sits beside the output with ".txt" added, and Follow deletes it once
                // ffmpeg ends.
                string list = _outputFile + ".txt";
                // Each path is put in single quotes, and a quote inside it is written '\'' to
                // close, escape and reopen the quoting.
                File.WriteAllLines(list, new[] { "ffconcat version 1.0" }.Concat(files.Select(f => "file '" + f.Replace("'", "'\\''") + "'")));
                // -progress pipe:1 writes key=value progress lines to standard output for Follow;
                // -ss before -i seeks the concatenated input; -t caps the output at the period's
                // remaining length; -safe 0 allows absolute paths in the list; only the first
                // video stream is copied without re-encoding, and +faststart moves the index to
                // the file's front.
                _process = MediaProcess.Start("ffmpeg", new[]
                {
                    "-y", "-nostats", "-loglevel", "error", "-progress", "pipe:1",
                    "-ss", (start - firstFileStart).TotalSeconds.ToString(CultureInfo.InvariantCulture),
                    "-f", "concat", "-safe", "0", "-i", list,
                    "-t", duration.ToString(CultureInfo.InvariantCulture),
                    "-map", "0:v:0", "-c", "copy", "-movflags", "+faststart", _outputFile
                });
                _state = "running";
                _percent = 0;
                // A local copy hands the thread this export's process even if _process changes
                // later.
                Process process = _process;
                new Thread(() => Follow(process, duration, list)) { IsBackground = true }.Start();
            }
            // The path is returned at once, while the status endpoint reports it only after the
            // state reaches "done".
            return FQHttpResponse.Json(new { state = "running", path = _relativePath });
        }

        /// <summary>The export's state (none, running, done, failed, cancelled), its percent, and once done the path for /download-video/.</summary>
        public FQHttpResponse GetExportVideoProcess(HttpListenerContext context)
        {
            lock (_lockExport)
            {
                // The path is given only in the "done" state, so a running or failed export offers
                // nothing to download.
                return FQHttpResponse.Json(new { state = _state, percent = _percent, path = _state == "done" ? _relativePath : null });
            }
        }

        public FQHttpResponse CancelExportVideo(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "POST")
            {
                return FQHttpResponse.MethodNotAllowed();
            }
            lock (_lockExport)
            {
                // Only a running export can be cancelled; any other state is answered 400.
                if (_state != "running")
                {
                    return FQHttpResponse.BadRequest("no export is running");
                }
                // "cancelled" is set before the kill, so Follow, seeing the process end, finds the
                // state no longer "running" and leaves it; the partial output is deleted only
                // after the process has exited.
                _state = "cancelled";
                _process.Kill();
                _process.WaitForExit();
                File.Delete(_outputFile);
            }
            return FQHttpResponse.Json(new { state = "cancelled" });
        }

        /// <summary>Reads ffmpeg's progress lines until it ends.</summary>
        private void Follow(Process process, double duration, string list)
        {
            string line;
            // ReadLine returns null once ffmpeg closes its standard output, which ends the loop
            // when the process exits.
            while ((line = process.StandardOutput.ReadLine()) != null)
            {
                long outTimeUs;
                if (line.StartsWith("out_time_us=") && long.TryParse(line.Substring("out_time_us=".Length), out outTimeUs))
                {
                    lock (_lockExport)
                    {
                        if (_process == process && _state == "running")
                        {
                            // out_time_us is microseconds: dividing by 10000 gives hundredths of a
                            // second, and dividing that by the duration in seconds gives a
                            // percent; 30,000,000 over a 120 s export gives 3000 / 120 = 25. The
                            // cap at 99 keeps 100 for a successful exit.
                            _percent = (int)Math.Max(0, Math.Min(99, outTimeUs / 10000 / duration));
                        }
                    }
                }
            }
            // Waiting for the exit makes ExitCode readable; the list file is removed whatever the
            // outcome.
            process.WaitForExit();
            File.Delete(list);
            lock (_lockExport)
            {
                // A cancelled export, or one already replaced by a newer export, leaves the state
                // as it is.
                if (_process != process || _state != "running")
                {
                    return;
                }
                // Exit code 0 marks the export done at 100 percent; any other code marks it failed
                // and removes the partial output.
                if (process.ExitCode == 0)
                {
                    _state = "done";
                    _percent = 100;
                }
                else
                {
                    _state = "failed";
                    File.Delete(_outputFile);
                }
            }
        }
    }
}
