/*
 * Maps a request's URL path to the controller that answers it, testing paths in a fixed order and
 * returning the first match; anything unmatched gets a not-found response. Playback paths go first
 * to PlaybackEntry, which replies on a worker thread. Two /master paths pass messages to the host
 * callback held by the server instance. The static helpers build absolute image and video URLs
 * that lead back into this routing.
 */
using ObdeNix.ALPR.WebServer.Base;
using ObdeNix.ALPR.WebServer.Controlllers;
using ObdeNix.ALPR.WebServer.Playback;
using ObdeNix.Common.Base;
using ObdeNix.WebServer.Core;
using ObdeNix.WebServer.Core.Base;
using System;
using System.Net;

namespace ObdeNix.ALPR.WebServer
{
    public class Route
    {
        public static FQHttpResponse Process(HttpListenerContext context)
        {
            // AbsolutePath excludes the query string, so /api/cameras?id=1 still matches the exact
            // test for /api/cameras.
            var path = context.Request.Url.AbsolutePath;

            // The playback portal is handled on a worker thread.
            if (path == "/playback" || path.StartsWith("/playback/"))
            {
                // Only /playback itself or paths under /playback/ go here; /playbackx does not
                // match and falls through to not-found.
                return PlaybackEntry.Process(context);
            }

            #region "Api"
            if (path == "/api/cameras")
            {
                return CameraController.Instance.GetCameras(context);
            }
            else if (path == "/api/record-datas")
            {
                return CameraController.Instance.GetRecordDatas(context);
            }
            else if (path == "/api/day-records")
            {
                return CameraController.Instance.GetDayRecords(context);
            }
            else if (path == "/api/bookmarks")
            {
                return BookmarkController.Instance.GetBookmarks(context);
            }
            else if (path == "/api/save-bookmark")
            {
                return BookmarkController.Instance.SaveBookmark(context);
            }
            else if (path == "/api/delete-bookmark")
            {
                return BookmarkController.Instance.DeleteBookmark(context);
            }
            else if (path.StartsWith("/api/visit-history"))
            {
                return VisitCustomerController.Instance.GetVisitCustomers(context);
            }
            else if (path.StartsWith("/api/recognition"))
            {
                // From here on most tests are prefixes, so a path such as /api/recognition/abc
                // reaches the recognition controller; a new route that shares a prefix with an
                // earlier one must be placed before it.
                return RecognitionController.Instance.Recognition(context);
            }
            else if (path.StartsWith("/api/export-video-process"))
            {
                return ExportPBVideoController.Instance.GetExportVideoProcess(context);
            }
            else if (path.StartsWith("/api/cancel-export-video"))
            {
                return ExportPBVideoController.Instance.CancelExportVideo(context);
            }
            else if (path.StartsWith("/api/start-export-video"))
            {
                return ExportPBVideoController.Instance.StartExportVideo(context);
            }
            else if (path.StartsWith("/download-video/"))
            {
                return VideoController.Instance.Download(context);
            }
            else if (path.StartsWith("/video/"))
            {
                return VideoController.Instance.Render(context);
            }
            else if (path.StartsWith("/img/"))
            {
                return ImageController.Instance.Render(context);
            }
            else if (path.StartsWith("/master/resurrected"))
            {
                // Forwards a notification to the host through the callback given to
                // MyHttpServer.Start; the APIResponse it returns is discarded and the reply is Ok.
                MyHttpServer.Instance.WrapperFunc(WRAPPER_MESSAGE_ENUM.MASTER_RESURRECTED, null);
                return FQHttpResponse.Ok("Ok");
            }
            else if (path.StartsWith("/master/setting"))
            {
                // Asks the host for its settings through the same callback and sends back its
                // APIResponse as JSON.
                return FQHttpResponse.Json(MyHttpServer.Instance.WrapperFunc(WRAPPER_MESSAGE_ENUM.MASTER_SYNC_SETTING, null));
            }
            #endregion

            #region Page
            else if (path == "/dashboard")
            {
                return WebLogController.Instance.Dashboard(context);
            }
            else if (path == "/stream-log")
            {
                return StreamLogController.Instance.View(context);
            }
            else if (path == "/stream-log/start")
            {
                return StreamLogController.Instance.Start(context);
            }
            else if (path == "/stream-log/stop")
            {
                return StreamLogController.Instance.Stop(context);
            }
            else if (path == "/log")
            {
                return WebLogController.Instance.Log(context);
            }
            else if (path == "/statistical")
            {
                return WebLogController.Instance.Statistical(context);
            }
            else if (path == "/")
            {
                // The root path shows the same dashboard as /dashboard.
                return WebLogController.Instance.Dashboard(context);
            }
            #endregion

            // Reached for any path that matched none of the tests above.
            return FQHttpResponse.NotFound();
        }

        public static string GetImageRouteUrl(string img)
        {
            // For example the image name a.jpg gives the server address followed by /img/a.jpg, a
            // path that the /img/ branch of Process routes to ImageController.
            return string.Format("{0}/img/{1}", MyHttpServer.Instance.GetWebServerAddress(), img);
        }

        public static string GetVideoRouteUrl(string video)
        {
            return string.Format("{0}/video/{1}", MyHttpServer.Instance.GetWebServerAddress(), video);
        }

    }
}
