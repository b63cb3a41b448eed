/*
 * Keeps one TCP link to a remote IDS sensor on its own worker thread and reconnects after any
 * failure. Each connection runs a hello handshake with a version and sysinfo check, may upload
 * config and policy archives, and then sends a setup command. After that, a polling loop writes
 * queued commands and reads events, stats and answers. Public methods called from other threads
 * only enqueue a command together with a task; the worker writes the command and completes the
 * tasks in the order answers arrive. Status is kept in _info, which the worker updates and
 * GetInformation returns.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using PelsaLia;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace DorleNix
{
	public class SensorClient
	{
		private SensorHost _host;
		private DbSensor _dbSensor;
		private Thread _thread;
		private Socket _connection;
		private Protocol _proto;
		/// <summary>
		/// Commands queued by StartIDS, StopIDS and ReloadIDSConfig; during a connection only the
		/// worker thread dequeues and writes them.
		/// </summary>
		private ConcurrentQueue<Command> _requests = new ConcurrentQueue<Command>();
		/// <summary>
		/// Pending callers are matched to answers purely by order: each Answer read in the main
		/// loop completes the oldest queued task, so requests and their completions must always be
		/// enqueued in the same order: each pair is enqueued under a lock on _requests.
		/// </summary>
		private ConcurrentQueue<TaskCompletionSource<SensorResult>> _responses = new ConcurrentQueue<TaskCompletionSource<SensorResult>>();
		/// <summary>
		/// Comes from the constructor's caller; every event message received from the sensor is
		/// appended here for others to consume.
		/// </summary>
		private ConcurrentQueue<CommandEvent> _events;
		private SensorInfo _info;
		/// <summary>
		/// Checked by both loops in Running; Stop sets it and then waits for the worker to see it.
		/// </summary>
		private bool _doExit;
		private ILogger _log;

		public DbSensor Sensor { get { return _dbSensor; } }

		/// <summary>
		/// IdsState starts empty and the sensor id is copied into _info, so status is readable
		/// before the first connection.
		/// </summary>
		public SensorClient(SensorHost host, DbSensor sensor, ConcurrentQueue<CommandEvent> events, ILoggerFactory loggerFactory)
		{
			_host = host;
			_info.Id = sensor.Id;
			_info.IdsState = "";
			_dbSensor = sensor;
			_events = events;

			_proto = new Protocol(loggerFactory);
			_log = loggerFactory.CreateLogger("SensorClient");
		}

		public void Start()
		{
			try
			{
				// The worker starts running Running at once; Start overwrites _thread, so Stop
				// should come before a second Start.
				_thread = new Thread(Running);
				_thread.Start();
			}
			catch { }
		}

		/// <summary>
		/// Blocks until the worker leaves its loops. The flag is read only between steps, so a
		/// connect or read already under way finishes first. The flag is then cleared so Start can
		/// run the client again.
		/// </summary>
		public void Stop()
		{
			if (_thread == null) return;
			_doExit = true;
			_thread.Join();
			_thread = null;
			_doExit = false;
		}

		/// <summary>
		/// Sysinfo must hold these four lines in this order, each value made of word characters or
		/// . + : ~ -, and each line ending in a newline; otherwise the handshake throws.
		/// </summary>
		private static readonly Regex _rxSysinfo = new Regex(
			@"osname: ([\w.+:~-]+)\nosver: ([\w.+:~-]+)\nids: ([\w.+:~-]+)\nidsver: ([\w.+:~-]+)\n",
			RegexOptions.Compiled | RegexOptions.Multiline);

		/// <summary>
		/// Only queues the request; the worker thread writes it, and the returned task completes
		/// when the next Answer arrives. If the link drops first, the task completes as failed.
		/// </summary>
		public Task<SensorResult> StartIDS()
		{
			// Without a live socket the request is refused at once, so no task is queued that no
			// answer could complete.
			if (this._connection?.Connected != true)
			{
				return Task.FromResult(new SensorResult() { Success = false, Error = "Sensor is not connected" });
			}

			// Shown before the sensor confirms it; the next stats message replaces it with the
			// state the sensor reports.
			_info.IdsState = "starting";
			var cmd = new CommandIdsAction();
			cmd.Action = IdsAction.START;
			var task = new TaskCompletionSource<SensorResult>();
			lock (_requests)
			{
				_requests.Enqueue(cmd);
				_responses.Enqueue(task);
			}

			return task.Task;
		}

		public Task<SensorResult> StopIDS()
		{
			if (this._connection?.Connected != true)
			{
				return Task.FromResult(new SensorResult() { Success = false, Error = "Sensor is not connected" });
			}

			_info.IdsState = "stopping";
			var cmd = new CommandIdsAction();
			cmd.Action = IdsAction.STOP;
			var task = new TaskCompletionSource<SensorResult>();
			lock (_requests)
			{
				_requests.Enqueue(cmd);
				_responses.Enqueue(task);
			}

			return task.Task;
		}

		public Task<SensorResult> ReloadIDSConfig()
		{
			if (this._connection?.Connected != true)
			{
				return Task.FromResult(new SensorResult() { Success = false, Error = "Sensor is not connected" });
			}

			// Unlike start and stop, a reload leaves IdsState unchanged.
			var cmd = new CommandIdsAction();
			cmd.Action = IdsAction.RELOAD_CONFIG;
			var task = new TaskCompletionSource<SensorResult>();
			lock (_requests)
			{
				_requests.Enqueue(cmd);
				_responses.Enqueue(task);
			}

			return task.Task;
		}

		public SensorInfo GetInformation()
		{
			return _info;
		}

		/// <summary>
		/// Sends a CommandFile header with the file size, then the raw bytes in chunks of up to
		/// 2048; for example, a 5000-byte file goes out as 2048, 2048 and 904. The sensor's answer
		/// is not read here, so callers read it after the upload.
		/// </summary>
		private void SendFile(string localpath, string remotepath, CommandFile.FLAGS flags)
		{
			byte[] buf = new byte[2048];
			using (var file = File.Open(localpath, FileMode.Open))
			{
				var cmd = new CommandFile();
				cmd.Path = remotepath;
				cmd.Flags = flags;
				cmd.Length = (uint)file.Length;
				_proto.Write(cmd);

				while (true)
				{
					int count = file.Read(buf, 0, buf.Length);
					if (count == 0)
						break;
					_proto.WriteData(buf, 0, count);
				}
			}
		}

		/// <summary>
		/// Synchronous request and reply, used only while setting up a connection, before the
		/// polling loop. It writes the command, blocks for the next message, and throws unless that
		/// message is a TAnswer with STATUS_OK.
		/// </summary>
		private TAnswer InvokeCommand<TAnswer>(Command cmd)
			where TAnswer : Answer
		{
			_proto.Write(cmd);
			cmd = _proto.Read();
			if (!(cmd is TAnswer rca))
			{
				throw new Exception($"Expected Answer command, but received {cmd.Id}");
			}
			if (rca.Status != Answer.STATUS_OK)
			{
				throw new Exception($"Command {cmd.Id} failed with error: {rca.Message}");
			}
			return rca;
		}

		private Answer InvokeCommand(Command cmd)
		{
			return this.InvokeCommand<Answer>(cmd);
		}

		/// <summary>
		/// Each pass of the outer loop is one connection attempt; any exception ends the attempt,
		/// resets the status and retries after a pause.
		/// </summary>
		private void Running()
		{
			_log.LogInformation("New Sensor {0} {1}:{2} is running", _dbSensor.Name, _dbSensor.IP, _dbSensor.Port);

			while (!_doExit)
			{
				try
				{
					// No connection is tried while the license check fails; it is checked again
					// every 2 seconds.
					if (!_host.License.Status)
					{
						_info.State = SensorState.NotConnected;
						_info.LastError = string.Format($"You have problem with license: " + _host.License.StatusReason);
						Thread.Sleep(2000);
						continue;
					}

					_info.State = SensorState.Connecting;
					_info.IdsState = "";

					// A fresh socket on every attempt; the finally block disposes the previous
					// one.
					_connection = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					_connection.Connect(IPAddress.Parse(_dbSensor.IP), _dbSensor.Port);

					_info.State = SensorState.Initing;
					_proto.Connection = _connection;

					_log.LogDebug("sending hello message");
					{
						Command cmd;
						Answer rcmd;
						{
							var scmd = new CommandHello();
							scmd.Prefix = _host.Settings.Name;
							// An empty host name falls back to "MAIN" as the prefix.
							if (string.IsNullOrEmpty(scmd.Prefix))
							{
								scmd.Prefix = "MAIN";
							}
							scmd.SensorId = _dbSensor.Id;
							scmd.SensorName = _dbSensor.Name;

							_proto.Write(scmd);
							cmd = _proto.Read();

							// An error Answer to hello throws with the sensor's message; any other
							// reply goes on to the type check below.
							if ((rcmd = cmd as Answer) != null && rcmd.Status != Answer.STATUS_OK)
							{
								throw new Exception(rcmd.Message);
							}
						}
						if (cmd is AnswerHello reply)
						{
							// Only protocol version 1 is accepted.
							if (reply.Version == 1)
							{
								_log.LogDebug("Got hello message: OK");
							}
							else
							{
								throw new Exception($"Got hello message: FAIL: different version");
							}
						}
						else
						{
							throw new Exception($"Expected HelloAck command, but received {cmd.Id}");
						}

						// The parsed fields are stored in _info and later passed as arguments to
						// the policy script.
						var matched = _rxSysinfo.Match(reply.Sysinfo);
						if (matched.Success)
						{
							_info.OperatingSystem = matched.Groups[1].Value;
							_info.OperatingSystemVersion = matched.Groups[2].Value;
							_info.Ids = matched.Groups[3].Value;
							_info.IdsVersion = matched.Groups[4].Value;
						}
						else
						{
							throw new Exception($"Can't parse Sysinfo: {reply.Sysinfo}");
						}
					}
					ulong? config_timestamp;
					ulong? policy_timestamp;
					ulong? policy;
					bool needToStart;
					bool syncedConfig = false;
					bool syncedPolicy = false;
					{
						Command cmd;
						// All three keys must be present. An empty value means the sensor has none
						// and becomes null; any other value must parse as ulong, or the attempt
						// fails.
						var keys = new string[] { "config_timestamp", "policy_timestamp", "policy_id" };
						cmd = new CommandGetValue() { Names = keys };
						var answerGetValue = InvokeCommand<AnswerGetValue>(cmd);
						foreach (var k in keys)
						{
							if (!answerGetValue.KeyValue.ContainsKey(k))
							{
								throw new Exception($"AnswerGetValue does not contain request value {k}");
							}
						}
						var _config_timestamp = answerGetValue.KeyValue["config_timestamp"];
						config_timestamp = string.IsNullOrEmpty(_config_timestamp) ? null : (ulong?)ulong.Parse(_config_timestamp);
						var _policy_timestamp = answerGetValue.KeyValue["policy_timestamp"];
						policy_timestamp = string.IsNullOrEmpty(_policy_timestamp) ? null : (ulong?)ulong.Parse(_policy_timestamp);
						var _policy_id = answerGetValue.KeyValue["policy_id"];
						policy = string.IsNullOrEmpty(_policy_id) ? null : (ulong?)ulong.Parse(_policy_id);

						// Sensors that manage their own config, and sensors that already report a
						// policy, get a setup; otherwise setup waits for a policy upload below.
						needToStart = _dbSensor.Options.HasFlag(SensorOptions.SNORT_CONFIG_SENSORWORK) || policy != null;

						// Archives are uploaded only when this host manages the sensor's
						// configuration.
						if (!_dbSensor.Options.HasFlag(SensorOptions.SNORT_CONFIG_SENSORWORK))
						{
							// A sensor timestamp that differs from the stored one triggers an
							// upload; a null sensor timestamp makes the script run in "load" mode,
							// otherwise "update".
							if (config_timestamp != _dbSensor.ConfigTimestamp)
							{
								string tarConfigScript = _host.Settings.GetSensorDirectory("tarconfig.sh", true);
								string localpath = _host.Settings.GetTempFileName("tar");
								_log.LogDebug("Sending tar of configs: {0} {1} {2} {3}", config_timestamp == null ? "load" : "update", _host.Settings.GetSensorDirectory(), _dbSensor.Id, localpath);
								LinuxUtil.Exec(tarConfigScript, $"{(config_timestamp == null ? "load" : "update")} {_host.Settings.GetSensorDirectory()} {_dbSensor.Id} {localpath}", out string stdout);

								try
								{
									// The temporary archive is deleted whether or not the upload
									// succeeds.
									SendFile(localpath, "/", CommandFile.FLAGS.TGZ);
								}
								finally
								{
									File.Delete(localpath);
								}

								// The upload's answer arrives as its own message; a non-OK status
								// aborts this connection attempt.
								cmd = _proto.Read();
								if (!(cmd is Answer rca))
								{
									throw new Exception($"Expected Answer command, but received {cmd.Id}");
								}
								if (rca.Status != Answer.STATUS_OK)
								{
									throw new Exception($"File command failed with error: {rca.Message}");
								}
								syncedConfig = true;
							}

							// The policy is synced when the id or the timestamp differs, but never
							// while the stored PolicyTimestamp is 0.
							if ((policy != _dbSensor.Policy || policy_timestamp != _dbSensor.PolicyTimestamp) && _dbSensor.PolicyTimestamp != 0)
							{
								string tarPolicyScript = _host.Settings.GetPolicyDirectory("tarpolicy.sh", true);
								string localpath = _host.Settings.GetTempFileName("tar");

								_log.LogDebug("Sending tar of policy: {0} {1} {2} {3} {4} {5} {6} {7} {8}",
									(policy == _dbSensor.Policy && policy_timestamp >= _dbSensor.PolicyOriginTimestamp) ? "update" : "load",
									_host.Settings.GetPolicyDirectory(),
									_dbSensor.Policy, _dbSensor.PolicyOrigin, _info.OperatingSystem, _info.OperatingSystemVersion, _info.Ids, _info.IdsVersion,
									localpath);
								// "update" is chosen only when the policy id is unchanged and the
								// sensor's timestamp is not older than PolicyOriginTimestamp. A
								// null sensor timestamp makes the comparison false, so "load" is
								// chosen.
								LinuxUtil.Exec(tarPolicyScript,
									string.Format("{0} {1} {2} {3} {4} {5} {6} {7} {8}",
									(policy == _dbSensor.Policy && policy_timestamp >= _dbSensor.PolicyOriginTimestamp) ? "update" : "load",
									_host.Settings.GetPolicyDirectory(),
									_dbSensor.Policy, _dbSensor.PolicyOrigin, _info.OperatingSystem, _info.OperatingSystemVersion, _info.Ids, _info.IdsVersion,
									localpath), out string stdout);

								try
								{
									SendFile(localpath, "/rules", CommandFile.FLAGS.TGZ);
								}
								finally
								{
									File.Delete(localpath);
								}

								cmd = _proto.Read();
								if (!(cmd is Answer rca))
								{
									throw new Exception($"Expected Answer command, but received {cmd.Id}");
								}
								if (rca.Status != Answer.STATUS_OK)
								{
									throw new Exception($"File command failed with error: {rca.Message}");
								}
								syncedPolicy = true;
								// After a policy upload the IDS is set up, even if the sensor
								// reported no policy before.
								needToStart = true;
							}

							// The sensor is given the stored values, so the next handshake finds
							// them equal and skips the upload.
							if (syncedConfig || syncedPolicy)
							{
								_log.LogDebug("Update ini");
								var cmdSetValue = new CommandSetValue();
								int idx = 0;
								// One slot for config and two for policy; when both are synced
								// there are 3 slots, filled at idx 0, 1 and 2.
								var values = new System.Collections.Generic.KeyValuePair<string, string>[(syncedConfig ? 1 : 0) + (syncedPolicy ? 2 : 0)];
								if (syncedConfig)
									values[idx++] = new System.Collections.Generic.KeyValuePair<string, string>("config_timestamp", _dbSensor.ConfigTimestamp.ToString());
								if (syncedPolicy)
								{
									values[idx++] = new System.Collections.Generic.KeyValuePair<string, string>("policy_id", _dbSensor.Policy.ToString());
									values[idx++] = new System.Collections.Generic.KeyValuePair<string, string>("policy_timestamp", _dbSensor.PolicyTimestamp.ToString());
								}
								cmdSetValue.Values = values;

								InvokeCommand(cmdSetValue);
								// Sync times are written in microseconds through a new context,
								// not through _dbSensor; nothing is written if the sensor row is
								// missing.
								using (var db = AppDbContextFactory.Create(options => options.UseSqlite(_host.Settings.GetConnectionString())))
								{
									ulong ts = Timestamp.ToUnixTimeMicroseconds(DateTimeOffset.Now);
									var s = db.Sensors.Find(_dbSensor.Id);
									if (s != null)
									{
										if (syncedConfig)
											s.TimestampConfigSynced = ts;
										if (syncedPolicy)
											s.TimestampPolicySynced = ts;
										db.SaveChanges();
									}
								}
							}
						}
					}
					_info.IdsState = "waiting policy";
					if (needToStart)
					{
						{
							_log.LogDebug("Sending setup message");
							var cmd = new CommandSetup();

							cmd.Interface = _dbSensor.Interface;
							cmd.StatsPeriod = 2000;

							cmd.Options = (uint)_dbSensor.Options;

							cmd.HomeNetwork = _dbSensor.HomeNetwork;

							// Host-managed sensors use fixed names inside the uploaded archive;
							// self-managed sensors use the paths stored for them.
							if (!_dbSensor.Options.HasFlag(SensorOptions.SNORT_CONFIG_SENSORWORK))
							{
								cmd.Config = "snort.conf";
								cmd.SidMap = "/rules/sid-msg.map";
								cmd.GenMap = "gen-msg.map";
								cmd.LogDir = "threats.log";
								cmd.LogPattern = "snort.log";
							}
							else
							{
								cmd.Config = _dbSensor.Config;
								cmd.SidMap = _dbSensor.SidMap;
								cmd.GenMap = _dbSensor.GenMap;
								cmd.LogDir = _dbSensor.LogDir;
								cmd.LogPattern = _dbSensor.LogPattern;
							}
							cmd.LogTimestamp = _dbSensor.LogTimestamp;
							cmd.LogPos = _dbSensor.LogPos;

							_info.IdsState = "setup IDS config";
							InvokeCommand(cmd);
						}
					}
					_info.State = SensorState.Running;
					_info.LastError = "";

					// taskStartIDS holds an outstanding start so that only one start is pending at
					// a time; errorCount gates automatic restarts.
					Task taskStartIDS = null;
					int errorCount = 0;

					DateTimeOffset lastrcv = DateTimeOffset.Now;

					while (!_doExit)
					{
						if (!_host.License.Status) break;

						// At most one queued command per pass, and it is written before reading.
						// The START and STOP actions also flip SNORT_ENABLED on the in-memory
						// record.
						if (_requests.TryDequeue(out Command cmd))
						{
							_proto.Write(cmd);
							if (cmd is CommandIdsAction cmdaction)
							{
								if (cmdaction.Action == IdsAction.STOP)
								{
									_dbSensor.Options &= ~SensorOptions.SNORT_ENABLED;
								}
								else if (cmdaction.Action == IdsAction.START)
								{
									errorCount = 0;
									_dbSensor.Options |= SensorOptions.SNORT_ENABLED;
								}
							}
						}
						// Returns null when no complete message is waiting, so the loop keeps
						// polling without blocking.
						cmd = _proto.ReadNonBlock();
						if (cmd != null)
						{
							lastrcv = DateTimeOffset.Now;
							switch (cmd.Id)
							{
								case CommandEvent.ID:
									onEvent((CommandEvent)cmd);
									break;
								case CommandStats.ID:
									onStats((CommandStats)cmd);
									// Actions only run while SNORT_ENABLED is set. After a config
									// sync the IDS is stopped if running and then started. After a
									// policy sync a running IDS reloads. Otherwise, once any
									// pending start has completed, a "stopped" IDS is started
									// again while errorCount is below 7. The sync flags are then
									// cleared, so the sync actions happen once per connection.
									if (_dbSensor.Options.HasFlag(SensorOptions.SNORT_ENABLED))
									{
										if (syncedConfig)
										{
											if (_info.IdsState == "running")
											{
												StopIDS();
											}
											taskStartIDS = StartIDS();
										}
										else if (syncedPolicy)
										{
											if (_info.IdsState == "running")
											{
												ReloadIDSConfig();
											}
										}
										else
										{
											if (taskStartIDS != null)
											{
												if (taskStartIDS.IsCompleted)
												{
													taskStartIDS = null;
												}
											}
											else
											{
												if (_info.IdsState == "stopped" && errorCount < 7)
												{
													errorCount++;
													taskStartIDS = StartIDS();
												}
											}
										}
										syncedConfig = false;
										syncedPolicy = false;
									}
									break;
								default:
									// Any other Answer completes the oldest pending task; other
									// message types are ignored.
									if (cmd is Answer answer)
									{
										onAnswer(answer);
									}
									break;
							}
						}
						// Every received message refreshes lastrcv; 25 seconds with none ends the
						// connection through the catch block.
						if ((DateTimeOffset.Now - lastrcv) > new TimeSpan(0, 0, 25))
						{
							throw new Exception("Disconnect from sensor by timeout");
						}
					}
				}
				catch (Exception ex)
				{
					// A failure that happens while still Connecting is not logged, so an
					// unreachable sensor does not produce an error every retry.
					var oldstate = _info.State;
					_info.State = SensorState.NotConnected;
					_info.LastError = ex.Message;
					_info.IdsState = "Unknown";
					_info.CpuUsage = 0;
					_info.Memory = 0;
					_info.MemUsage = 0;
					_info.Disk = 0;
					_info.DiskUsage = 0;
					_info.IFRecvBytes = 0;
					_info.IFRecvPackets = 0;
					_info.IFRecvBitesPerSecond = 0;
					_info.IFRecvPacketsPerSecond = 0;
					_info.IFSendBytes = 0;
					_info.IFSendPackets = 0;
					_info.IFSendBitesPerSecond = 0;
					_info.IFSendPacketsPerSecond = 0;
					if (oldstate != SensorState.Connecting)
					{
						_log.LogError(ex.Message);
					}
					// Pause of 1 second before the next connection attempt.
					Thread.Sleep(1000);
				}
				finally
				{
					if (_connection != null)
					{
						_connection.Dispose();
						_connection = null;
						// Requests not yet answered on this connection fail, so that no answer on the
						// next one completes them.
						lock (_requests)
						{
							// Commands not yet written are dropped as well as failed.
							while (_requests.TryDequeue(out Command _)) { }
							while (_responses.TryDequeue(out TaskCompletionSource<SensorResult> pending))
							{
								pending.SetResult(new SensorResult() { Success = false, Error = "Sensor is not connected" });
							}
						}
					}
				}
			}
			_log.LogInformation("Sensor {0} {1}:{2} is stopped", _dbSensor.Name, _dbSensor.IP, _dbSensor.Port);
		}

		/// <summary>
		/// Runs on the worker thread; other code reads the shared queue.
		/// </summary>
		private void onEvent(CommandEvent cmd)
		{
			_events.Enqueue(cmd);
		}

		private void onStats(CommandStats cmd)
		{
			var prev = _info;
			// cmd.Timestamp is divided by 1000 before FromUnixTimeMilliseconds, so it is read as
			// microseconds: 5000000 becomes 5000 ms. Usage values are divided by 100, so 2550
			// becomes 25.5.
			_info.Timestamp = DateTimeOffset.FromUnixTimeMilliseconds((long)(cmd.Timestamp / 1000)).DateTime;
			_info.IdsState = cmd.IdsState;
			_info.CpuUsage = cmd.CpuUsage / 100.0f;
			_info.Memory = cmd.Memory;
			_info.MemUsage = cmd.MemUsage / 100.0f;
			_info.Disk = cmd.Disk;
			_info.DiskUsage = cmd.DiskUsage / 100.0f;
			_info.IFRecvBytes = cmd.IFRecvBytes;
			_info.IFRecvPackets = cmd.IFRecvPackets;
			_info.IFSendBytes = cmd.IFSendBytes;
			_info.IFSendPackets = cmd.IFSendPackets;

			_info.Interval = _info.Timestamp - prev.Timestamp;
			// When the previous timestamp is DateTime.MinValue there is no earlier sample, so the
			// interval and all rates are set to zero.
			if (prev.Timestamp != DateTime.MinValue)
			{
				// Byte delta times 8 over the interval gives bits per second, e.g. 250000 bytes
				// over 2000 ms gives 1000000; packet deltas give packets per second.
				_info.IFRecvBitesPerSecond = Math.Round((_info.IFRecvBytes - prev.IFRecvBytes) * 8.0 * 1000 / _info.Interval.TotalMilliseconds, 3);
				_info.IFRecvPacketsPerSecond = Math.Round((_info.IFRecvPackets - prev.IFRecvPackets) * 1000.0 / _info.Interval.TotalMilliseconds, 3);
				_info.IFSendBitesPerSecond = Math.Round((_info.IFSendBytes - prev.IFSendBytes) * 8.0 * 1000 / _info.Interval.TotalMilliseconds, 3);
				_info.IFSendPacketsPerSecond = Math.Round((_info.IFSendPackets - prev.IFSendPackets) * 1000.0 / _info.Interval.TotalMilliseconds, 3);
			}
			else
			{
				_info.Interval = TimeSpan.Zero;
				_info.IFRecvBitesPerSecond = 0;
				_info.IFRecvPacketsPerSecond = 0;
				_info.IFSendBitesPerSecond = 0;
				_info.IFSendPacketsPerSecond = 0;
			}

		}

		/// <summary>
		/// An answer with no pending task is dropped. Success reflects the status, and Message is
		/// passed on as Error even when the status is OK.
		/// </summary>
		private void onAnswer(Answer cmd)
		{
			if (!_responses.TryDequeue(out TaskCompletionSource<SensorResult> task))
			{
				return;
			}
			task.SetResult(new SensorResult()
			{
				Success = cmd.Status == Answer.STATUS_OK,
				Error = cmd.Message
			});
		}
	}
}
