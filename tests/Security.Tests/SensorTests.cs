/*
 * Tests the sensor side of the server: SensorHost, which keeps its sensor clients in step with the
 * Sensors table; SensorClient's rate calculation; the shell scripts that pack sensor and policy
 * folders; and Protocol, the framed binary channel to a sensor. The Protocol tests pair a real
 * loopback connection with a raw Socket playing the sensor, and build the expected frames with
 * BinaryWriter. Each frame is a little-endian ushort id, then a ushort body length, then the body,
 * with strings written using BinaryWriter's length prefix in ASCII. Private members are reached by
 * reflection where a test has to inject events or stats directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DorleNix;
using FennoTia;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Security.Tests
{
    public class SensorTests
    {
        /// <summary>
        /// Keeps every message logged through the factory.
        /// </summary>
        private class LogCollector : ILoggerProvider, ILogger
        {
            public ConcurrentQueue<string> Messages = new ConcurrentQueue<string>();
            public ILogger CreateLogger(string categoryName) => this;
            public IDisposable BeginScope<TState>(TState state) => null;
            public bool IsEnabled(LogLevel logLevel) => true;
            /// <summary>
            /// Only the formatted message is kept; the level and exception are dropped.
            /// </summary>
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) => Messages.Enqueue(formatter(state, exception));
            public void Dispose() { }
        }

        [Fact]
        public void SensorHost_PicksUpRestartsAndDropsSensorsAndAnswersIdsControl()
        {
            string folder = TestUtil.TempDir();
            using (var db = TestUtil.MigratedDb(folder))
            {
                var first = TestUtil.AddSensor(db, "first");
                var second = TestUtil.AddSensor(db, "second");
                second.Port = 40000;
                db.SaveChanges();
                var logs = new LogCollector();
                // DataDirectory points the host at the temporary folder that holds the migrated
                // database.
                var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["DataDirectory"] = folder }).Build();
                // There is no file at the licence path, so the host runs without a licence.
                var host = new SensorHost(new License(DateTimeOffset.Now, new Version(1, 7, 2), Path.Combine(folder, "welvalia.license")), config, LoggerFactory.Create(b => b.AddProvider(logs)));

                host.Start();
                try
                {
                    // The host picks up rows on its own, so the test waits until both sensors are
                    // known.
                    TestUtil.WaitFor(() => host.IsSensorKnown(first.Id) && host.IsSensorKnown(second.Id));
                    TestUtil.WaitFor(() => host.GetInformation(second.Id).LastError != null);
                    // Without a licence the sensor stays not connected, and its LastError carries
                    // the licence reason.
                    Assert.Equal("You have problem with license: No license found", host.GetInformation(second.Id).LastError);
                    Assert.Equal(SensorState.NotConnected, host.GetInformation(second.Id).State);

                    // The async calls fail inside their tasks, so Wait wraps
                    // SensorNotFoundException in AggregateException, while GetInformation throws
                    // it directly.
                    Assert.IsType<SensorNotFoundException>(Assert.Throws<AggregateException>(() => host.StartIdsAsync(999).Wait()).InnerException);
                    Assert.IsType<SensorNotFoundException>(Assert.Throws<AggregateException>(() => host.StopIdsAsync(999).Wait()).InnerException);
                    Assert.Throws<SensorNotFoundException>(() => host.GetInformation(999));
                    foreach (SensorResult result in new[] { host.StartIdsAsync(first.Id).Result, host.StopIdsAsync(first.Id).Result })
                    {
                        // For a sensor that is known but not connected, both calls return a failed
                        // result instead of throwing.
                        Assert.Equal((false, "Sensor is not connected"), (result.Success, result.Error));
                    }

                    // Changing TimestampModified is what makes the host log the sensor as edited.
                    first.TimestampModified = 2;
                    db.SaveChanges();
                    TestUtil.WaitFor(() => logs.Messages.Any(m => m.StartsWith($"Found edited sensor: id {first.Id},")));

                    db.Sensors.Remove(second);
                    db.SaveChanges();
                    // Deleting the row makes the host drop that sensor while the other stays
                    // known.
                    TestUtil.WaitFor(() => !host.IsSensorKnown(second.Id));
                    Assert.True(host.IsSensorKnown(first.Id));
                }
                finally
                {
                    // Finish runs in finally so the host's loop stops even when an assertion
                    // fails.
                    host.Finish();
                }
            }
        }

        [Fact]
        public void SensorHost_KeepsItsLoopAndQueuedEventsThroughADatabaseError()
        {
            string folder = TestUtil.TempDir();
            using (var db = TestUtil.MigratedDb(folder))
            {
                var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["DataDirectory"] = folder }).Build();
                var host = new SensorHost(new License(DateTimeOffset.Now, new Version(1, 7, 2), Path.Combine(folder, "welvalia.license")), config, NullLoggerFactory.Instance);
                // The private _events queue is reached by reflection so that an event is already
                // waiting when the host starts.
                var events = (ConcurrentQueue<CommandEvent>)typeof(SensorHost).GetField("_events", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host);
                events.Enqueue(new CommandEvent { SensorId = 1, Group = "g", Message = "m", MacSource = PhysicalAddress.None, MacDestination = PhysicalAddress.None, IPSource = IPAddress.Loopback, IPDestination = IPAddress.Loopback });
                // Renaming the policy and event tables makes the host's database work fail during
                // its first cycles.
                db.Database.ExecuteSqlRaw("ALTER TABLE Policies0 RENAME TO PoliciesAway; ALTER TABLE Events0 RENAME TO EventsAway;");

                host.Start();
                try
                {
                    // Two seconds of failing cycles pass before the tables are restored.
                    Thread.Sleep(2000);
                    db.Database.ExecuteSqlRaw("ALTER TABLE PoliciesAway RENAME TO Policies0; ALTER TABLE EventsAway RENAME TO Events0;");
                    var sensor = TestUtil.AddSensor(db, "later");
                    // The loop survived if it still picks up a sensor added afterwards, and the
                    // queued event survived if it was written once the table returned, giving
                    // exactly one threat.
                    TestUtil.WaitFor(() => host.IsSensorKnown(sensor.Id) && db.Threats.Count() == 1);
                }
                finally
                {
                    host.Finish();
                }
            }
        }

        [Fact]
        public void SensorClient_TurnsTwoStatsIntoBitsAndPacketsPerSecond()
        {
            // No socket is needed because onStats is called directly through reflection.
            var client = new SensorClient(null, new DbSensor(), new ConcurrentQueue<CommandEvent>(), NullLoggerFactory.Instance);
            MethodInfo onStats = typeof(SensorClient).GetMethod("onStats", BindingFlags.NonPublic | BindingFlags.Instance);
            // The first sample only sets the baseline that the second one's differences are taken
            // from.
            onStats.Invoke(client, new object[] { new CommandStats { Timestamp = 1700000000000000, IFRecvBytes = 1000, IFRecvPackets = 10, IFSendBytes = 0, IFSendPackets = 0 } });
            onStats.Invoke(client, new object[] { new CommandStats { Timestamp = 1700000002000000, IFRecvBytes = 251000, IFRecvPackets = 210, IFSendBytes = 500, IFSendPackets = 4 } });

            SensorInfo info = client.GetInformation();
            // Timestamps are in microseconds, so the second sample comes 2,000,000 later, which is
            // 2 s. Received bytes rise by 250000, and 250000 × 8 / 2 = 1,000,000 bits/s; packets
            // rise by 200, giving 100/s. The 500 sent bytes give 2000 bits/s, and 4 sent packets
            // give 2/s.
            Assert.Equal((1000000.0, 100.0, 2000.0, 2.0), (info.IFRecvBitesPerSecond, info.IFRecvPacketsPerSecond, info.IFSendBitesPerSecond, info.IFSendPacketsPerSecond));
        }

        [Fact]
        public void Scripts_PackTheFolderOfTheGivenSensorAndPolicy()
        {
            string folder = TestUtil.TempDir();
            // Two sensors and two policies are laid out so the checks can show that only the
            // requested folders are packed.
            foreach (string file in new[] { "Sensors/1/snort.conf", "Sensors/2/other.conf", "Policies/5/rules/local.rules", "Policies/6/other.rules" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file)));
                File.WriteAllText(Path.Combine(folder, file), file);
            }

            // The arguments SensorClient passes.
            LinuxUtil.Exec(Path.Combine(TestUtil.ConsoleFolder, "Sensors/tarconfig.sh"), $"load {folder}/Sensors 1 {folder}/config.tgz", out _);
            LinuxUtil.Exec(Path.Combine(TestUtil.ConsoleFolder, "Policies/tarpolicy.sh"), $"update {folder}/Policies 5 5 linux 6.1 snort 2.9 {folder}/policy.tgz", out _);

            string Entries(string archive)
            {
                // Lists the entries, drops directory entries ending in /, and sorts the rest so
                // the comparison does not depend on tar's order.
                LinuxUtil.Exec("tar", "-tzf " + archive, out string list);
                return string.Join(" ", list.Split('\n', StringSplitOptions.RemoveEmptyEntries).Where(e => !e.EndsWith("/")).OrderBy(e => e));
            }
            // Paths are relative to the packed folder, and nothing from sensor 2 or policy 6
            // appears.
            Assert.Equal("./snort.conf", Entries(folder + "/config.tgz"));
            Assert.Equal("./rules/local.rules", Entries(folder + "/policy.tgz"));
        }

        private static (Protocol Protocol, Socket Sensor) Connect()
        {
            // Listening on port 0 picks a free loopback port, and the listener is stopped after
            // accept because one connection is all that is needed.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var sensor = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            sensor.Connect((IPEndPoint)listener.LocalEndpoint);
            // A 5 s receive timeout makes a missing write fail the test instead of hanging it.
            sensor.ReceiveTimeout = 5000;
            // The accepted socket is the host end that Protocol wraps, and the connecting socket
            // plays the sensor.
            Socket host = listener.AcceptSocket();
            listener.Stop();
            return (new Protocol(host, NullLoggerFactory.Instance), sensor);
        }

        private static byte[] Bytes(Action<BinaryWriter> write)
        {
            var stream = new MemoryStream();
            // With ASCII encoding, each short string here becomes a one-byte length followed by
            // its characters.
            using (var w = new BinaryWriter(stream, Encoding.ASCII))
            {
                write(w);
            }
            return stream.ToArray();
        }

        private static byte[] Frame(int id, byte[] body)
        {
            // The header is the ushort command id and then the ushort body length, both
            // little-endian as BinaryWriter writes them; for STOP the body is the single byte 2,
            // so the length is 1.
            return Bytes(w => { w.Write((ushort)id); w.Write((ushort)body.Length); w.Write(body); });
        }

        private static byte[] Receive(Socket socket, int count)
        {
            var data = new byte[count];
            // Socket.Receive may return fewer bytes than asked for, so it is called until count
            // bytes have arrived.
            for (int read = 0; read < count;)
            {
                read += socket.Receive(data, read, count - read, SocketFlags.None);
            }
            return data;
        }

        [Fact]
        public void Protocol_WritesEachCommandAsIdLengthAndBody()
        {
            var (protocol, sensor) = Connect();
            // Each pair holds a command and the body bytes it must produce; CommandSetup writes
            // its two unset string fields as empty strings, and TGZ is written as flags value 2.
            var commands = new (Command Command, byte[] Body)[]
            {
                (new CommandHello { Prefix = "MAIN", SensorId = 7, SensorName = "s" }, Bytes(w => { w.Write(1u); w.Write("MAIN"); w.Write(7u); w.Write("s"); })),
                (new CommandGetValue { Names = new[] { "a", "bc" } }, Bytes(w => { w.Write((byte)2); w.Write("a"); w.Write("bc"); })),
                (new CommandSetValue { Values = new[] { new KeyValuePair<string, string>("k", "v") } }, Bytes(w => { w.Write((byte)1); w.Write("k"); w.Write("v"); })),
                (new CommandIdsAction { Action = IdsAction.STOP }, new byte[] { 2 }),
                (new CommandFile { Path = "/rules", Flags = CommandFile.FLAGS.TGZ, Length = 300 }, Bytes(w => { w.Write("/rules"); w.Write(2u); w.Write(300u); })),
                (new CommandSetup { StatsPeriod = 2000, Options = 3, Interface = "eth0", HomeNetwork = "any", Config = "snort.conf", SidMap = "s", GenMap = "g", LogTimestamp = 5, LogPos = 6 },
                    Bytes(w => { w.Write(2000u); w.Write(3u); foreach (string s in new[] { "eth0", "any", "snort.conf", "s", "g", "", "" }) w.Write(s); w.Write(5u); w.Write(6u); })),
            };

            foreach (var (command, body) in commands)
            {
                protocol.Write(command);
                // Each frame is 4 header bytes plus the body.
                Assert.Equal(Frame(command.Id, body), Receive(sensor, 4 + body.Length));
            }

            // WriteData sends raw bytes with no frame, here the 3 bytes starting at offset 2.
            protocol.WriteData(new byte[] { 1, 2, 3, 4, 5 }, 2, 3);
            Assert.Equal(new byte[] { 3, 4, 5 }, Receive(sensor, 3));
        }

        [Fact]
        public void Protocol_ReadsAnswersEventsAndStatsAndRefusesUnknownCommands()
        {
            var (protocol, sensor) = Connect();
            // With nothing sent yet, ReadNonBlock returns null.
            Assert.Null(protocol.ReadNonBlock());

            // A header split by more than the non-blocking wait is read whole.
            byte[] split = Frame(Command.ANSWER | CommandIdsAction.ID, Bytes(w => { w.Write((byte)0); w.Write("ok"); }));
            // The first two bytes carry only the command id; the length and body follow after the
            // pause.
            sensor.Send(split, 0, 2, SocketFlags.None);
            Task<Command> read = Task.Run(() => protocol.ReadNonBlock());
            Thread.Sleep(600);
            sensor.Send(split, 2, split.Length - 2, SocketFlags.None);
            // An IdsAction answer decodes as a plain Answer: a status byte 0 and then the message.
            Assert.Equal("ok", Assert.IsType<Answer>(read.Result).Message);

            // Every answer starts with a status byte and a message; the hello answer adds a uint
            // version and a sysinfo string.
            sensor.Send(Frame(Command.ANSWER | CommandHello.ID, Bytes(w => { w.Write((byte)0); w.Write(""); w.Write(1u); w.Write("osname: linux\n"); })));
            var hello = Assert.IsType<AnswerHello>(protocol.Read());
            Assert.Equal((0, 1u, "osname: linux\n"), (hello.Status, hello.Version, hello.Sysinfo));

            // The count byte 2 is followed by name and value pairs, and an empty value stays an
            // empty string in KeyValue.
            sensor.Send(Frame(Command.ANSWER | CommandGetValue.ID, Bytes(w => { w.Write((byte)0); w.Write(""); w.Write((byte)2); w.Write("policy_id"); w.Write("4"); w.Write("config_timestamp"); w.Write(""); })));
            var values = Assert.IsType<AnswerGetValue>(protocol.Read());
            Assert.Equal(new Dictionary<string, string> { ["policy_id"] = "4", ["config_timestamp"] = "" }, values.KeyValue);

            sensor.Send(Frame(Command.ANSWER | CommandIdsAction.ID, Bytes(w => { w.Write((byte)1); w.Write("no ids"); })));
            var answer = Assert.IsType<Answer>(protocol.Read());
            // Answer keeps the full id with the ANSWER flag, so a caller can tell which command it
            // answers.
            Assert.Equal((Command.ANSWER | CommandIdsAction.ID, 1, "no ids"), (answer.Id, answer.Status, answer.Message));

            // The two 6-byte blocks are the MAC addresses, which PhysicalAddress prints as hex
            // without separators, and protocol byte 6 decodes as TCP.
            sensor.Send(Frame(CommandEvent.ID, Bytes(w =>
            {
                w.Write(7u); w.Write(8u); w.Write(1700000000000000ul);
                w.Write(2000u); w.Write(1u); w.Write(3u); w.Write(4u); w.Write("indicator-scan"); w.Write("PORTSCAN"); w.Write(2u);
                w.Write(new byte[] { 1, 2, 3, 4, 5, 6 }); w.Write(new byte[] { 6, 5, 4, 3, 2, 1 });
                w.Write((byte)1); w.Write(new byte[] { 192, 0, 2, 1 }); w.Write(new byte[] { 10, 0, 0, 2 });
                w.Write((byte)6); w.Write((ushort)4444); w.Write((ushort)22);
                w.Write((byte)0); w.Write((byte)1); w.Write(0u); w.Write((ushort)10); w.Write(1u); w.Write(123u); w.Write(456u);
            })));
            var threat = Assert.IsType<CommandEvent>(protocol.Read());
            Assert.Equal((7u, 1700000000000000ul, 2000u, "indicator-scan", "PORTSCAN", "010203040506", "192.0.2.1", "10.0.0.2", ProtocolType.Tcp, (ushort)4444, (ushort)22, (ushort)10, 123u, 456u),
                (threat.SensorId, threat.Timestamp, threat.SignatureId, threat.Group, threat.Message, threat.MacSource.ToString(), threat.IPSource.ToString(), threat.IPDestination.ToString(), threat.Protocol, threat.PortSource, threat.PortDestionation, threat.VlanId, threat.LogTimestamp, threat.LogPos));

            sensor.Send(Frame(CommandStats.ID, Bytes(w =>
            {
                w.Write(7u); w.Write(1700000000000000ul); w.Write("running"); w.Write((ushort)4250);
                w.Write(1000ul); w.Write((ushort)5000); w.Write(2000ul); w.Write((ushort)100);
                w.Write(11ul); w.Write(12ul); w.Write(13ul); w.Write(14ul); w.Write(99u);
            })));
            // The stats body carries the IDS state string, the CPU and memory figures, four
            // interface counters and the uptime.
            var stats = Assert.IsType<CommandStats>(protocol.Read());
            Assert.Equal(("running", (ushort)4250, 1000ul, (ushort)5000, 11ul, 12ul, 13ul, 14ul, 99u),
                (stats.IdsState, stats.CpuUsage, stats.Memory, stats.MemUsage, stats.IFRecvBytes, stats.IFRecvPackets, stats.IFSendBytes, stats.IFSendPackets, stats.Uptime));

            // Id 7 is not a command Read handles, so it throws with the id in decimal.
            sensor.Send(Frame(0x07, new byte[] { 0 }));
            Assert.Equal("Unknown command: 7", Assert.Throws<Exception>(() => protocol.Read()).Message);
        }
    }
}
