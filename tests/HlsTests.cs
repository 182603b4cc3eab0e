/*
 * Checks the HLS playback endpoints against the one recording run the fixture seeds: camera 1,
 * from 10:00 to 10:02 on the fixture's day. The tests cover the timeline JSON, the master and
 * per-quality playlists, the fMP4 init and segment bytes, and the 404 refusals. The constructor
 * runs for each test, so each test logs in again and rebuilds _run. _run is the URL prefix every
 * playlist and segment path is appended to, so all requests address the same run.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ObdeNix.ALPR.Tests
{
    [Collection("server")]
    public class HlsTests
    {
        private readonly ServerFixture _server;
        private readonly string _cookie;
        private readonly string _run;

        public HlsTests(ServerFixture server)
        {
            _server = server;
            _cookie = server.Login();
            // The run id is the run's start time as yyyyMMddHHmmss, so a start of 10:00:00 gives
            // the "100000" suffix.
            _run = "/playback/hls/1/" + server.Day.ToString("yyyyMMdd") + "100000/";
        }

        [Fact]
        public void TimelineListsTheRunAndTheEvent()
        {
            var timeline = JObject.Parse(ServerFixture.Text(_server.Get("/playback/api/timeline?cam=1&date=" + _server.Day.ToString("yyyy-MM-dd"), _cookie)));
            // Single() asserts that exactly one run exists for camera 1 on that day, which is the
            // one Records row the fixture inserts.
            var run = (JObject)((JArray)timeline["runs"]).Single();
            Assert.Equal(_server.Day.ToString("yyyyMMdd") + "100000", (string)run["id"]);
            // The end of 10:02 comes from the EndTime of the seeded Records row, which covers the
            // two 60-second recordings.
            Assert.Equal(_server.Day.AddHours(10).AddMinutes(2), (System.DateTime)run["end"]);
            Assert.Equal("h264", (string)run["codec"]);
            Assert.Equal(640, (int)run["width"]);
            Assert.Equal(480, (int)run["height"]);
            var mark = ((JArray)timeline["events"]).Single();
            Assert.Equal("motion", (string)mark["type"]);
            // The event starts at 10:00:30, the StartTime of the seeded Events row with IsMotion
            // set.
            Assert.Equal(_server.Day.AddHours(10).AddSeconds(30), (System.DateTime)mark["start"]);
        }

        [Fact]
        public void RunPlaysAsFragmentedMp4InEveryQuality()
        {
            string master = ServerFixture.Text(_server.Get(_run + "master.m3u8", _cookie));
            Assert.Contains("CODECS=\"avc1.", master);
            Assert.Contains("orig/index.m3u8", master);
            Assert.Contains("360/index.m3u8", master);

            string index = ServerFixture.Text(_server.Get(_run + "orig/index.m3u8", _cookie));
            // The index must anchor its segments to wall-clock time at the run's start, using the
            // fixture's day at 10:00:00.
            Assert.Contains("#EXT-X-PROGRAM-DATE-TIME:" + _server.Day.ToString("yyyy-MM-dd") + "T10:00:00", index);
            Assert.Contains("seg/0.m4s", index);
            Assert.Contains("#EXT-X-ENDLIST", index);

            // "orig" keeps the 640x480 size of the generated recordings. "360" is 360 rows tall
            // with the same 4:3 shape, so it is 640*360/480 = 480 pixels wide.
            Assert.Equal("640x480", Played("orig"));
            Assert.Equal("480x360", Played("360"));
        }

        /// <summary>The quality's init and first segment, checked as fMP4 and read together by ffprobe.</summary>
        private string Played(string quality)
        {
            byte[] init = _server.Get(_run + quality + "/init.mp4", _cookie).Content.ReadAsByteArrayAsync().Result;
            byte[] segment = _server.Get(_run + quality + "/seg/0.m4s", _cookie).Content.ReadAsByteArrayAsync().Result;
            Assert.Equal("ftyp", Encoding.ASCII.GetString(init, 4, 4));
            Assert.Contains("moov", Encoding.ASCII.GetString(init));
            Assert.Contains("moof", Encoding.ASCII.GetString(segment));
            Assert.Contains("mdat", Encoding.ASCII.GetString(segment));

            string file = Path.Combine(_server.Root, quality + ".mp4");
            File.WriteAllBytes(file, init.Concat(segment).ToArray());
            return ServerFixture.Run("ffprobe", "-v", "error", "-select_streams", "v:0", "-show_entries", "stream=width,height",
                "-of", "csv=p=0:s=x", file).Trim();
        }

        [Fact]
        public void MissingRunsQualitiesAndSegmentsAreRefused()
        {
            // Only a 10:00 run was seeded, so a run starting at 09:00 on the same day does not
            // exist.
            Assert.Equal("run_not_found", Refusal(_server.Get("/playback/hls/1/" + _server.Day.ToString("yyyyMMdd") + "090000/master.m3u8", _cookie)));
            // The master playlist offers only orig and 360, so 720 is refused even though the run
            // exists.
            Assert.Equal("quality_unavailable", Refusal(_server.Get(_run + "720/index.m3u8", _cookie)));
            Assert.Equal("segment_not_found", Refusal(_server.Get(_run + "orig/seg/9999.m4s", _cookie)));
        }

        /// <summary>
        /// Every refusal here must be a 404 whose JSON body names the reason in "error". The reason
        /// string is returned so each caller can compare it.
        /// </summary>
        private static string Refusal(System.Net.Http.HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            return (string)JObject.Parse(ServerFixture.Text(response))["error"];
        }
    }
}
