// Stand-in for the HTTP server library the web server is built on: its log pages (dashboard,
// request log, statistics), plain HTML built from the request log.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using ObdeNix.WebServer.Core.Base;

namespace ObdeNix.WebServer.Core
{
    public class WebLogController
    {
        private static WebLogController _instance;

        public static WebLogController Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new WebLogController();
                }
                return _instance;
            }
        }

        public FQHttpResponse Dashboard(HttpListenerContext context)
        {
            var html = new StringBuilder();
            html.Append("<dl><dt>Address</dt><dd>").Append(WebUtility.HtmlEncode(RequestLog.Address)).Append("</dd>");
            html.Append("<dt>Started</dt><dd>").Append(RequestLog.StartTime.ToString("yyyy-MM-dd HH:mm:ss")).Append("</dd>");
            html.Append("<dt>Requests served</dt><dd>").Append(RequestLog.Total).Append("</dd>");
            html.Append("<dt>Failed requests</dt><dd>").Append(RequestLog.Failed).Append("</dd></dl>");
            return Page("Dashboard", html.ToString(), null);
        }

        public FQHttpResponse Log(HttpListenerContext context)
        {
            var html = new StringBuilder();
            AppendTable(html, RequestLog.Latest());
            return Page("Log", html.ToString(), null);
        }

        public FQHttpResponse Statistical(HttpListenerContext context)
        {
            List<RequestLogEntry> entries = RequestLog.Latest();
            var html = new StringBuilder("<h2>By path</h2>");
            AppendCounts(html, "Path", entries.GroupBy(e => e.Path));
            html.Append("<h2>By status</h2>");
            AppendCounts(html, "Status", entries.GroupBy(e => StatusText(e.Status)));
            return Page("Statistics", html.ToString(), null);
        }

        internal static FQHttpResponse Page(string title, string body, string head)
        {
            return FQHttpResponse.Html("<!DOCTYPE html><html><head><meta charset=\"utf-8\">" + head + "<title>" + title +
                "</title></head><body><nav><a href=\"/dashboard\">Dashboard</a> | <a href=\"/log\">Log</a> | " +
                "<a href=\"/statistical\">Statistics</a> | <a href=\"/stream-log\">Stream log</a></nav><h1>" + title +
                "</h1>" + body + "</body></html>");
        }

        internal static void AppendTable(StringBuilder html, IEnumerable<RequestLogEntry> entries)
        {
            html.Append("<table border=\"1\"><tr><th>Time</th><th>Client</th><th>Method</th><th>Path</th><th>Status</th><th>ms</th></tr>");
            foreach (RequestLogEntry e in entries)
            {
                html.Append("<tr><td>").Append(e.Time.ToString("yyyy-MM-dd HH:mm:ss"))
                    .Append("</td><td>").Append(WebUtility.HtmlEncode(e.ClientAddress))
                    .Append("</td><td>").Append(WebUtility.HtmlEncode(e.Method))
                    .Append("</td><td>").Append(WebUtility.HtmlEncode(e.Path))
                    .Append("</td><td>").Append(StatusText(e.Status))
                    .Append("</td><td>").Append(e.Milliseconds).Append("</td></tr>");
            }
            html.Append("</table>");
        }

        private static void AppendCounts(StringBuilder html, string name, IEnumerable<IGrouping<string, RequestLogEntry>> groups)
        {
            html.Append("<table border=\"1\"><tr><th>").Append(name).Append("</th><th>Requests</th></tr>");
            foreach (var group in groups.OrderByDescending(g => g.Count()))
            {
                html.Append("<tr><td>").Append(WebUtility.HtmlEncode(group.Key)).Append("</td><td>").Append(group.Count()).Append("</td></tr>");
            }
            html.Append("</table>");
        }

        /// <summary>A route that replied itself has no status here.</summary>
        private static string StatusText(int status)
        {
            return status == 0 ? "-" : status.ToString();
        }
    }
}
