/*
 * Checks the server's own request bookkeeping: the /log page, the dashboard counters on "/", the
 * per-path and per-status table on /statistical, and the /stream-log capture that is switched by
 * start and stop. All test classes share one running server, so counts can already include other
 * tests' requests. The assertions therefore use lower bounds or before-and-after differences
 * rather than exact totals.
 */
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace ObdeNix.ALPR.Tests
{
    [Collection("server")]
    public class LogPageTests
    {
        private readonly ServerFixture _server;

        public LogPageTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void LogAndDashboardShowTheRequests()
        {
            // The & in this path checks that the log shows it as &amp; rather than raw, and the
            // request also produces the 404 that the failed counter needs.
            Assert.Equal(HttpStatusCode.NotFound, _server.Get("/no-such-page-&x").StatusCode);
            _server.Get("/api/cameras");
            string log = ServerFixture.Text(_server.Get("/log"));
            // Newest first, and the client's path HTML-encoded.
            Assert.Matches("<td>/api/cameras</td><td>200</td>.*<td>/no-such-page-&amp;x</td><td>404</td>", log);

            string dashboard = ServerFixture.Text(_server.Get("/"));
            Assert.Contains(":" + _server.Port, dashboard);
            // Three requests precede this dashboard read in this test (the 404, /api/cameras and
            // /log), which gives the lower bounds below.
            int served = int.Parse(Regex.Match(dashboard, "Requests served</dt><dd>(\\d+)").Groups[1].Value);
            int failed = int.Parse(Regex.Match(dashboard, "Failed requests</dt><dd>(\\d+)").Groups[1].Value);
            Assert.True(served >= 3 && failed >= 1 && failed < served);
        }

        [Fact]
        public void StatisticsCountByPathAndStatus()
        {
            // Counts are read before the requests because earlier tests on the shared server may
            // already have rows for /api/cameras and 404.
            string before = ServerFixture.Text(_server.Get("/statistical"));
            int cameras = Count(before, "/api/cameras"), notFound = Count(before, "404");
            _server.Get("/api/cameras");
            _server.Get("/api/cameras");
            // /missing adds exactly one to the 404 row. Tests in one xUnit collection do not run
            // in parallel, so no other request lands in between.
            _server.Get("/missing");
            string after = ServerFixture.Text(_server.Get("/statistical"));
            Assert.Equal(cameras + 2, Count(after, "/api/cameras"));
            Assert.Equal(notFound + 1, Count(after, "404"));
        }

        /// <summary>
        /// Finds the row whose first cell is exactly the key and returns its count. A missing row
        /// counts as 0, so a path seen for the first time gives a difference of its full count.
        /// </summary>
        private static int Count(string page, string key)
        {
            Match match = Regex.Match(page, "<tr><td>" + Regex.Escape(key) + "</td><td>(\\d+)</td></tr>");
            return match.Success ? int.Parse(match.Groups[1].Value) : 0;
        }

        [Fact]
        public void StreamLogShowsOnlyTheRequestsWhileStreaming()
        {
            _server.Get("/before-streaming");
            // The client does not follow redirects, so the Location of the start response can be
            // read directly.
            Assert.Equal("/stream-log", _server.Get("/stream-log/start").Headers.Location.OriginalString);
            _server.Get("/while-streaming");
            _server.Get("/stream-log/stop");
            _server.Get("/after-streaming");
            string view = ServerFixture.Text(_server.Get("/stream-log"));
            Assert.Contains("/while-streaming", view);
            Assert.DoesNotContain("/before-streaming", view);
            Assert.DoesNotContain("/after-streaming", view);
            // The stream view is expected to reload itself through a meta refresh tag.
            Assert.Contains("http-equiv=\"refresh\"", view);
        }
    }
}
