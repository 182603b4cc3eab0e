/*
 * Serves recorded video files under /video/ for playback and under /download-video/ as downloads.
 * Both actions strip their prefix and run the same checks on the unescaped rest: no leading slash
 * or backslash, no colon, and no '..' segment. They then resolve the path through
 * WebServerHelper.GetAbsoluteFilePath and require that the file exists. Every failure answers 400
 * with one shared message rather than 404.
 */
using ObdeNix.ALPR.WebServer.Helpers;
using ObdeNix.WebServer.Core.Base;
using ObdeNix.WebServer.Core.Controlllers;
using System;
using System.IO;
using System.Net;

namespace ObdeNix.ALPR.WebServer.Controlllers
{
    internal class VideoController : BaseController
    {
        private static VideoController _instance;

        public static VideoController Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new VideoController();
                }

                return _instance;
            }
        }

        public FQHttpResponse Render(HttpListenerContext context)
        {
            // "/video/cam1/a.mp4" leaves "cam1/a.mp4"; routing must guarantee the prefix, or a
            // shorter path makes Substring throw.
            string relativePath = context.Request.Url.AbsolutePath.Substring("/video/".Length);
            if (!IsRelativeInsideBase(relativePath))
            {
                return FQHttpResponse.BadRequest("video file name not found");
            }
            string absFilePath = WebServerHelper.GetAbsoluteFilePath(relativePath);
            // A name that passes the textual check but is absent on disk also gets 400.
            if (!File.Exists(absFilePath))
            {
                return FQHttpResponse.BadRequest("video file name not found");
            }
            // Render passes the file's UTC last-write time along with the MP4, while Download
            // sends only the path.
            DateTime lastWrite = File.GetLastWriteTimeUtc(absFilePath);
            return FQHttpResponse.VideoMP4(absFilePath, lastWrite);
        }

        public FQHttpResponse Download(HttpListenerContext context)
        {
            string relativePath = context.Request.Url.AbsolutePath.Substring("/download-video/".Length);
            if (!IsRelativeInsideBase(relativePath))
            {
                return FQHttpResponse.BadRequest("video file name not found");
            }
            string absFilePath = WebServerHelper.GetAbsoluteFilePath(relativePath);
            if (!File.Exists(absFilePath))
            {
                return FQHttpResponse.BadRequest("video file name not found");
            }
            return FQHttpResponse.Download(absFilePath);
        }

        /// <summary>
        /// Same rule as ImageController's copy, checked after unescaping so that "%2E%2E" counts as
        /// "..".
        /// </summary>
        private static bool IsRelativeInsideBase(string relativePath)
        {
            string decoded = Uri.UnescapeDataString(relativePath);
            if (decoded.StartsWith("/") || decoded.StartsWith("\\") || decoded.Contains(":"))
            {
                return false;
            }
            foreach (string part in decoded.Split('/', '\\'))
            {
                if (part.Trim() == "..")
                {
                    return false;
                }
            }
            return true;
        }
    }
}
