/*
 * Supplies only the per-sample payload for a network monitor, reusing the socket and sensor setup
 * of CpuUsingMonitor through its constructor.
 */
using DorleNix;
using System.Net.WebSockets;

namespace PelsaLia
{
    /// <summary>
    /// Sends the sensor's network rates once a second through CpuUsingMonitor's loop.
    /// </summary>
    public class NetworkActivityMonitor : CpuUsingMonitor
    {
        public NetworkActivityMonitor(WebSocket outSocket, SensorHost sensorHost, uint sensorId) : base(outSocket, sensorHost, sensorId)
        {
        }

        /// <summary>
        /// Copies the four interface counters from sensorInfo into an anonymous object; the
        /// property names, spelling included, appear in that object as written.
        /// </summary>
        protected override object Sample(SensorInfo sensorInfo)
        {
            return new {
                recvBitesPerSecond = sensorInfo.IFRecvBitesPerSecond,
                recvPacketsPerSecond = sensorInfo.IFRecvPacketsPerSecond,
                sendBitesPerSecond = sensorInfo.IFSendBitesPerSecond,
                sendPacketsPerSecond = sensorInfo.IFSendPacketsPerSecond
            };
        }
    }
}
