using System.ComponentModel.DataAnnotations.Schema;

namespace PelsaLia
{
    /// <summary>
    /// A remote sensor; SensorHost reads this table with raw SQL under the name "Sensors0", so the
    /// text columns are never null. Timestamps are Unix time in microseconds.
    /// </summary>
    [Table("Sensors0")]
    public class Sensor
    {
        public uint Id { get; set; }
        public string Name { get; set; } = "";
        public string IP { get; set; } = "";
        /// <summary>
        /// 0 means the default port 9030.
        /// </summary>
        public ushort Port { get; set; }
        public string Interface { get; set; } = "";
        public string HomeNetwork { get; set; } = "";
        public string Config { get; set; } = "";
        public string SidMap { get; set; } = "";
        public string GenMap { get; set; } = "";
        public SensorOptions Options { get; set; }
        public string LogDir { get; set; } = "";
        public string LogPattern { get; set; } = "";
        public uint LogPos { get; set; }
        public uint LogTimestamp { get; set; }
        /// <summary>
        /// Id of the row in Policies0.
        /// </summary>
        public uint Policy { get; set; }
        public ulong TimestampCreated { get; set; }
        public ulong TimestampModified { get; set; }
        public ulong TimestampConfigModified { get; set; }
        public ulong TimestampConfigSynced { get; set; }
        public ulong TimestampPolicySynced { get; set; }
    }
}
