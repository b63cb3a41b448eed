/*
 * Streams sensor readings over a WebSocket about once a second for as long as the socket stays
 * Open. Each pass asks the shared SensorHost for the sensor's information and shapes it with the
 * overridable Sample method. It then serialises the result to JSON and sends it as one complete
 * UTF-8 text message. Any exception ends the loop silently, because the catch block is empty.
 */
using Newtonsoft.Json;
using DorleNix;
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaLia
{
    public class CpuUsingMonitor
    {
        private WebSocket outSocket;
        private SensorHost sensorHost;
        private uint sId;

        public CpuUsingMonitor(WebSocket outSocket, SensorHost sensorHost, uint sensorId)
        {
            this.outSocket = outSocket;
            this.sensorHost = sensorHost;
            this.sId = sensorId;
        }

        public async Task RunAsync()
        {
            try
            {
                int deltaTimeMs = 1000;

                while (outSocket.State == WebSocketState.Open)
                {
                    SensorInfo sensorInfo;
                    // An id of zero selects the host's first sensor instead of looking up a
                    // specific one.
                    if (sId == 0) {
                        sensorInfo = sensorHost.GetFirstSensorInformation();
                    } else {
                        sensorInfo = sensorHost.GetInformation(sId);
                    }

                    string data = JsonConvert.SerializeObject(Sample(sensorInfo));

                    await outSocket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(data)), WebSocketMessageType.Text, true, CancellationToken.None);
                    // Thread.Sleep blocks the current thread for the whole interval.
                    Thread.Sleep(deltaTimeMs);
                }
            }
            catch { }
        }

        /// <summary>
        /// The values sent for one sample; the other monitors send their own through the same loop.
        /// </summary>
        protected virtual object Sample(SensorInfo sensorInfo)
        {
            return new {
                usage = sensorInfo.CpuUsage
            };
        }
    }
}
