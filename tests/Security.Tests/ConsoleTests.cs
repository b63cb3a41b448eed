/*
 * Runs the console program end to end, either by calling App.Main in this process with its output
 * captured or by starting it as a child process in a prepared folder through TestUtil. The tests
 * cover the version flag, a broken settings file, the init and update modes, and a serving run
 * whose log, web socket endpoints and seeded database rows are checked. Listening and Receive are
 * the probes the serving test uses to wait for the port and then read JSON samples.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Elratra;
using FennoTia;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using PelsaLia;
using Xunit;

namespace Security.Tests
{
    public class ConsoleTests
    {
        [Fact]
        public void Version_PrintsTheVersion()
        {
            // Main runs in this process and Capture returns everything written to standard output,
            // so the expected text includes the trailing newline.
            Assert.Equal("Version: 1.7.2" + Environment.NewLine, TestUtil.Capture(() => App.Main(new[] { "--version" })));
        }

        [Fact]
        public void Start_WithABrokenSettingsFile_PrintsTheErrorAndExitsWithOne()
        {
            string folder = TestUtil.TempDir();
            // A lone opening brace is invalid JSON, which must make the child print the parse
            // error and exit with code 1.
            File.WriteAllText(Path.Combine(folder, "appsettings.json"), "{");

            using (var start = TestUtil.StartConsole(folder))
            {
                // Output is read to the end before WaitForExit so the child cannot block on a full
                // output pipe.
                string output = start.StandardOutput.ReadToEnd();
                start.WaitForExit();
                Assert.Equal(1, start.ExitCode);
                Assert.Contains("Could not parse the JSON file.", output);
            }
        }

        [Fact]
        public void Init_WritesTheBuiltInLicenceOnceAndCreatesTheDatabase()
        {
            string folder = TestUtil.StartFolder();
            string licence = Path.Combine(folder, "welvalia.license");

            using (var init = TestUtil.StartConsole(folder, "--init"))
            {
                init.WaitForExit();
            }
            // The built-in licence that init writes is empty, and a License loaded from it reports
            // a format error rather than a missing licence.
            Assert.Equal("", File.ReadAllText(licence));
            Assert.StartsWith("License is invalid: format is wrong: ", new License(DateTimeOffset.Now, App.Version, licence).StatusReason);
            using (var db = TestUtil.MigratedDb(folder))
            {
                Assert.Empty(db.Database.GetPendingMigrations());
            }

            // Replacing the file and running init again shows that an existing licence is left as
            // it is.
            File.WriteAllText(licence, "kept");
            using (var again = TestUtil.StartConsole(folder, "--init"))
            {
                again.WaitForExit();
            }
            Assert.Equal("kept", File.ReadAllText(licence));
        }

        [Fact]
        public void Update_MigratesTheDatabaseAndExits()
        {
            string folder = TestUtil.StartFolder();
            // --update runs in this process, so the start folder is made the working directory it
            // reads from.
            Directory.SetCurrentDirectory(folder);

            App.Main(new[] { "--update" });

            using (var db = TestUtil.MigratedDb(folder))
            {
                // Exactly one migration is applied and update adds no sensors; unlike init it
                // writes no licence file.
                Assert.Single(db.Database.GetAppliedMigrations());
                Assert.Empty(db.Sensors);
            }
            Assert.False(File.Exists(Path.Combine(folder, "welvalia.license")));
        }

        [Fact]
        public void Serve_SeedsOnceLogsAndSendsSensorSamplesOverWebSockets()
        {
            string folder = TestUtil.StartFolder();
            string settings = Path.Combine(folder, "appsettings.json");
            // The seeded admin password is read from the settings, so changing it here lets the
            // final check prove the stored hash came from this file.
            File.WriteAllText(settings, File.ReadAllText(settings).Replace("\"123456\"", "\"other password\""));
            uint sensorId;
            using (var db = TestUtil.MigratedDb(folder))
            {
                sensorId = TestUtil.AddSensor(db, "first").Id;
            }

            // The server runs twice over the same folder; the checks after the loop show that
            // seeding happened only once.
            for (int start = 0; start < 2; start++)
            {
                // Binding to port 0 lets the system pick a free port, which is released again so
                // the child can listen on it.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();

                using (var console = TestUtil.StartConsole(folder, "--urls", $"http://127.0.0.1:{port}"))
                {
                    try
                    {
                        string log = Path.Combine(folder, "logs/elratra.log");
                        // The child counts as ready once its log reports the sensor added above
                        // and its port accepts connections.
                        TestUtil.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("Found new sensor: id " + sensorId) && Listening(port));
                        if (start == 0)
                        {
                            // Casting each usage to float fails the test if a sample has no
                            // numeric usage.
                            Assert.Equal(2, Receive(port, "CpuUsing?sid=" + sensorId, 2).Select(m => (float)m["usage"]).Count());
                            Assert.NotNull(Receive(port, "RamUsing?sid=0", 1)[0]["usage"]);
                            Assert.Equal(new[] { "recvBitesPerSecond", "recvPacketsPerSecond", "sendBitesPerSecond", "sendPacketsPerSecond" }, Receive(port, "NetworkMonitor?sid=" + sensorId, 1)[0].Properties().Select(p => p.Name));

                            using (var other = new ClientWebSocket())
                            {
                                // An endpoint name with no handler is answered with a close frame
                                // carrying InternalServerError.
                                other.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/ws/Other"), CancellationToken.None).Wait();
                                var result = other.ReceiveAsync(new ArraySegment<byte>(new byte[100]), CancellationToken.None).Result;
                                Assert.Equal((WebSocketMessageType.Close, WebSocketCloseStatus.InternalServerError), (result.MessageType, result.CloseStatus));
                            }
                        }
                        Thread.Sleep(1000);
                    }
                    finally
                    {
                        // Kill runs in finally so a failing assertion never leaves the server
                        // running.
                        console.Kill();
                        console.WaitForExit();
                    }
                }
            }

            using (var db = TestUtil.MigratedDb(folder))
            {
                // After two runs there are three roles, one admin user holding all three, four
                // filters and a single geo settings row.
                Assert.Equal(new[] { "admin", "superadmin", "viewer" }, db.Roles.Select(r => r.Name).OrderBy(n => n));
                var admin = db.Users.Single();
                Assert.Equal("admin", admin.UserName);
                Assert.Equal(3, db.UserRoles.Count(r => r.UserId == admin.Id));
                // The stored hash verifies against the password written into the settings above.
                Assert.Equal(PasswordVerificationResult.Success, new PasswordHasher<ApplicationUser>().VerifyHashedPassword(admin, admin.PasswordHash, "other password"));
                Assert.Equal(4, db.Filters.Count());
                Assert.Equal("US", db.GeoSettings.Single().GeoCountry);
            }
        }

        /// <summary>
        /// A completed TCP connect counts as listening, and a SocketException means not yet.
        /// </summary>
        private static bool Listening(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Opens /ws/{path} and reads count messages, each taken from one receive into a 1000-byte
        /// buffer and parsed as a JSON object; the 5 s token makes a silent endpoint fail the test
        /// instead of hanging it.
        /// </summary>
        private static JObject[] Receive(int port, string path, int count)
        {
            using (var socket = new ClientWebSocket())
            {
                socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/ws/{path}"), CancellationToken.None).Wait();
                var messages = new JObject[count];
                var buffer = new byte[1000];
                for (int i = 0; i < count; i++)
                {
                    var result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), new CancellationTokenSource(5000).Token).Result;
                    messages[i] = JObject.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count));
                }
                return messages;
            }
        }
    }
}
