/*
 * Checks how the program is started and what it exposes. A second process started with the web
 * server off prints a message and exits. The launcher hands the portal URL to the system opener
 * and keeps going when no opener is found. The tests also cover the recognition and master
 * endpoints and the route URL builders. The launcher test changes the shared HTTPS setting and
 * PATH, then restores both in finally blocks, so later tests see the fixture's state again.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Newtonsoft.Json.Linq;
using ObdeNix.ALPR.Interface;
using ObdeNix.ALPR.UserControls.Base;
using ObdeNix.ALPR.UserControls.ViewModels.Setting;
using ObdeNix.ALPR.WebServer;
using ObdeNix.Common.Internationalization;
using Xunit;

namespace ObdeNix.ALPR.Tests
{
    [Collection("server")]
    public class StartTests
    {
        private readonly ServerFixture _server;

        public StartTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void StartWithTheServerOffPrintsWhyAndEnds()
        {
            string settings = _server.WriteSettings("off.json", false);
            string program = Path.Combine(AppContext.BaseDirectory, "ObdeNix.ALPR.Interface.dll");
            // The program runs as its own dotnet process with the off settings path as its
            // argument. Run also requires exit code 0, so this refusal is a normal end and not a
            // crash.
            string output = ServerFixture.Run("dotnet", program, settings);
            Assert.Contains(StringResources.Find("PLAYBACK_WEBSITE_SERVER_DISABLED"), output);
        }

        [Fact]
        public void LauncherHandsThePortalToTheOpenerAndSurvivesItsFailure()
        {
            // The first opened line comes from the fixture's Program.Start, and it is HTTPS
            // because the settings enable it.
            Assert.Contains("https://127.0.0.1:" + _server.HttpsPort + "/playback", WaitForOpened(1));

            var setting = APIAndServerSettingViewModel.Instance.Setting;
            setting.ActiveHttps = false;
            try
            {
                PlaybackWebsiteLauncher.Open();
                Assert.Contains("http://127.0.0.1:" + _server.Port + "/playback", WaitForOpened(2));

                string path = Environment.GetEnvironmentVariable("PATH");
                // PATH points at a folder that does not exist, so no xdg-open can be found. Open
                // must log the failure rather than throw, which the log check and the later
                // /master request confirm.
                Environment.SetEnvironmentVariable("PATH", Path.Combine(_server.Root, "nothing"));
                try
                {
                    PlaybackWebsiteLauncher.Open();
                }
                finally
                {
                    Environment.SetEnvironmentVariable("PATH", path);
                }
            }
            finally
            {
                setting.ActiveHttps = true;
            }
            Assert.Contains("Win32Exception", File.ReadAllText(Global.LogFile));
            Assert.Equal(HttpStatusCode.OK, _server.Get("/master/resurrected").StatusCode);
        }

        private string WaitForOpened(int lines)
        {
            // Polls up to 100 times at 50 ms, about five seconds, until the opener log has the
            // wanted number of lines. If it still has too few, the indexing below throws.
            for (int i = 0; i < 100 && (!File.Exists(_server.OpenerLog) || File.ReadAllLines(_server.OpenerLog).Length < lines); i++)
            {
                Thread.Sleep(50);
            }
            return File.ReadAllLines(_server.OpenerLog)[lines - 1];
        }

        [Fact]
        public void RecognitionAnswersFromTheImage()
        {
            // The eight bytes encoded here are the size that the "8-byte JPEG" check below expects
            // to see reported.
            string jpeg = Convert.ToBase64String(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 4 });
            var result = JObject.Parse(ServerFixture.Text(_server.Post("/api/recognition", "{\"base64Data\":\"" + jpeg + "\",\"location\":\"US\"}")));
            Assert.True((bool)result["success"]);
            Assert.Contains("8-byte JPEG", (string)result["message"]);
            Assert.Contains("US", (string)result["message"]);

            Assert.Equal(HttpStatusCode.MethodNotAllowed, _server.Get("/api/recognition").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, _server.Post("/api/recognition", "{\"location\":\"US\"}").StatusCode);
            // The exclamation mark and space are not Base-64 characters, so decoding fails. The
            // answer still parses as JSON with success false.
            var bad = JObject.Parse(ServerFixture.Text(_server.Post("/api/recognition", "{\"base64Data\":\"not base64!\"}")));
            Assert.False((bool)bad["success"]);
            Assert.Contains("Base-64", (string)bad["message"]);
        }

        [Fact]
        public void MasterMessagesReachTheProgram()
        {
            Assert.Equal("Ok", ServerFixture.Text(_server.Get("/master/resurrected")));
            Assert.Contains("master resurrected", File.ReadAllText(Global.LogFile));

            var answer = JObject.Parse(ServerFixture.Text(_server.Get("/master/setting")));
            Assert.True((bool)answer["success"]);
            // The message field is a JSON string that holds the settings. It is parsed a second
            // time to read WebServerPort.
            Assert.Equal(_server.Port, (int)JObject.Parse((string)answer["message"])["WebServerPort"]);
        }

        [Fact]
        public void RouteUrlsPointAtThisServer()
        {
            string address = MyHttpServer.Instance.GetWebServerAddress();
            Assert.StartsWith("http://", address);
            Assert.EndsWith(":" + _server.Port, address);
            // Both builders append a fixed prefix and the given relative path to the server
            // address, so "a/b.jpg" becomes address + "/img/a/b.jpg".
            Assert.Equal(address + "/img/a/b.jpg", Route.GetImageRouteUrl("a/b.jpg"));
            Assert.Equal(address + "/video/a/b.mp4", Route.GetVideoRouteUrl("a/b.mp4"));
        }
    }
}
