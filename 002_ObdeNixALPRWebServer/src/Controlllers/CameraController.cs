/*
 * Serves the camera endpoints: the full camera list, one camera's recorded time ranges in a
 * period, and the days of a period that hold a recording. The two period queries share ReadPeriod,
 * which validates cameraId, fromTime and toTime and returns either a ready 400 response or null
 * with the parsed values. ExportPBVideoController calls ReadPeriod too, through the shared
 * Instance.
 */
using System;
using System.Linq;
using System.Net;
using ObdeNix.ALPR.Repository.Repositories;
using ObdeNix.Common.Helpers;
using ObdeNix.WebServer.Core.Base;
using ObdeNix.WebServer.Core.Controlllers;

namespace ObdeNix.ALPR.WebServer.Controlllers
{
    internal class CameraController : BaseController
    {
        private static CameraController _instance;
        /// <summary>
        /// The one shared instance is made on the first read and reused afterwards, also by the
        /// export controller.
        /// </summary>
        public static CameraController Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new CameraController();
                }

                return _instance;
            }
        }

        public FQHttpResponse GetCameras(HttpListenerContext context)
        {
            CameraRepository repo = new CameraRepository();
            // Unlike the period queries, the camera list takes no parameters and passes the
            // repository's rows straight to JSON.
            return FQHttpResponse.Json(repo.GetAll());
        }

        /// <summary>
        /// The camera's recorded ranges that overlap the period; the file paths stay on the server.
        /// </summary>
        public FQHttpResponse GetRecordDatas(HttpListenerContext context)
        {
            int cameraId;
            DateTime fromTime, toTime;
            FQHttpResponse refused = ReadPeriod(context, out cameraId, out fromTime, out toTime);
            if (refused != null)
            {
                return refused;
            }
            RecordRepository repo = new RecordRepository();
            // Only start and end are projected into anonymous objects, so RecordPath never reaches
            // the JSON.
            var data = repo.Search(cameraId, fromTime, toTime).Select(r => new { start = r.StartTime, end = r.EndTime });
            return FQHttpResponse.Json(data);
        }

        /// <summary>The days of the period that have a recording, as "yyyy-MM-dd".</summary>
        public FQHttpResponse GetDayRecords(HttpListenerContext context)
        {
            int cameraId;
            DateTime fromTime, toTime;
            FQHttpResponse refused = ReadPeriod(context, out cameraId, out fromTime, out toTime);
            if (refused != null)
            {
                return refused;
            }
            RecordRepository repo = new RecordRepository();
            // Each day is formatted as year, month and day alone: a day of 2024-03-05 becomes
            // "2024-03-05".
            var data = repo.GetDays(cameraId, fromTime, toTime).Select(d => d.ToString("yyyy-MM-dd"));
            return FQHttpResponse.Json(data);
        }

        /// <summary>Reads cameraId, fromTime and toTime; the refusal when one is missing, else null.</summary>
        internal FQHttpResponse ReadPeriod(HttpListenerContext context, out int cameraId, out DateTime fromTime, out DateTime toTime)
        {
            // The out values are set first because C# requires them on every return path, the
            // early refusals included; a caller given a refusal ignores them.
            var inpData = base.GetRequestData(context);
            cameraId = 0;
            fromTime = toTime = DateTime.MinValue;
            // The checks run in this order, so with several fields missing the cameraId message
            // comes back first; a cameraId of "12x" is refused just like a missing one.
            if (!inpData.ContainsKey("cameraId") || !int.TryParse(inpData["cameraId"], out cameraId))
            {
                return FQHttpResponse.BadRequest("cameraId is required");
            }
            if (!inpData.ContainsKey("fromTime"))
            {
                return FQHttpResponse.BadRequest("fromTime is required");
            }
            if (!inpData.ContainsKey("toTime"))
            {
                return FQHttpResponse.BadRequest("toTime is required");
            }
            // The times are parsed only once all three keys are known to exist.
            fromTime = Utils.ConvertStringToDateTime(inpData["fromTime"]);
            toTime = Utils.ConvertStringToDateTime(inpData["toTime"]);
            // Null is the signal that the period was accepted and the out values hold it.
            return null;
        }
    }
}
