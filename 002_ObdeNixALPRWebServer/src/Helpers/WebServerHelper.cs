using System;
using System.IO;

namespace ObdeNix.ALPR.WebServer.Helpers
{
    public static class WebServerHelper
    {
        /// <summary>The folder stored images, videos and exports live in; the start sets it from the settings.</summary>
        public static string StorageFolder { get; set; } = "storage";

        /// <summary>The path under the storage folder; relativePath is still percent-encoded, as it comes in the URL.</summary>
        public static string GetAbsoluteFilePath(string relativePath)
        {
            return Path.GetFullPath(Path.Combine(StorageFolder, Uri.UnescapeDataString(relativePath)));
        }

        /// <summary>
        /// The stored file's bytes; for a missing file the default image when isDefaultImage is set,
        /// else null.
        /// </summary>
        public static byte[] LoadLocalImageByteArrayFromRelativePath(string relativePath, out DateTime lastModify, bool isDefaultImage)
        {
            string path = GetAbsoluteFilePath(relativePath);
            if (File.Exists(path))
            {
                lastModify = File.GetLastWriteTimeUtc(path);
                return File.ReadAllBytes(path);
            }
            lastModify = File.GetLastWriteTimeUtc(typeof(WebServerHelper).Assembly.Location);
            if (!isDefaultImage)
            {
                return null;
            }
            using (var stream = typeof(WebServerHelper).Assembly.GetManifestResourceStream("default-image.jpg"))
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
    }
}
