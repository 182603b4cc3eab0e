/*
 * Checks how the server serves stored files and exports video. Store writes bytes under the
 * fixture's Storage folder; the tests then fetch them through /img, /video and /download-video.
 * The export tests drive the export job through its start, progress and cancel endpoints. They
 * poll it with WaitWhileRunning and measure the exported clip by running ffprobe through the
 * fixture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ObdeNix.ALPR.Tests
{
    [Collection("server")]
    public class FileTests
    {
        private readonly ServerFixture _server;

        public FileTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Creates any missing folders so nested paths such as plates/a b.jpg work, and returns the
        /// bytes for comparing with what the server sends back.
        /// </summary>
        private byte[] Store(string relativePath, byte[] content)
        {
            string path = Path.Combine(_server.Storage, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
            return content;
        }

        [Fact]
        public void StoredImagesAreServedWithTheirTime()
        {
            byte[] image = Store("plates/a b.jpg", new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 9, 9 });
            // The stored name holds a space, so the URL carries %20 and the server must decode it
            // before looking the file up.
            var response = _server.Get("/img/plates/a%20b.jpg");
            Assert.Equal("image/jpeg", response.Content.Headers.ContentType.MediaType);
            Assert.Equal(image, response.Content.ReadAsByteArrayAsync().Result);
            // Both sides are formatted with "r" (RFC 1123), which keeps whole seconds, so the
            // file's sub-second write time does not break the comparison.
            Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(_server.Storage, "plates/a b.jpg")).ToString("r"),
                response.Content.Headers.LastModified.Value.UtcDateTime.ToString("r"));

            Assert.Equal(HttpStatusCode.NotFound, _server.Get("/img/plates/none.jpg").StatusCode);
            // A missing image gives 404 unless default=1 asks for a placeholder; only its first
            // two bytes are checked.
            byte[] placeholder = _server.Get("/img/plates/none.jpg?default=1").Content.ReadAsByteArrayAsync().Result;
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, placeholder.Take(2));
            // An encoded ../ climbing out of the image folder must not reach a file and gives 404.
            Assert.Equal(HttpStatusCode.NotFound, _server.Get("/img/..%2f..%2fx").StatusCode);
        }

        [Fact]
        public void StoredVideosAreStreamedAndDownloaded()
        {
            byte[] video = Store("clips/a.mp4", new byte[] { 0, 0, 0, 8, 0x66, 0x74, 0x79, 0x70 });
            var streamed = _server.Get("/video/clips/a.mp4");
            Assert.Equal("video/mp4", streamed.Content.Headers.ContentType.MediaType);
            Assert.NotNull(streamed.Content.Headers.LastModified);
            Assert.Equal(video, streamed.Content.ReadAsByteArrayAsync().Result);

            var downloaded = _server.Get("/download-video/clips/a.mp4");
            Assert.Equal("attachment", downloaded.Content.Headers.ContentDisposition.DispositionType);
            // Trim is needed because ContentDisposition.FileName keeps the quotes
            // FQHttpResponse.Download writes around the name.
            Assert.Equal("a.mp4", downloaded.Content.Headers.ContentDisposition.FileName.Trim('"'));
            Assert.Equal(video, downloaded.Content.ReadAsByteArrayAsync().Result);

            // Missing files and encoded ../ paths on both video routes must give the same 400 and
            // message, unlike /img, which answers 404.
            foreach (string path in new[] { "/video/clips/none.mp4", "/video/..%2fsecret.mp4", "/download-video/clips/none.mp4", "/download-video/..%2f..%2fsecret.mp4" })
            {
                var refused = _server.Get(path);
                Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
                Assert.Equal("video file name not found", ServerFixture.Text(refused));
            }
        }

        [Fact]
        public void ExportCutsThePeriodIntoOneVideo()
        {
            // Kept without braces so it can be wrapped here and reused for another camera below;
            // 10:00:30 to 10:01:30 is 60 seconds.
            string period = "\"cameraId\":1,\"fromTime\":\"" + _server.Day.AddHours(10).AddSeconds(30).ToString("yyyy-MM-dd HH:mm:ss") +
                "\",\"toTime\":\"" + _server.Day.AddHours(10).AddSeconds(90).ToString("yyyy-MM-dd HH:mm:ss") + "\"";
            Assert.Equal(HttpStatusCode.OK, _server.Post("/api/start-export-video", "{" + period + "}").StatusCode);
            // Expected to finish as done at 100 percent, not cancelled or failed.
            JObject state = WaitWhileRunning();
            Assert.Equal("done", (string)state["state"]);
            Assert.Equal(100, (int)state["percent"]);

            string file = Path.Combine(_server.Root, "export.mp4");
            // The state's path is relative to storage and is downloaded into the fixture's Root to
            // be probed.
            File.WriteAllBytes(file, _server.Get("/download-video/" + (string)state["path"]).Content.ReadAsByteArrayAsync().Result);
            // Asks ffprobe for the container duration alone, printed as a bare number of seconds.
            string duration = ServerFixture.Run("ffprobe", "-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", file);
            // Parsed with the invariant culture because ffprobe prints a dot as the decimal
            // separator; 60 seconds are expected, give or take one.
            Assert.InRange(double.Parse(duration, CultureInfo.InvariantCulture), 59, 61);

            // Cuts period from "fromTime" on to pair the same times with camera 2, which ApiTests
            // expects to have no record on Day, so the export must be refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, _server.Post("/api/start-export-video",
                "{\"cameraId\":2," + period.Substring(period.IndexOf("\"fromTime")) + "}").StatusCode);
        }

        [Fact]
        public void CancelledExportLeavesNoFile()
        {
            // An hour of recording, so the cancel posted next is expected to arrive while the
            // export still runs.
            string period = "{\"cameraId\":1,\"fromTime\":\"" + _server.Day.AddHours(10).ToString("yyyy-MM-dd HH:mm:ss") +
                "\",\"toTime\":\"" + _server.Day.AddHours(11).ToString("yyyy-MM-dd HH:mm:ss") + "\"}";
            string path = (string)JObject.Parse(ServerFixture.Text(_server.Post("/api/start-export-video", period)))["path"];
            Assert.Equal(HttpStatusCode.OK, _server.Post("/api/cancel-export-video", "").StatusCode);
            Assert.Equal("cancelled", (string)WaitWhileRunning()["state"]);
            // The path the start call returned is relative to Storage; cancelling must remove any
            // partial file there.
            Assert.False(File.Exists(Path.Combine(_server.Storage, path)));
        }

        private JObject WaitWhileRunning()
        {
            // Polls every 100 ms; after 300 polls (about 30 seconds) it gives up and returns the
            // last state, which then fails the caller's assertion instead of hanging the test.
            for (int i = 0; ; i++)
            {
                var state = JObject.Parse(ServerFixture.Text(_server.Get("/api/export-video-process")));
                if ((string)state["state"] != "running" || i == 300) return state;
                Thread.Sleep(100);
            }
        }
    }
}
