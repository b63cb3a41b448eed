/*
 * Tests the threat filter counter and the auto action executor against a migrated database in a
 * temporary folder. They cover counts of threats matching JSON filter rules within a time window,
 * running a command once a threshold is reached, logging a failed command, and mailing each
 * address through a small local SMTP server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Background;
using Microsoft.Extensions.Logging.Abstractions;
using PelsaLia;
using Xunit;

namespace Security.Tests
{
    public class AutoActionTests
    {
        /// <summary>
        /// xUnit creates one instance per test, so each test gets its own folder and database.
        /// </summary>
        private readonly string _folder = TestUtil.TempDir();

        private static Threat Threat(string group, string message, string continent, int minutesAgo = 0)
        {
            // Timestamp is in Unix microseconds, minutesAgo minutes before now; for example, 30
            // puts the ping threat half an hour back.
            return new Threat { Class = group, Message = message, GeoContinent = continent, Timestamp = DateTimeOffset.Now.AddMinutes(-minutesAgo).ToUnixTimeMicroseconds() };
        }

        [Fact]
        public void DbThreatProvider_CountsThreatsMatchingTheFilterRules()
        {
            using (var db = TestUtil.MigratedDb(_folder))
            {
                db.Threats.AddRange(
                    Threat("indicator-scan", "PORTSCAN", "Europe"),
                    Threat("server-mysql", "SMB remote code execution attempt", "Asia"),
                    Threat("policy", "ping", "Asia", 30));
                db.SaveChanges();
                var threats = new DbThreatProvider(db);
                // Counts threats that match the filter JSON and fall after now minus minutes,
                // which defaults to 60.
                int Count(string value, int minutes = 60) => threats.Count(new Filter { Value = value }, DateTimeOffset.Now.AddMinutes(-minutes).ToUnixTimeMicroseconds());

                // The group match ignores case: INDICATOR-SCAN finds the lower-case class
                // indicator-scan.
                Assert.Equal(1, Count("[{\"type\": 0, \"value\": \"group=INDICATOR-SCAN\"}]"));
                // Partial group text matches: MYSQL finds server-mysql and ORACLE finds nothing,
                // so the or gives 1.
                Assert.Equal(1, Count("[{\"type\":0,\"value\":\"group=ORACLE\"},{\"type\":1,\"value\":\"or\"},{\"type\":0,\"value\":\"group=MYSQL\"}]"));
                Assert.Equal(1, Count("[{\"type\":0,\"value\":\"name=\\\"SMB remote code execution\\\"\"}]"));
                // Both Asia threats fall within the hour. With a 10-minute window the
                // 30-minute-old ping drops out, leaving 1.
                Assert.Equal(2, Count("[{\"type\": 0, \"value\": \"geo.continent=Asia\"}]"));
                Assert.Equal(1, Count("[{\"type\": 0, \"value\": \"geo.continent=Asia\"}]", 10));
                // group=server and lower-case asia both hit server-mysql. With Europe instead, no
                // threat satisfies both conditions.
                Assert.Equal(1, Count("[{\"type\":0,\"value\":\"group=server\"},{\"type\":1,\"value\":\"and\"},{\"type\":0,\"value\":\"geo.continent=asia\"}]"));
                Assert.Equal(0, Count("[{\"type\":0,\"value\":\"group=server\"},{\"type\":1,\"value\":\"and\"},{\"type\":0,\"value\":\"geo.continent=Europe\"}]"));
                // Left to right: (Asia or indicator) and ping.
                Assert.Equal(1, Count("[{\"type\":0,\"value\":\"geo.continent=Asia\"},{\"type\":1,\"value\":\"or\"},{\"type\":0,\"value\":\"group=indicator\"},{\"type\":1,\"value\":\"and\"},{\"type\":0,\"value\":\"name=ping\"}]"));
                // Trace for the rule above: Asia or indicator matches all three threats, and
                // name=ping then keeps one. No threat has port 22, so this count is 0.
                Assert.Equal(0, Count("[{\"type\": 0, \"value\": \"port=22\"}]"));
            }
        }

        /// <summary>
        /// Saves the filter first so that it has an Id to give the action, then saves the action.
        /// The settings point SMTP at smtpPort and use a fixed sender.
        /// </summary>
        private AutoActionExecutor Executor(AppDbContext db, AutoAction action, int smtpPort = 25)
        {
            var filter = new Filter { Name = "scans", Value = "[{\"type\": 0, \"value\": \"group=INDICATOR-SCAN\"}]" };
            db.Filters.Add(filter);
            db.SaveChanges();
            action.Name = "alarm";
            action.FilterId = (int)filter.Id;
            db.AutoActions.Add(action);
            db.SaveChanges();
            var settings = TestUtil.Settings(_folder, new Dictionary<string, string> { ["SmtpPort"] = smtpPort.ToString(), ["SmtpSender"] = "console@localhost" });
            return new AutoActionExecutor(settings, NullLoggerFactory.Instance);
        }

        [Fact]
        public void Executor_RunsTheCommandOnceTheThresholdIsReachedWithinTheWindow()
        {
            string file = Path.Combine(_folder, "ran");
            using (var db = TestUtil.MigratedDb(_folder))
            {
                // First run: old is 11 minutes back, outside the 10-minute window, and other fails
                // the filter, so only new counts; 1 is below the threshold of 2.
                var executor = Executor(db, new AutoAction { MinEventsCount = 2, DuringMinutes = 10, Command = $"echo run >> {file}" });
                db.Threats.AddRange(Threat("indicator-scan", "old", "", 11), Threat("other", "x", ""), Threat("indicator-scan", "new", ""));
                db.SaveChanges();

                executor.RunActions();
                Assert.False(File.Exists(file));

                db.Threats.Add(Threat("indicator-scan", "second", ""));
                db.SaveChanges();
                // Calling twice checks that the command ran only once: the file holds a single
                // line and the log a single entry.
                executor.RunActions();
                executor.RunActions();
                Assert.Equal("run\n", File.ReadAllText(file));
                Assert.Contains("2 threats matched the filter \"scans\"", db.Log.Single().Message);
            }
        }

        [Fact]
        public void Executor_LogsAFailedCommandWithItsError()
        {
            using (var db = TestUtil.MigratedDb(_folder))
            {
                // exit 3 makes the command fail; the log entry records Error level and puts the
                // exit code in Exception.
                var executor = Executor(db, new AutoAction { MinEventsCount = 1, DuringMinutes = 10, Command = "exit 3" });
                db.Threats.Add(Threat("indicator-scan", "x", ""));
                db.SaveChanges();

                executor.RunActions();
                Log log = db.Log.Single();
                Assert.Equal(((uint)Microsoft.Extensions.Logging.LogLevel.Error, "Command exited with code 3"), (log.Level, log.Exception));
            }
        }

        [Fact]
        public void Executor_SendsTheMailToEachAddress()
        {
            // Port 0 lets the system choose a free port, which is read back below as SmtpPort.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task<string> mail = ReceiveMail(listener);
            using (var db = TestUtil.MigratedDb(_folder))
            {
                var executor = Executor(db, new AutoAction { MinEventsCount = 1, DuringMinutes = 10, Emails = "a@example.org, b@example.org" }, ((IPEndPoint)listener.LocalEndpoint).Port);
                db.Threats.Add(Threat("indicator-scan", "x", ""));
                db.SaveChanges();

                executor.RunActions();
            }
            // Stopping the listener makes the pending accept throw, which ends ReceiveMail and
            // returns the collected text.
            listener.Stop();

            // Waits up to ten seconds for that text before asserting on it.
            Assert.True(mail.Wait(10000));
            Assert.Contains("MAIL FROM:<console@localhost>", mail.Result);
            // One RCPT per address shows that the comma-separated Emails list is split and the
            // space after the comma is dropped.
            Assert.Contains("RCPT TO:<a@example.org>", mail.Result);
            Assert.Contains("RCPT TO:<b@example.org>", mail.Result);
            Assert.Contains("Subject: Auto action: alarm", mail.Result);
            Assert.Contains("Auto action \"alarm\": 1 threats matched the filter \"scans\"", mail.Result);
        }

        /// <summary>
        /// A minimal SMTP server: accepts each connection, answers every command, and returns what
        /// the clients sent.
        /// </summary>
        private static async Task<string> ReceiveMail(TcpListener listener)
        {
            var received = new StringBuilder();
            try
            {
                while (true)
                {
                    using (TcpClient client = await listener.AcceptTcpClientAsync())
                    using (var reader = new StreamReader(client.GetStream()))
                    using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                    {
                        // The client waits for this greeting before it sends any command.
                        await writer.WriteLineAsync("220 test");
                        string line;
                        while ((line = await reader.ReadLineAsync()) != null)
                        {
                            received.AppendLine(line);
                            // DATA gets 354, QUIT gets 221, and every other command gets 250.
                            await writer.WriteLineAsync(line.StartsWith("DATA") ? "354 go on" : line.StartsWith("QUIT") ? "221 bye" : "250 ok");
                            if (line.StartsWith("DATA"))
                            {
                                // Message lines are recorded until the lone dot that ends the
                                // data, and then acknowledged.
                                while ((line = await reader.ReadLineAsync()) != ".")
                                {
                                    received.AppendLine(line);
                                }
                                await writer.WriteLineAsync("250 ok");
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, including the one caused by Stop, returns what was received so
                // far.
                return received.ToString();
            }
        }
    }
}
