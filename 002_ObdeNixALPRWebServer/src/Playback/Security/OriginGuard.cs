using System;

namespace ObdeNix.ALPR.WebServer.Playback.Security
{
    /// <summary>
    /// Blocks POST from another site. A missing Origin (curl, the WebView) is allowed;
    /// GET is not checked because it changes nothing.
    /// </summary>
    public static class OriginGuard
    {
        public static bool IsAllowed(string origin, string host)
        {
            if (string.IsNullOrEmpty(origin))
            {
                return true;
            }
            if (string.IsNullOrEmpty(host))
            {
                return false;
            }
            Uri uri;
            if (!Uri.TryCreate(origin, UriKind.Absolute, out uri))
            {
                return false;
            }
            string expected = uri.IsDefaultPort ? uri.Host : uri.Host + ":" + uri.Port;
            return string.Equals(expected, host, StringComparison.OrdinalIgnoreCase);
        }
    }
}
