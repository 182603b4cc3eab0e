// Stand-in for the HTTP server library the web server is built on: the live stream log, the
// requests that arrived between /stream-log/start and /stream-log/stop.
using System.Linq;
using System.Net;
using System.Text;
using ObdeNix.WebServer.Core.Base;

namespace ObdeNix.WebServer.Core
{
    public class StreamLogController
    {
        private static StreamLogController _instance;
        private long _fromId = long.MaxValue;
        private long _toId = long.MaxValue;

        public static StreamLogController Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new StreamLogController();
                }
                return _instance;
            }
        }

        public FQHttpResponse View(HttpListenerContext context)
        {
            bool streaming = _toId == long.MaxValue && _fromId != long.MaxValue;
            var html = new StringBuilder("<p>");
            html.Append(streaming ? "Streaming. <a href=\"/stream-log/stop\">Stop</a>" : "Stopped. <a href=\"/stream-log/start\">Start</a>");
            html.Append("</p>");
            WebLogController.AppendTable(html, RequestLog.Latest().Where(e => e.Id > _fromId && e.Id < _toId));
            return WebLogController.Page("Stream log", html.ToString(), "<meta http-equiv=\"refresh\" content=\"3\">");
        }

        public FQHttpResponse Start(HttpListenerContext context)
        {
            _fromId = RequestLog.LastId;
            _toId = long.MaxValue;
            return FQHttpResponse.Redirect("/stream-log");
        }

        public FQHttpResponse Stop(HttpListenerContext context)
        {
            if (_toId == long.MaxValue)
            {
                _toId = RequestLog.LastId;
            }
            return FQHttpResponse.Redirect("/stream-log");
        }
    }
}
