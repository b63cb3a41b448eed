/*
 * Carries one sensor row joined with its policy row, filled column by column in
 * SensorHost.CheckNewSensor. There, a change in Timestamp, ConfigTimestamp or PolicyTimestamp
 * replaces the running client.
 */
using PelsaLia;

namespace DorleNix
{
    public struct DbSensor
    {
        public uint Id;
        public string Name;
        public ulong Timestamp;
        public ulong ConfigTimestamp;
        public string IP;
        public ushort Port;
        public SensorOptions Options;
        public string Interface;
        public string HomeNetwork;

        public uint Policy;
        public string PolicyName;
        public uint PolicyOrigin;
        public ulong PolicyTimestamp;
        public ulong PolicyOriginTimestamp;

        public string Config;
        public string SidMap;
        public string GenMap;
        public string LogDir;
        public string LogPattern;
        /// <summary>
        /// SensorHost.ProcessEvents writes this field and LogPos back to the sensor row.
        /// </summary>
        public uint LogTimestamp;
        public uint LogPos;
    };
}
