using System.IO;
using System.Net;
using System.Text;

namespace ObdeNix.ALPR.WebServer.Playback.Http
{
    /// <summary>
    /// The only place that knows about <see cref="HttpListenerRequest"/>.
    /// Everything else sees <see cref="IPlaybackRequest"/>.
    /// </summary>
    public sealed class ListenerRequest : IPlaybackRequest
    {
        /// <summary>
        /// Counted in characters after decoding, not bytes: 65,536 characters.
        /// </summary>
        private const int MaxBodyChars = 64 * 1024;

        private readonly HttpListenerContext _context;

        public ListenerRequest(HttpListenerContext context)
        {
            _context = context;
        }

        public string Method => _context.Request.HttpMethod;
        /// <summary>
        /// AbsolutePath leaves out the query string, so hevc=1 never reaches HlsPath.
        /// </summary>
        public string Path => _context.Request.Url.AbsolutePath;

        public string ClientIp
        {
            get
            {
                // Empty string, not null, when the remote endpoint is unknown.
                return _context.Request.RemoteEndPoint == null
                    ? ""
                    : _context.Request.RemoteEndPoint.Address.ToString();
            }
        }

        public string GetQuery(string key) => _context.Request.QueryString[key];
        public string GetHeader(string name) => _context.Request.Headers[name];

        public string GetCookie(string name)
        {
            Cookie cookie = _context.Request.Cookies[name];
            return cookie == null ? null : cookie.Value;
        }

        public string ReadBodyText()
        {
            if (!_context.Request.HasEntityBody)
            {
                return "";
            }

            // Falls back to UTF-8 when the request names no charset.
            Encoding encoding = _context.Request.ContentEncoding ?? Encoding.UTF8;

            // Disposing the reader also closes the request input stream.
            using (var reader = new StreamReader(_context.Request.InputStream, encoding))
            {
                var buffer = new char[MaxBodyChars];
                // ReadBlock keeps reading until the buffer is full or the body ends, however it
                // arrives; a body past the buffer is an error rather than cut short.
                int read = reader.ReadBlock(buffer, 0, buffer.Length);
                // One extra read detects overflow: a body of exactly 65,536 characters passes, one
                // of 65,537 throws.
                if (reader.Read() >= 0) throw new InvalidDataException("request body is longer than " + MaxBodyChars + " characters");
                return read <= 0 ? "" : new string(buffer, 0, read);
            }
        }
    }
}
