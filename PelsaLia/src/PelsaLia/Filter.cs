namespace PelsaLia
{
    /// <summary>
    /// A saved threat filter. Value holds its conditions as JSON, e.g.
    /// [{"type":0,"value":"group=MYSQL"},{"type":1,"value":"or"},{"type":0,"value":"group=ORACLE"}].
    /// </summary>
    public class Filter
    {
        public uint Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Unix time in seconds.
        /// </summary>
        public ulong Timestamp { get; set; }
        public string SerializedObject { get; set; }
    }
}
