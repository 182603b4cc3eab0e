/*
 * Checks the playback portal's session API from login to logout, its refusal codes and lockout,
 * the page's security header and linked assets, and the same login over HTTPS. Requests go through
 * the fixture's plain HTTP client, except one raw TCP exchange and one HTTPS client. Session
 * cookies are passed by hand in each request.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ObdeNix.ALPR.Tests
{
    [Collection("server")]
    public class PortalTests
    {
        private readonly ServerFixture _server;

        public PortalTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void SignedInUserSeesTheCatalogueUntilLogout()
        {
            var login = _server.Post("/playback/api/login", "{\"username\":\"admin\",\"password\":\"secret1\"}");
            var body = JObject.Parse(ServerFixture.Text(login));
            Assert.True((bool)body["ok"]);
            // The name is the username in upper case, because the fixture stores each user's Name
            // that way.
            Assert.Equal("ADMIN", (string)body["name"]);
            // Only the name=value part before the first ';' is kept, because that is what a Cookie
            // request header carries.
            string cookie = login.Headers.GetValues("Set-Cookie").First().Split(';')[0];

            Assert.Equal("admin", (string)JObject.Parse(ServerFixture.Text(_server.Get("/playback/api/me", cookie)))["username"]);
            var cameras = JArray.Parse(ServerFixture.Text(_server.Get("/playback/api/cameras", cookie)));
            Assert.Equal("North", (string)cameras.First(c => (string)c["name"] == "Gate")["group"]);
            var days = JArray.Parse(ServerFixture.Text(_server.Get("/playback/api/days?cam=1&year=" + _server.Day.Year, cookie)));
            // Only one day in the year has a recording for camera 1, the fixture's day.
            Assert.Equal(new[] { _server.Day.ToString("yyyy-MM-dd") }, days.ToObject<string[]>());

            var logout = _server.Post("/playback/api/logout", "", cookie);
            Assert.Contains("Max-Age=0", logout.Headers.GetValues("Set-Cookie").First());
            // After logout the same cookie is refused, so the session is ended on the server and
            // not only expired in the browser.
            Assert.Equal(HttpStatusCode.Unauthorized, _server.Get("/playback/api/me", cookie).StatusCode);

            // A body that reaches the server in two pieces is read whole.
            using (var client = new TcpClient("127.0.0.1", _server.Port))
            using (var stream = client.GetStream())
            {
                byte[] json = Encoding.ASCII.GetBytes("{\"username\":\"admin\",\"password\":\"secret1\"}");
                // The JSON is 41 bytes, so the header announces Content-Length: 41. The first 10
                // bytes are sent, then after a 300 ms pause the other 31. The login succeeds only
                // if the server waits for the full length rather than parsing the first read.
                byte[] head = Encoding.ASCII.GetBytes("POST /playback/api/login HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: " + json.Length + "\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(json, 0, 10);
                Thread.Sleep(300);
                stream.Write(json, 10, json.Length - 10);
                Assert.StartsWith("HTTP/1.1 200", new StreamReader(stream).ReadLine());
            }
        }

        [Fact]
        public void LoginRefusalsAreTold()
        {
            Assert.Equal("invalid", Refusal(_server.Post("/playback/api/login", "{\"username\":\"admin\",\"password\":\"wrong\"}"), HttpStatusCode.Unauthorized));
            // clerk was added as a non-admin with permission 0, and fresh was added with
            // UsesDefaultPassword set. Both have correct passwords, so these refusals are not
            // "invalid".
            Assert.Equal("no_permission", Refusal(_server.Post("/playback/api/login", "{\"username\":\"clerk\",\"password\":\"secret2\"}"), HttpStatusCode.Forbidden));
            Assert.Equal("default_password", Refusal(_server.Post("/playback/api/login", "{\"username\":\"fresh\",\"password\":\"secret3\"}"), HttpStatusCode.Forbidden));
            // A form-encoded body is not JSON, so the request is rejected before credentials are
            // checked.
            Assert.Equal("bad_request", Refusal(_server.Post("/playback/api/login", "username=admin"), HttpStatusCode.BadRequest));
            Assert.Equal("bad_origin", Refusal(_server.Post("/playback/api/login", "{\"username\":\"admin\",\"password\":\"secret1\"}", null, "http://elsewhere.example"), HttpStatusCode.Forbidden));
            Assert.Equal("unauthorized", Refusal(_server.Get("/playback/api/cameras"), HttpStatusCode.Unauthorized));
        }

        [Fact]
        public void SixthTryWithinFiveMinutesIsLocked()
        {
            // guesser has no row in Users, yet failed tries are still counted. Five refusals are
            // allowed, and the sixth within the window is locked.
            for (int i = 0; i < 5; i++)
            {
                Assert.Equal("invalid", Refusal(_server.Post("/playback/api/login", "{\"username\":\"guesser\",\"password\":\"x\"}"), HttpStatusCode.Unauthorized));
            }
            var locked = _server.Post("/playback/api/login", "{\"username\":\"guesser\",\"password\":\"x\"}");
            Assert.Equal("locked", Refusal(locked, (HttpStatusCode)429));
            // Retry-After is in seconds, and 300 seconds is the five-minute window.
            Assert.Equal("300", locked.Headers.GetValues("Retry-After").First());
        }

        private static string Refusal(HttpResponseMessage response, HttpStatusCode status)
        {
            Assert.Equal(status, response.StatusCode);
            return (string)JObject.Parse(ServerFixture.Text(response))["error"];
        }

        [Fact]
        public void PageIsServedWithItsPolicyAndEveryFileItNames()
        {
            var page = _server.Get("/playback");
            Assert.Contains("script-src 'self'", page.Headers.GetValues("Content-Security-Policy").First());
            string html = ServerFixture.Text(page);
            // The regex collects every src or href attribute that ends in .js or .css. Each one is
            // then fetched without a cookie and must return 200.
            var names = System.Text.RegularExpressions.Regex.Matches(html, "(?:src|href)=\"([^\"]+\\.(?:js|css))\"").Select(m => m.Groups[1].Value).ToList();
            Assert.Contains("/playback/hls.min.js", names);
            foreach (string name in names)
            {
                Assert.Equal(HttpStatusCode.OK, _server.Get(name).StatusCode);
            }
        }

        [Fact]
        public void HttpsServesThePortalToo()
        {
            // The handler accepts any certificate the server presents. Cookies are off, so the
            // session cookie is sent by hand as on plain HTTP.
            using (var client = new HttpClient(new HttpClientHandler
            {
                UseCookies = false,
                ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
            }))
            {
                string address = "https://127.0.0.1:" + _server.HttpsPort;
                Assert.Equal(HttpStatusCode.Unauthorized, client.GetAsync(address + "/playback/api/me").Result.StatusCode);

                var login = new HttpRequestMessage(HttpMethod.Post, address + "/playback/api/login")
                {
                    Content = new StringContent("{\"username\":\"admin\",\"password\":\"secret1\"}", Encoding.UTF8, "application/json")
                };
                // The Origin is set to the HTTPS address itself, because a foreign Origin is
                // refused with bad_origin.
                login.Headers.Add("Origin", address);
                string cookie = client.SendAsync(login).Result.Headers.GetValues("Set-Cookie").First().Split(';')[0];
                var me = new HttpRequestMessage(HttpMethod.Get, address + "/playback/api/me");
                me.Headers.Add("Cookie", cookie);
                Assert.Equal("admin", (string)JObject.Parse(client.SendAsync(me).Result.Content.ReadAsStringAsync().Result)["username"]);
            }
        }
    }
}
