using System.ComponentModel.DataAnnotations.Schema;

namespace PelsaLia
{
    /// <summary>
    /// A rules policy; SensorHost reads this table with raw SQL under the name "Policies0".
    /// Timestamps are Unix time in microseconds.
    /// </summary>
    [Table("Policies0")]
    public class Policy
    {
        public uint Id { get; set; }
        public string Name { get; set; } = "";
        /// <summary>
        /// Id of the policy this one was made from; 0 means it is its own origin.
        /// </summary>
        public uint Origin { get; set; }
        public ulong TimestampCreated { get; set; }
        public ulong TimestampUpdated { get; set; }
        public ulong TimestampOriginModified { get; set; }
    }
}
