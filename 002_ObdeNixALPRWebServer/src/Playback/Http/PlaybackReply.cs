using System.Collections.Generic;
using System.Text;
using ObdeNix.ALPR.WebServer.Playback.Util;

namespace ObdeNix.ALPR.WebServer.Playback.Http
{
    /// <summary>
    /// A fully buffered response. HLS segments and playlists are small enough
    /// that streaming them out is unnecessary, and buffering lets the router
    /// return uniform error bodies.
    /// </summary>
    public sealed class PlaybackReply
    {
        private const string JsonContentType = "application/json; charset=utf-8";

        /// <summary>
        /// Defaults are 200 and an empty body, so Empty(204) sends Content-Length 0.
        /// </summary>
        public int Status { get; set; }
        public string ContentType { get; set; }
        public byte[] Body { get; set; }

        /// <summary>Extra response headers, for example Retry-After.</summary>
        public IDictionary<string, string> Headers { get; private set; }

        /// <summary>Raw Set-Cookie header values. They cannot be combined into
        /// one header, so each is appended separately.</summary>
        public IList<string> SetCookies { get; private set; }

        public PlaybackReply()
        {
            Status = 200;
            Body = new byte[0];
            Headers = new Dictionary<string, string>();
            SetCookies = new List<string>();
        }

        public static PlaybackReply Json(int status, string json)
        {
            return new PlaybackReply
            {
                Status = status,
                ContentType = JsonContentType,
                Body = Encoding.UTF8.GetBytes(json)
            };
        }

        public static PlaybackReply Bytes(int status, string contentType, byte[] body)
        {
            return new PlaybackReply
            {
                Status = status,
                ContentType = contentType,
                Body = body
            };
        }

        /// <summary>A uniform error body: always JSON, code never the cause.</summary>
        public static PlaybackReply Error(int status, string code)
        {
            return Json(status, new JsonWriter().BeginObject().Field("error", code).EndObject().ToString());
        }

        /// <summary>
        /// ContentType stays null, so the writer sets no Content-Type header.
        /// </summary>
        public static PlaybackReply Empty(int status)
        {
            return new PlaybackReply { Status = status };
        }

        /// <summary>The body as text. Meaningful only for the text responses
        /// the module itself produces.</summary>
        public string BodyText() => Encoding.UTF8.GetString(Body);
    }
}
