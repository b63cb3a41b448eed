using System;

namespace PelsaLia
{
    /// <summary>
    /// One entry of the console's own log; Level is a Microsoft.Extensions.Logging.LogLevel value.
    /// </summary>
    public class Log
    {
        public int Id { get; set; }
        public DateTime Time { get; set; }
        public uint Level { get; set; }
        public uint Logger { get; set; }
        public string Message { get; set; }
        public string Exception { get; set; }
        public string Username { get; set; }
    }
}
