using DorleNix;
using System.Net.WebSockets;

namespace PelsaLia
{
    /// <summary>
    /// Sends the sensor's memory usage once a second through CpuUsingMonitor's loop.
    /// </summary>
    public class RamUsingMonitor : CpuUsingMonitor
    {
        public RamUsingMonitor(WebSocket outSocket, SensorHost sensorHost, uint sensorId) : base(outSocket, sensorHost, sensorId)
        {
        }

        protected override object Sample(SensorInfo sensorInfo)
        {
            return new {
                usage = sensorInfo.MemUsage
            };
        }
    }
}
