using System;

namespace PelsaLia
{
    /// <summary>
    /// Mails Emails and runs Command once FilterId's filter has matched at least MinEventsCount
    /// threats within the last DuringMinutes.
    /// </summary>
    public class AutoAction
    {
        public uint Id { get; set; }
        public DateTime TimeCreated { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int FilterId { get; set; }
        public int MinEventsCount { get; set; }
        public int DuringMinutes { get; set; }
        public string Emails { get; set; }
        public string Command { get; set; }
    }
}
