/*
 * Exercises the server's JSON API over HTTP: each test calls the fixture's Get and Post helpers
 * and checks status codes and the parsed JSON bodies. Every time range is built around the
 * fixture's Day. The constructor builds a one-day fromTime/toTime query string that most tests
 * append. The Collection attribute puts this class in the same xUnit collection as FileTests, so
 * their tests do not run in parallel with each other.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ObdeNix.ALPR.Tests
{
    [Collection("server")]
    public class ApiTests
    {
        private readonly ServerFixture _server;
        private readonly string _period;

        public ApiTests(ServerFixture server)
        {
            _server = server;
            // Uri.EscapeDataString percent-encodes the space and the colons (%20, %3A), so a Day D
            // gives fromTime=D 00:00:00 and toTime=D+1 00:00:00, exactly one day.
            _period = "fromTime=" + Uri.EscapeDataString(server.Day.ToString("yyyy-MM-dd 00:00:00")) +
                "&toTime=" + Uri.EscapeDataString(server.Day.AddDays(1).ToString("yyyy-MM-dd 00:00:00"));
        }

        [Fact]
        public void VisitHistoryListsTheVisitsOfThePeriod()
        {
            // The second visit is three days before Day, outside _period, so only 30A-12345 should
            // be listed.
            _server.Sql("INSERT INTO VisitCustomers (Time, Plate, CameraId, ImagePath) VALUES (@p0, '30A-12345', 1, 'v/1.jpg'), (@p1, '29B-99999', 1, 'v/2.jpg')",
                _server.Day.AddHours(9), _server.Day.AddDays(-3));
            var visits = JArray.Parse(ServerFixture.Text(_server.Get("/api/visit-history?" + _period)));
            Assert.Single(visits);
            Assert.Equal("30A-12345", (string)visits[0]["plate"]);

            // A fromTime without a toTime must be refused with 400 rather than treated as an open
            // range.
            Assert.Equal(HttpStatusCode.BadRequest, _server.Get("/api/visit-history?fromTime=2026-01-01").StatusCode);
        }

        [Fact]
        public void CamerasAndTheirRecordsComeFromTheDatabase()
        {
            var cameras = JArray.Parse(ServerFixture.Text(_server.Get("/api/cameras")));
            // Assert.Equal on sequences also checks order, so the cameras must come back as Gate,
            // then Yard.
            Assert.Equal(new[] { "Gate", "Yard" }, cameras.ToObject<JObject[]>().Select(c => (string)c["name"]));

            var records = JArray.Parse(ServerFixture.Text(_server.Get("/api/record-datas?cameraId=1&" + _period)));
            Assert.Single(records);
            // The only record of camera 1 on Day is expected to start at 10:00.
            Assert.Equal(_server.Day.AddHours(10), (DateTime)records[0]["start"]);
            // Json.NET returns a JValue, not a C# null, for a property holding JSON null, so this
            // passes only when the record has no recordPath property at all.
            Assert.Null(records[0]["recordPath"]);
            Assert.Empty(JArray.Parse(ServerFixture.Text(_server.Get("/api/record-datas?cameraId=2&" + _period))));

            // Day-records takes date-only bounds; across Day-5 to Day+5 it should list just Day,
            // formatted yyyy-MM-dd.
            var days = JArray.Parse(ServerFixture.Text(_server.Get("/api/day-records?cameraId=1&fromTime=" +
                _server.Day.AddDays(-5).ToString("yyyy-MM-dd") + "&toTime=" + _server.Day.AddDays(5).ToString("yyyy-MM-dd"))));
            Assert.Equal(new[] { _server.Day.ToString("yyyy-MM-dd") }, days.ToObject<string[]>());

            // Without cameraId, record-datas must answer 400; the next line checks the same for
            // day-records without toTime.
            Assert.Equal(HttpStatusCode.BadRequest, _server.Get("/api/record-datas?" + _period).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, _server.Get("/api/day-records?cameraId=1&fromTime=2026-01-01").StatusCode);
        }

        [Fact]
        public void BookmarksAreSavedListedUpdatedAndDeleted()
        {
            // 10:01 on Day, inside _period.
            string time = _server.Day.AddHours(10).AddMinutes(1).ToString("yyyy-MM-dd HH:mm:ss");
            // A save without an id creates a bookmark and answers with it, including its new
            // positive id.
            var saved = JObject.Parse(ServerFixture.Text(_server.Post("/api/save-bookmark", "{\"cameraId\":1,\"time\":\"" + time + "\",\"name\":\"truck\"}")));
            int id = (int)saved["id"];
            Assert.True(id > 0);

            // Sending the same id again updates that bookmark: the list below must still hold one
            // entry, now renamed.
            var updated = _server.Post("/api/save-bookmark", "{\"id\":" + id + ",\"cameraId\":1,\"time\":\"" + time + "\",\"name\":\"red truck\"}");
            Assert.Equal("red truck", (string)JObject.Parse(ServerFixture.Text(updated))["name"]);
            var listed = JArray.Parse(ServerFixture.Text(_server.Get("/api/bookmarks?cameraId=1&" + _period)));
            Assert.Single(listed);
            Assert.Equal("red truck", (string)listed[0]["name"]);
            Assert.Empty(JArray.Parse(ServerFixture.Text(_server.Get("/api/bookmarks?cameraId=2&" + _period))));

            Assert.Equal(HttpStatusCode.OK, _server.Post("/api/delete-bookmark", "{\"id\":" + id + "}").StatusCode);
            // Listing without cameraId is expected to return no bookmarks once the only one is
            // deleted.
            Assert.Empty(JArray.Parse(ServerFixture.Text(_server.Get("/api/bookmarks?" + _period))));
            // A second delete of the same id finds nothing and must give 404.
            Assert.Equal(HttpStatusCode.NotFound, _server.Post("/api/delete-bookmark", "{\"id\":" + id + "}").StatusCode);
            // Save-bookmark accepts only POST, so a GET must give 405.
            Assert.Equal(HttpStatusCode.MethodNotAllowed, _server.Get("/api/save-bookmark").StatusCode);
            // A body without time must be refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, _server.Post("/api/save-bookmark", "{\"cameraId\":1,\"name\":\"x\"}").StatusCode);
        }

        [Fact]
        public void PostWithoutABodyLeavesTheServerRunning()
        {
            using (var client = new TcpClient("127.0.0.1", _server.Port))
            using (var stream = client.GetStream())
            {
                // Sent by hand over a raw socket so the POST carries neither Content-Length nor
                // Transfer-Encoding, which HttpListener answers itself with 411 before any route
                // runs.
                byte[] request = System.Text.Encoding.ASCII.GetBytes("POST /api/cancel-export-video HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
                stream.Write(request, 0, request.Length);
                Assert.StartsWith("HTTP/1.1 411", new StreamReader(stream).ReadLine());
            }
            // Gives the server's worker time to meet the already-answered request before the next
            // call checks that the server still serves.
            Thread.Sleep(500);
            Assert.Equal(HttpStatusCode.OK, _server.Get("/api/cameras").StatusCode);
        }
    }
}
