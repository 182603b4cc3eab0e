/*
 * Sets up the single running program that every test class in the "server" collection shares.
 * xUnit creates the fixture once before the first test of the collection and disposes of it after
 * the last. The constructor's order matters. First it creates the folders and puts a recording
 * opener on PATH. Then it starts the program with a settings file, so the database file is in use,
 * then it inserts rows with raw SQL, and then it generates the recordings with ffmpeg. Tests go
 * through Get, Post, Text and Login, which all wrap one cookie-less HttpClient that does not
 * follow redirects.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;
using ObdeNix.ALPR.Interface;
using ObdeNix.ALPR.Repository.Repositories;
using ObdeNix.ALPR.UserControls.Base;
using Xunit;

namespace ObdeNix.ALPR.Tests
{
    /// <summary>
    /// Starts the program once through its own start, with a settings file of its own (free loopback
    /// ports, a temporary database and storage folder), adds data and makes recordings with ffmpeg.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// Each fixture gets a fresh folder under the temp path. The database, storage, records,
        /// settings and opener log all live under it, and Dispose deletes it.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "alpr-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// FreePort is called once for each port, so HTTP and HTTPS get separate loopback ports.
        /// </summary>
        public readonly int Port = FreePort();
        public readonly int HttpsPort = FreePort();
        /// <summary>Yesterday, so the recordings of 10:00 to 10:02 are finished runs.</summary>
        public readonly DateTime Day = DateTime.Today.AddDays(-1);
        public readonly HttpClient Client;

        public string Storage { get { return Path.Combine(Root, "storage"); } }
        public string RecordPath { get { return Path.Combine(Root, "records", "cam1"); } }
        public string OpenerLog { get { return Path.Combine(Root, "opened.txt"); } }

        public ServerFixture()
        {
            Directory.CreateDirectory(Storage);
            // The log file is removed before the start, so later log assertions see only entries
            // from this run.
            File.Delete(Global.LogFile);
            // A URL opener first on PATH that writes down what it was handed.
            string bin = Path.Combine(Root, "bin");
            Directory.CreateDirectory(bin);
            string opener = Path.Combine(bin, "xdg-open");
            // The script appends its first argument to opened.txt. Prepending its folder to PATH
            // makes it the xdg-open that is found first, which lets the launcher tests read the
            // URLs it was handed.
            File.WriteAllText(opener, "#!/bin/sh\necho \"$1\" >> '" + OpenerLog + "'\n");
            File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));

            // The settings enable the web server, and Program.Start must report success before any
            // request is sent.
            Assert.True(Program.Start(WriteSettings("settings.json", true)));
            // With cookies off, each request carries only the cookie a test passes. With redirects
            // off, a test can read the Location header itself.
            Client = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false })
            {
                BaseAddress = new Uri("http://127.0.0.1:" + Port)
            };

            // The program's repository is used once before the raw inserts, which need the
            // Cameras, Records, Events and Users tables to exist in the database file.
            new CameraRepository().GetAll();
            Sql("INSERT INTO Cameras (Id, Name, GroupName) VALUES (1, 'Gate', 'North'), (2, 'Yard', 'South')");
            Sql("INSERT INTO Records (CameraId, StartTime, EndTime, RecordPath) VALUES (1, @p0, @p1, @p2)",
                Day.AddHours(10), Day.AddHours(10).AddMinutes(2), RecordPath);
            Sql("INSERT INTO Events (CameraId, StartTime, EndTime, IsMotion) VALUES (1, @p0, @p1, 1)",
                Day.AddHours(10).AddSeconds(30), Day.AddHours(10).AddSeconds(40));
            AddUser("admin", "secret1", true, 0, false);
            AddUser("clerk", "secret2", false, 0, false);
            AddUser("fresh", "secret3", true, 0, true);
            for (int minute = 0; minute < 2; minute++)
            {
                // Each pass writes one 60-second, 640x480, 25 fps MPEG-TS file. -g 25 puts a
                // keyframe every 25 frames, which is once a second. Minutes 0 and 1 fill the 10:00
                // to 10:02 run named in the Records row.
                Ffmpeg("-f", "lavfi", "-i", "testsrc2=size=640x480:rate=25", "-t", "60", "-c:v", "libx264", "-preset", "veryfast", "-crf", "32",
                    "-g", "25", "-pix_fmt", "yuv420p", "-f", "mpegts", Recording(minute));
            }
        }

        /// <summary>Writes a settings file into the temporary folder; its path.</summary>
        public string WriteSettings(string name, bool activeWebServer)
        {
            string path = Path.Combine(Root, name);
            // The file enables HTTPS on HttpsPort, so tests expect the portal on both ports. The
            // web server switch is the only setting that changes between callers.
            File.WriteAllText(path, "{\"ActiveWebServer\": " + (activeWebServer ? "true" : "false") + ", \"WebServerPort\": " + Port +
                ", \"ActiveHttps\": true, \"HttpsPort\": " + HttpsPort + ", \"ProbeAddress\": \"127.0.0.1\", \"DatabaseFile\": \"" +
                Path.Combine(Root, "alpr.db") + "\", \"StorageFolder\": \"" + Storage + "\"}");
            return path;
        }

        public string Recording(int minute)
        {
            // Recordings are placed by hour and minute under RecordPath, for example minute 1 goes
            // to records/cam1/10/vid_1.nit. The folder is created so ffmpeg can write there.
            string path = Path.Combine(RecordPath, "10", "vid_" + minute + ".nit");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }

        public void Sql(string sql, params object[] values)
        {
            using (var connection = new SqliteConnection("Data Source=" + Path.Combine(Root, "alpr.db")))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                {
                    object value = values[i] is DateTime ? ((DateTime)values[i]).ToString("yyyy-MM-dd HH:mm:ss") : values[i];
                    command.Parameters.AddWithValue("@p" + i, value);
                }
                command.ExecuteNonQuery();
            }
        }

        private void AddUser(string username, string password, bool admin, int permission, bool defaultPassword)
        {
            // Name is the username in upper case, so "admin" becomes "ADMIN". The hash comes from
            // the program's own UserRepository, so that logins can check it.
            Sql("INSERT INTO Users (Name, Username, PasswordHash, IsAdmin, Permission, UsesDefaultPassword) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                username.ToUpperInvariant(), username, UserRepository.HashPassword(password), admin, permission, defaultPassword);
        }

        /// <summary>Runs a tool to the end; its standard output.</summary>
        public static string Run(string tool, params string[] args)
        {
            var info = new ProcessStartInfo(tool) { RedirectStandardOutput = true };
            foreach (string arg in args) info.ArgumentList.Add(arg);
            using (var process = Process.Start(info))
            {
                // Standard output is read to the end before waiting, so a full pipe cannot stall
                // the child. A nonzero exit code fails the calling test.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, tool + " failed");
                return output;
            }
        }

        public static void Ffmpeg(params string[] args)
        {
            var all = new string[args.Length + 3];
            // -y overwrites existing outputs, and -loglevel error keeps ffmpeg quiet unless
            // something fails.
            all[0] = "-y"; all[1] = "-loglevel"; all[2] = "error";
            args.CopyTo(all, 3);
            Run("ffmpeg", all);
        }

        public HttpResponseMessage Send(HttpMethod method, string path, string body = null, string cookie = null, string origin = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            if (cookie != null) request.Headers.Add("Cookie", cookie);
            if (origin != null) request.Headers.Add("Origin", origin);
            return Client.SendAsync(request).Result;
        }

        public HttpResponseMessage Get(string path, string cookie = null)
        {
            return Send(HttpMethod.Get, path, null, cookie);
        }

        public HttpResponseMessage Post(string path, string body, string cookie = null, string origin = null)
        {
            return Send(HttpMethod.Post, path, body, cookie, origin);
        }

        public static string Text(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>Signs in to the playback portal; the session cookie for the next requests.</summary>
        public string Login(string username = "admin", string password = "secret1")
        {
            var response = Post("/playback/api/login", "{\"username\":\"" + username + "\",\"password\":\"" + password + "\"}");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Only the nit_pb cookie is the session. Its name=value part up to the first ';' is
            // returned, and a login without it throws.
            foreach (string cookie in response.Headers.GetValues("Set-Cookie"))
            {
                if (cookie.StartsWith("nit_pb=")) return cookie.Substring(0, cookie.IndexOf(';'));
            }
            throw new InvalidOperationException("no session cookie");
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system choose a free loopback port. The listener is
            // stopped straight away, so only the number is kept.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Client.Dispose();
            // Cleanup is best effort. An IOException while deleting does not fail the run.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("server")]
    public sealed class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
