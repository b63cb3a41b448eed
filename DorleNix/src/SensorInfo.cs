using System;

namespace DorleNix {
    /// <summary>
    /// Status snapshot of a sensor as reported by its client.
    /// </summary>
    public struct SensorInfo
    {
        public uint Id;
        public string OperatingSystem;
        public string OperatingSystemVersion;
        public string Ids;
        public string IdsVersion;
        public DateTime Timestamp;
        public TimeSpan Interval;
        public SensorState State;
        public string LastError;
        public string IdsState;
        public float CpuUsage;
        public float Memory;
        public float MemUsage;
        public float Disk;
        public float DiskUsage;
        public ulong IFRecvBytes;
        public ulong IFRecvPackets;
        public double IFRecvBitesPerSecond;
        public double IFRecvPacketsPerSecond;
        public ulong IFSendBytes;
        public ulong IFSendPackets;
        public double IFSendBitesPerSecond;
        public double IFSendPacketsPerSecond;
    }
}
