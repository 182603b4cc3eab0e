/*
 * Serves JPEG images requested under /img/. The part of the URL path after that prefix must pass a
 * textual check: it must not start with a slash or backslash, must not contain a colon, and must
 * have no '..' segment. It then goes to WebServerHelper together with an optional default flag,
 * and the returned bytes and modification time become the response. One lazily created instance is
 * reused through Instance.
 */
using System;
using System.Net;
using ObdeNix.ALPR.WebServer.Helpers;
using ObdeNix.WebServer.Core.Base;
using ObdeNix.WebServer.Core.Controlllers;

namespace ObdeNix.ALPR.WebServer.Controlllers
{
    internal class ImageController : BaseController
    {
        private static ImageController _instance;

        public static ImageController Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ImageController();
                }

                return _instance;
            }
        }

        public FQHttpResponse Render(HttpListenerContext context)
        {
            bool isDefaultImage = false;
            // The flag is true only for "1" or "true" in any letter case; an absent or other value
            // leaves it false.
            if (context.Request.QueryString["default"]!= null)
            {
                string defaultStr = context.Request.QueryString["default"];
                isDefaultImage = defaultStr == "1" || defaultStr.ToLower() == "true";
            }
            DateTime lastModify;
            // Relies on routing sending only paths that begin with /img/: "/img/cars/1.jpg" leaves
            // "cars/1.jpg", while a path shorter than five characters makes Substring throw.
            string relativePath = context.Request.Url.AbsolutePath.Substring("/img/".Length);
            if (!IsRelativeInsideBase(relativePath))
            {
                return FQHttpResponse.NotFound();
            }
            byte[] imgBytes = WebServerHelper.LoadLocalImageByteArrayFromRelativePath(relativePath, out lastModify, isDefaultImage);
            // A null result from the helper, like a rejected path, answers 404.
            if (imgBytes == null)
            {
                return FQHttpResponse.NotFound();
            }
            return FQHttpResponse.ImageJPG(imgBytes, lastModify);
        }

        private static bool IsRelativeInsideBase(string relativePath)
        {
            // The check runs on the unescaped text, so "a/%2E%2E/b.jpg" becomes "a/../b.jpg" and
            // fails on its trimmed ".." segment.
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
