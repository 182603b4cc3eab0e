/*
 * Serves the bookmark endpoints: listing the bookmarks of a period, saving one and deleting one by
 * id. Each handler reads the request fields through the base controller's GetRequestData and
 * checks the required keys in a fixed order, answering the first missing one with a 400. It then
 * hands the parsed values to a new BookmarkRepository and wraps the result as JSON. Saving and
 * deleting accept only POST.
 */
using System;
using System.Net;
using ObdeNix.ALPR.Repository.Models;
using ObdeNix.ALPR.Repository.Repositories;
using ObdeNix.Common.Helpers;
using ObdeNix.WebServer.Core.Base;
using ObdeNix.WebServer.Core.Controlllers;

namespace ObdeNix.ALPR.WebServer.Controlllers
{
    internal class BookmarkController : BaseController
    {
        private static BookmarkController _instance;
        /// <summary>
        /// The one shared instance is made on the first read and reused by every later request.
        /// </summary>
        public static BookmarkController Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new BookmarkController();
                }

                return _instance;
            }
        }

        /// <summary>The bookmarks in the period, of one camera when cameraId is given.</summary>
        public FQHttpResponse GetBookmarks(HttpListenerContext context)
        {
            var inpData = base.GetRequestData(context);
            if (!inpData.ContainsKey("fromTime"))
            {
                return FQHttpResponse.BadRequest("fromTime is required");
            }
            if (!inpData.ContainsKey("toTime"))
            {
                return FQHttpResponse.BadRequest("toTime is required");
            }
            int cameraId;
            // A cameraId that is absent or not an integer becomes null rather than a refusal, so
            // "abc" searches as if no camera had been given.
            int? camera = inpData.ContainsKey("cameraId") && int.TryParse(inpData["cameraId"], out cameraId) ? cameraId : (int?)null;
            BookmarkRepository repo = new BookmarkRepository();
            // Both times are converted only here, after both keys are known to be present.
            var data = repo.Search(Utils.ConvertStringToDateTime(inpData["fromTime"]), Utils.ConvertStringToDateTime(inpData["toTime"]), camera);
            return FQHttpResponse.Json(data);
        }

        /// <summary>A bookmark without id is added, one with an id is updated; answers the saved bookmark.</summary>
        public FQHttpResponse SaveBookmark(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "POST")
            {
                return FQHttpResponse.MethodNotAllowed();
            }
            var inpData = base.GetRequestData(context);
            // id starts at 0, so a request without an id saves with Id 0, the case the summary
            // gives for adding.
            int cameraId, id = 0;
            if (!inpData.ContainsKey("cameraId") || !int.TryParse(inpData["cameraId"], out cameraId))
            {
                return FQHttpResponse.BadRequest("cameraId is required");
            }
            if (!inpData.ContainsKey("time"))
            {
                return FQHttpResponse.BadRequest("time is required");
            }
            if (!inpData.ContainsKey("name"))
            {
                return FQHttpResponse.BadRequest("name is required");
            }
            if (inpData.ContainsKey("id"))
            {
                // A failed TryParse also leaves id at 0, so an id of "x" is saved as a new
                // bookmark rather than refused.
                int.TryParse(inpData["id"], out id);
            }
            BookmarkRepository repo = new BookmarkRepository();
            Bookmark saved = repo.Save(new Bookmark { Id = id, CameraId = cameraId, Time = Utils.ConvertStringToDateTime(inpData["time"]), Name = inpData["name"] });
            // A null from the repository's Save is answered 404 instead of an empty JSON body.
            if (saved == null)
            {
                return FQHttpResponse.NotFound();
            }
            return FQHttpResponse.Json(saved);
        }

        public FQHttpResponse DeleteBookmark(HttpListenerContext context)
        {
            if (context.Request.HttpMethod != "POST")
            {
                return FQHttpResponse.MethodNotAllowed();
            }
            var inpData = base.GetRequestData(context);
            int id;
            if (!inpData.ContainsKey("id") || !int.TryParse(inpData["id"], out id))
            {
                return FQHttpResponse.BadRequest("id is required");
            }
            BookmarkRepository repo = new BookmarkRepository();
            // Delete returning false gives 404; only a true result answers {"success": true}.
            if (!repo.Delete(id))
            {
                return FQHttpResponse.NotFound();
            }
            return FQHttpResponse.Json(new { success = true });
        }
    }
}
