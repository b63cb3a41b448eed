/*
 * Runs a background loop that mirrors sensor rows from a SQLite database into SensorClient objects
 * and writes the events queued for them back into the database. Start launches Running on a new
 * thread. Running waits for the database file and the Sensors0 table, then checks the license and
 * reloads the sensor list every 2 seconds, and flushes the shared event queue when it is large or
 * 2 seconds have passed. Each client is handed the same ConcurrentQueue, and public lookup and IDS
 * methods find clients in a concurrent dictionary keyed by sensor id. Finish sets an exit flag and
 * joins the thread, which then closes the connection and stops the loaded clients.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PelsaLia;
using FennoTia;

namespace DorleNix
{
    public class SensorHost
    {
        /// <summary>
        /// Created by Start; Finish joins it and resets it to null so a later Start can run a fresh
        /// loop.
        /// </summary>
        private Thread _thread;
        
        
        private AppSettings _settings;
        public AppSettings Settings => _settings;

        /// <summary>
        /// Opened inside Running and used only by CheckNewSensor and ProcessEvents on the worker
        /// thread; the cached commands below are created lazily on it.
        /// </summary>
        private SqliteConnection _dbConnection;
        /// <summary>
        /// Cached SELECT, built on the first CheckNewSensor call and reused on every later pass.
        /// </summary>
        private SqliteCommand _dbSensors;

        /// <summary>
        /// The insert and update commands are built once in ProcessEvents; each pass only rebinds
        /// their parameter values and transaction.
        /// </summary>
        private SqliteCommand _dbThreatInsert;
        private SqliteCommand _dbSensorsUpdate;
        
        /// <summary>
        /// Written by the worker thread and read by the public methods from callers' threads, so it
        /// must stay a concurrent dictionary.
        /// </summary>
        private ConcurrentDictionary<uint, SensorClient> _sensors = new ConcurrentDictionary<uint, SensorClient>();
        
        
        /// <summary>
        /// Handed to every SensorClient; ProcessEvents writes it to Events0 in queue order.
        /// </summary>
        private ConcurrentQueue<CommandEvent> _events = new ConcurrentQueue<CommandEvent>();
        /// <summary>
        /// MinValue makes the first loop pass run the license and sensor check at once; likewise
        /// the first queued events are flushed without waiting.
        /// </summary>
        private DateTime _lastTimeCheckNewSensors = DateTime.MinValue;
        private DateTime _lastTimeInsertEvents = DateTime.MinValue;
        private ulong _lastTimestamp;
        /// <summary>
        /// Set by Finish; each wait loop in Running polls it, so the thread can end even before the
        /// database is ready.
        /// </summary>
        private bool _doExit = false;

        private ILoggerFactory _loggerFactory = new LoggerFactory();
        private ILogger _log;
        private License _license;
        public License License => _license;

        /// <summary>
        /// Only stores settings and creates the logger; no database access happens until Start runs
        /// the loop.
        /// </summary>
        public SensorHost(License license, IConfiguration configuration, ILoggerFactory logfactory)
        {
            _license = license;
            // Supplies the database path and connection string that Running uses.
            _settings = new AppSettings(configuration);
            _loggerFactory = logfactory;
            _log = _loggerFactory.CreateLogger("Sensors");
        }
                
        /// <summary>
        /// Returns at once; all database waits happen on the new thread.
        /// </summary>
        public void Start()
        {
            _thread = new Thread(Running);
            _thread.Start();
        }

        /// <summary>
        /// Blocks until Running returns, then clears the flag so the next Start is not told to exit
        /// immediately. Does nothing when no thread exists.
        /// </summary>
        public void Finish()
        {
            if(_thread == null)
            {
                return;
            }

            _doExit = true;
            _thread.Join();
            _thread = null;
            _doExit = false;
        }

        /// <summary>
        /// Blocks until the worker ends without asking it to stop; Start must have been called
        /// first.
        /// </summary>
        public void Wait()
        {
            _thread.Join();
        }
        
        /// <summary>
        /// An unknown id gives a faulted task instead of a thrown exception, so the caller sees
        /// SensorNotFoundException when awaiting.
        /// </summary>
        public Task<SensorResult> StartIdsAsync(uint sensorId)
        {
            if (!_sensors.TryGetValue(sensorId, out SensorClient client))
            {
                return Task.FromException<SensorResult>(new SensorNotFoundException());
            }

            return client.StartIDS();
        }
        
        /// <summary>
        /// Follows the same lookup rule as StartIdsAsync.
        /// </summary>
        public Task<SensorResult> StopIdsAsync(uint sensorId)
        {
            if (!_sensors.TryGetValue(sensorId, out SensorClient client))
            {
                return Task.FromException<SensorResult>(new SensorNotFoundException());
            }

            return client.StopIDS();
        }

        /// <summary>
        /// Only sensors loaded by a CheckNewSensor pass count, so this stays false until the loop
        /// has read the database.
        /// </summary>
        public bool IsSensorKnown(uint sensorId)
        {
            return _sensors.ContainsKey(sensorId);
        }
        
        /// <summary>
        /// Throws synchronously on an unknown id, unlike the IDS methods.
        /// </summary>
        public SensorInfo GetInformation(uint sensorId)
        {
            if(!_sensors.TryGetValue(sensorId, out SensorClient client))
            {
                throw new SensorNotFoundException();
            }

            return client.GetInformation();
        }
        /// <summary>
        /// Returns whichever client the dictionary enumerates first; ConcurrentDictionary does not
        /// define that order, so with several sensors it need not be the lowest id.
        /// </summary>
        public SensorInfo GetFirstSensorInformation()
        {
            if(_sensors.Count == 0)
            {
                throw new SensorNotFoundException();
            }

            // Another thread can empty the dictionary after the count check; FirstOrDefault then
            // returns a default pair with a null Value.
            SensorClient client = _sensors.FirstOrDefault().Value;
            if(client == null)
            {
                throw new SensorNotFoundException();
            }

            return client.GetInformation();
        }
        
        /// <summary>
        /// Thread body. The order matters: the file must exist before the connection opens, and
        /// Sensors0 must exist before CheckNewSensor queries it.
        /// </summary>
        private void Running()
        {
            if(_thread != null)
            {
                _log.LogInformation("Starting in background");
            } else
            {
                _log.LogInformation("Starting in foreground");
            }

            string dbPath = _settings.GetDatabasePath();
            // Only the background path waits for the file; otherwise the connection is opened at
            // once.
            if(_thread != null)
            {
                // Polls every 2 seconds; returning here skips opening the connection, so a Finish
                // during this wait leaves nothing to close.
                while(false == File.Exists(dbPath))
                {
                    if (_doExit == true)
                    {
                        return;
                    }

                    _log.LogDebug("waiting db: {0}", dbPath);
                    Thread.Sleep(2000);
                }
            }
            
            _dbConnection = new SqliteConnection(_settings.GetConnectionString());
            _dbConnection.Open();
            SqliteCommand dbChecker = _dbConnection.CreateCommand();
            dbChecker.CommandText = "SELECT count(name) FROM sqlite_master WHERE type='table' AND name='Sensors0';";
            // Waits until the Sensors0 table exists or Finish is called.
            while (_doExit == false)
            {
                object result = dbChecker.ExecuteScalar();
                // count() comes back as a long; any non-zero value means the table is present.
                if(result != null && (long)result != 0)
                {
                    break;
                }

                _log.LogDebug("waiting db (migration): {0}", dbPath);
                Thread.Sleep(2000);
            }

            _log.LogInformation("Connecting to database");

            // Skipped entirely when Finish was called during the table wait; the connection is
            // still closed below.
            while (_doExit == false)
            {
                // One timestamp per pass serves both interval checks.
                DateTime now = DateTime.Now;
                // The license and sensor list are checked at most once every 2 seconds. An
                // exception thrown here is logged, and the check runs again 2 seconds later.
                if(now - _lastTimeCheckNewSensors > new TimeSpan(0, 0, 2))
                {
                    try
                    {
                        // If Check throws, the sensor list is not reloaded on that pass.
                        _license.Check();
                        CheckNewSensor();
                    }
                    catch(Exception ex)
                    {
                        _log.LogError(1, ex, ex.Message);
                    }
                    // Updated even after a failure, so a persistent error is logged about every 2
                    // seconds rather than on every 100 ms pass.
                    _lastTimeCheckNewSensors = now;
                }
                
                try
                {
                    if(_events.Count > 0)
                    {
                        // Example: 300 queued events with the last flush 1 s ago wait; 5001 queued
                        // events flush at once, regardless of time.
                        if(_events.Count > 5000 || now - _lastTimeInsertEvents > new TimeSpan(0, 0, 2))
                        {
                            ProcessEvents();
                            // Set even when ProcessEvents rolled back, because it catches its own
                            // errors; a retry then waits another 2 seconds unless the queue passes
                            // 5000.
                            _lastTimeInsertEvents = now;
                        }
                    }

                    // Keeps the loop to roughly ten passes a second, which also bounds how quickly
                    // Finish is noticed.
                    Thread.Sleep(100);
                }
                catch(Exception ex)
                {
                    _log.LogError(1, ex, ex.Message);
                }
            }
            
            _dbConnection.Close();

            // Each loaded client is stopped once the loop has ended.
            foreach (var client in _sensors)
            {
                client.Value.Stop();
            }
            
            _log.LogInformation("Stopped");
        }

        /// <summary>
        /// Syncs _sensors with the database. It creates clients for new rows and recreates clients
        /// whose sensor, config or policy timestamp changed. It stops and removes clients whose id
        /// is no longer returned.
        /// </summary>
        private void CheckNewSensor()
        {
            if(_dbSensors == null)
            {
                _dbSensors = _dbConnection.CreateCommand();
                // The INNER JOIN omits sensors whose policy row is missing, so they are handled
                // like deleted sensors and their clients are removed below.
                _dbSensors.CommandText = 
                    "SELECT   S.Id, S.Name, S.IP, S.Port, S.Interface, S.HomeNetwork, S.Config, S.SidMap, S.GenMap,   S.Options, S.LogDir, S.LogPattern, S.LogPos, S.LogTimestamp, S.TimestampModified, S.TimestampConfigModified,   P.Id as PolicyId, P.Origin as PolicyOrigin, P.Name as PolicyName,   P.TimestampUpdated as PolicyTimestamp, P.TimestampOriginModified as PolicyOriginTimestamp "+
                    "FROM Sensors0 S INNER JOIN Policies0 P ON S.Policy == P.Id ";
            }
            
            // Collects the ids seen in this read; they are sorted later for binary search.
            List<uint> ids = new List<uint>(100);
            SqliteDataReader reader = null;
            try {
                reader = _dbSensors.ExecuteReader();
                while(reader.Read())
                {
                    // The reads below must follow the SELECT column order; index starts at -1 so
                    // that each read is preceded by its own increment.
                    int index = -1;
                    DbSensor sensor;
                    index++;
                    sensor.Id = (uint)reader.GetInt32(index);
                    index++;
                    sensor.Name = reader.GetString(index);
                    index++;
                    sensor.IP = reader.GetString(index);
                    index++;
                    // Read as Int32 so that ports in 32768-65535 fit before the ushort cast.
                    sensor.Port = (ushort)reader.GetInt32(index); 
                    index++;
                    sensor.Interface = reader.GetString(index);
                    index++;
                    sensor.HomeNetwork = reader.GetString(index);
                    index++;
                    sensor.Config = reader.GetString(index);
                    index++;
                    sensor.SidMap = reader.GetString(index);
                    index++;
                    sensor.GenMap = reader.GetString(index);
                    index++;
                    // The stored integer is cast directly to the flags enum.
                    sensor.Options = (SensorOptions)reader.GetInt32(index);
                    index++;
                    sensor.LogDir = reader.GetString(index);
                    index++;
                    sensor.LogPattern = reader.GetString(index);
                    index++;
                    sensor.LogPos = (uint)reader.GetInt32(index);
                    index++;
                    sensor.LogTimestamp = (uint)reader.GetInt32(index);
                    index++;
                    // The signed 64-bit values are reinterpreted as ulong; here they serve only
                    // for change detection.
                    sensor.Timestamp = (ulong)reader.GetInt64(index);
                    index++;
                    sensor.ConfigTimestamp = (ulong)reader.GetInt64(index);
                    index++;
                    sensor.Policy = (uint)reader.GetInt32(index);
                    index++;
                    sensor.PolicyOrigin = (uint)reader.GetInt32(index);
                    index++;
                    sensor.PolicyName = reader.GetString(index);
                    index++;
                    sensor.PolicyTimestamp = (ulong)reader.GetInt64(index);
                    index++;
                    sensor.PolicyOriginTimestamp = (ulong)reader.GetInt64(index);
                    
                    //fix port
                    if(0 == sensor.Port)
                    {
                        // Example: a row with Port 0 yields a DbSensor with Port 9030, while Port
                        // 8000 is kept.
                        sensor.Port = 9030;
                    }
                    
                    //fix policy
                    if(0 == sensor.PolicyOrigin)
                    {
                        // Rows without an origin use their own policy id, so PolicyOrigin is
                        // non-zero afterwards unless Policy is 0 too.
                        sensor.PolicyOrigin = sensor.Policy;
                    }

                    // Recorded before the change check, so unchanged sensors are not removed
                    // further down.
                    ids.Add(sensor.Id);

                    SensorClient client = null;
                    // LogTimestamp and LogPos are not compared, so a change to them alone does not
                    // replace a client.
                    if(_sensors.TryGetValue(sensor.Id, out client) == false || 
                        (
                            sensor.Timestamp != client.Sensor.Timestamp ||
                            sensor.PolicyTimestamp != client.Sensor.PolicyTimestamp ||
                            sensor.ConfigTimestamp != client.Sensor.ConfigTimestamp)
                        )
                    {
                        if(client != null)
                        {
                            client.Stop();
                        }
                                
                        _log.LogInformation("Found {0} sensor: id {1}, name {2}, ip:port: {3}:{4}, timestamp:pos: {5}:{6}",
                            client == null ? "new":"edited", sensor.Id, sensor.Name, sensor.IP, sensor.Port.ToString(), sensor.LogTimestamp, sensor.LogPos);

                        
                        // The new client gets the fresh row, including the LogTimestamp and LogPos
                        // last stored by ProcessEvents.
                        client = new SensorClient(this, sensor, _events, _loggerFactory);
                        client.Start();
                        // Stored after Start, so other threads only find clients that have been
                        // started; the indexer overwrites the old entry.
                        _sensors[sensor.Id] = client;
                    }
                }
            } finally {
                // The reader is closed even when a column read throws, so the cached command can
                // be executed again on the next pass.
                if(reader != null) {
                    reader.Close();
                }
            }

            // Reached only when every row was read; a failed read throws before this point, so a
            // partial id list never removes clients.
            ids.Sort();

            // A ConcurrentDictionary may be modified while it is enumerated without throwing.
            foreach (var client in _sensors.Values)
            {
                // Example: with ids [2, 5, 9], a client with id 7 gets a negative position and is
                // stopped.
                int pos = ids.BinarySearch(client.Sensor.Id);
                if(pos < 0)
                {
                    // The IDS stop request is started before the client is stopped; its task is
                    // not awaited.
                    client.StopIDS();
                    client.Stop();
                    
                    if(false == _sensors.TryRemove(client.Sensor.Id, out SensorClient _))
                    {
                        return;
                    }
                }
            }
        }
        
        /// <summary>
        /// Writes the queued events in one transaction and saves the last log position seen for
        /// each sensor. Either every row is committed or none is; the events leave the queue only
        /// once committed.
        /// </summary>
        private void ProcessEvents()
        {            
            // Avoids opening a transaction when nothing is queued.
            if(_events.Count == 0)
            {
                return;
            }
            
            // Builds the command and its 24 typed parameters once; they are then reused for every
            // row.
            if(_dbThreatInsert == null)
            {
                _dbThreatInsert = _dbConnection.CreateCommand();
                _dbThreatInsert.CommandText = @"INSERT INTO Events0 (
  SensorId,
  Timestamp,
  MacSrc,
  MacDst,
  IpSrc,
  IpDst,
  PortSrc,
  PortDst,
  Protocols,
  IsIncoming,
  GeneratorId,
  SignatureId,
  SignatureRevision,
  Class,
  Message,
  Priority,
  GeoId,
  GeoContinent,
  GeoCountry,
  GeoSub1,
  GeoSub2,
  GeoCity,
  GeoLatitude,
  GeoLongitude
) VALUES (
  @SensorId,
  @Timestamp,
  @MacSrc,
  @MacDst,
  @IpSrc,
  @IpDst,
  @PortSrc,
  @PortDst,
  @Protocols,
  @IsIncoming,
  @GeneratorId,
  @SignatureId,
  @SignatureRevision,
  @Class,
  @Message,
  @Priority,
  @GeoId,
  @GeoContinent,
  @GeoCountry,
  @GeoSub1,
  @GeoSub2,
  @GeoCity,
  @GeoLatitude,
  @GeoLongitude
)";
                _dbThreatInsert.Parameters.Add("@SensorId", SqliteType.Integer);
                _dbThreatInsert.Parameters.Add("@Timestamp", SqliteType.Integer);
                _dbThreatInsert.Parameters.Add("@MacSrc", SqliteType.Text);
                _dbThreatInsert.Parameters.Add("@MacDst", SqliteType.Text);
                _dbThreatInsert.Parameters.Add("@IpSrc", SqliteType.Text);
                _dbThreatInsert.Parameters.Add("@IpDst", SqliteType.Text);
                _dbThreatInsert.Parameters.Add("@PortSrc", SqliteType.Integer);
                _dbThreatInsert.Parameters.Add("@PortDst", SqliteType.Integer);
                _dbThreatInsert.Parameters.Add("@Protocols", SqliteType.Text);
                _dbThreatInsert.Parameters.Add("@IsIncoming", SqliteType.Integer);
                _dbThreatInsert.Parameters.Add("@GeneratorId", SqliteType.Integer);
                _dbThreatInsert.Parameters.Add("@SignatureId", SqliteType.Integer);
                _dbThreatInsert.Parameters.Add("@SignatureRevision", SqliteType.Integer);
                _dbThreatInsert.Parameters.Add("@Class", SqliteType.Text);
                _dbThreatInsert.Parameters.Add("@Message", SqliteType.Text);
                _dbThreatInsert.Parameters.Add("@Priority", SqliteType.Integer);
                _dbThreatInsert.Parameters.Add("@GeoId", SqliteType.Integer);
                _dbThreatInsert.Parameters.Add("@GeoContinent", SqliteType.Text);
                _dbThreatInsert.Parameters.Add("@GeoCountry", SqliteType.Text);
                _dbThreatInsert.Parameters.Add("@GeoSub1", SqliteType.Text);
                _dbThreatInsert.Parameters.Add("@GeoSub2", SqliteType.Text);
                _dbThreatInsert.Parameters.Add("@GeoCity", SqliteType.Text);
                _dbThreatInsert.Parameters.Add("@GeoLatitude", SqliteType.Integer);
                _dbThreatInsert.Parameters.Add("@GeoLongitude", SqliteType.Integer);
            }
            
            if(_dbSensorsUpdate == null)
            {
                _dbSensorsUpdate = _dbConnection.CreateCommand();
                _dbSensorsUpdate.CommandText = "UPDATE Sensors0 SET LogTimestamp = @LogTimestamp, LogPos = @LogPos WHERE Id = @Id";
                _dbSensorsUpdate.Parameters.Add("@LogTimestamp", SqliteType.Integer);
                _dbSensorsUpdate.Parameters.Add("@LogPos", SqliteType.Integer);
                _dbSensorsUpdate.Parameters.Add("@Id", SqliteType.Integer);
            }
                       

            SqliteTransaction transaction = _dbConnection.BeginTransaction();
            // Both commands must carry the open transaction, or Microsoft.Data.Sqlite refuses to
            // execute them while it is pending.
            _dbThreatInsert.Transaction = transaction;
            _dbSensorsUpdate.Transaction = transaction;

            try
            {
                // Keeps the last queued event per sensor. Example: events for sensor 3 with LogPos
                // 100 and then 250 leave 250 to be saved.
                Dictionary<uint, CommandEvent> sensorStateDict = new Dictionary<uint, CommandEvent>(100);
            
                // Counts the rows written. The queue enumeration is a snapshot, so events added
                // meanwhile are neither written nor counted and remain for the next pass.
                int cnt = 0;
                // Enumerating the queue does not take the events out of it.
                foreach(CommandEvent commandEvent in _events)
                {
                    sensorStateDict[commandEvent.SensorId] = commandEvent;
                    
                    // Builds the Protocols text from the layers present. Example: a VLAN-tagged
                    // IPv4 TCP event gives Ethernet/VLAN/IP/TCP. Any version other than IPv4 is
                    // written as IPv6.
                    StringBuilder sb = new StringBuilder(100);
                    sb.Append("Ethernet");
                    if (commandEvent.VlanId != Protocol.VLAN_EMPTY) {
                        sb.Append("/VLAN");
                    }
                    if (commandEvent.MplsLabel != Protocol.MPLS_EMPTY) {
                        sb.Append("/MPLS");
                    }
                    if (commandEvent.IPVer == CommandEvent.IPVersion.IPv4) {
                        sb.Append("/IP");
                    } else {
                        sb.Append("/IPv6");
                    }
                    // Protocols other than these four add no suffix.
                    if (commandEvent.Protocol == System.Net.Sockets.ProtocolType.Tcp) {
                        sb.Append("/TCP");
                    } else if (commandEvent.Protocol == System.Net.Sockets.ProtocolType.Udp) {
                        sb.Append("/UDP");
                    } else if (commandEvent.Protocol == System.Net.Sockets.ProtocolType.Icmp) {
                        sb.Append("/Icmp");
                    } else if (commandEvent.Protocol == System.Net.Sockets.ProtocolType.IcmpV6) {
                        sb.Append("/IcmpV6");
                    }

                    // The geo data comes from the source address only.
                    GeoIPInfo info = GeoIP.Find(commandEvent.IPSource);
                    
                    _dbThreatInsert.Parameters["@SensorId"].Value = commandEvent.SensorId;
                    _dbThreatInsert.Parameters["@Timestamp"].Value = commandEvent.Timestamp;
                    _dbThreatInsert.Parameters["@MacSrc"].Value = commandEvent.MacSource.ToString();
                    _dbThreatInsert.Parameters["@MacDst"].Value = commandEvent.MacDestination.ToString();
                    _dbThreatInsert.Parameters["@IpSrc"].Value = commandEvent.IPSource.ToString();
                    _dbThreatInsert.Parameters["@IpDst"].Value = commandEvent.IPDestination.ToString();
                    _dbThreatInsert.Parameters["@PortSrc"].Value = commandEvent.PortSource;
                    _dbThreatInsert.Parameters["@PortDst"].Value = commandEvent.PortDestionation;
                    _dbThreatInsert.Parameters["@Protocols"].Value = sb.ToString();
                    // Every row is stored as incoming.
                    _dbThreatInsert.Parameters["@IsIncoming"].Value = 1;
                    _dbThreatInsert.Parameters["@GeneratorId"].Value = commandEvent.GeneratorId;
                    _dbThreatInsert.Parameters["@SignatureId"].Value = commandEvent.SignatureId;
                    _dbThreatInsert.Parameters["@SignatureRevision"].Value = commandEvent.SignatureRevision;
                    _dbThreatInsert.Parameters["@Class"].Value = commandEvent.Group;
                    _dbThreatInsert.Parameters["@Message"].Value = commandEvent.Message;
                    _dbThreatInsert.Parameters["@Priority"].Value = commandEvent.PriorityId;
                    _dbThreatInsert.Parameters["@GeoId"].Value = info.Id;
                    _dbThreatInsert.Parameters["@GeoContinent"].Value = info.Continent;
                    _dbThreatInsert.Parameters["@GeoCountry"].Value = info.Country;
                    _dbThreatInsert.Parameters["@GeoSub1"].Value = info.Sub1;
                    _dbThreatInsert.Parameters["@GeoSub2"].Value = info.Sub2;
                    _dbThreatInsert.Parameters["@GeoCity"].Value = info.City;
                    _dbThreatInsert.Parameters["@GeoLatitude"].Value = info.Latitude;
                    _dbThreatInsert.Parameters["@GeoLongitude"].Value = info.Longitude;
                    
                    _dbThreatInsert.ExecuteNonQuery();
                    
                    cnt++;
                }
                
                // Written in the same transaction as the events, so a stored LogPos and its events
                // commit or roll back together.
                foreach(var item in sensorStateDict.Values)
                {
                    _dbSensorsUpdate.Parameters["@LogTimestamp"].Value = item.LogTimestamp;
                    _dbSensorsUpdate.Parameters["@LogPos"].Value = item.LogPos;
                    _dbSensorsUpdate.Parameters["@Id"].Value = item.SensorId;
                    _dbSensorsUpdate.ExecuteNonQuery();
                }
                
                transaction.Commit();
                // Only this thread dequeues, so the first cnt events are the ones written.
                for(int i = 0; i < cnt; i++)
                {
                    _events.TryDequeue(out _);
                }
                
                _log.LogDebug("Insert {0} events in one transactions", cnt);
            } catch(Exception ex)
            {
                _log.LogError(1, ex, ex.Message);
            
                // The events stay queued and are written on a later pass; the saved log positions
                // also stay unchanged.
                transaction.Rollback();
            }
        }
    }
}
