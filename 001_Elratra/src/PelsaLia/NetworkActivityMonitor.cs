using Newtonsoft.Json;
using DorleNix;
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;

namespace PelsaLia
{
    public class NetworkActivityMonitor
    {
        private WebSocket outSocket;
        private SensorHost sensorHost;
        private uint sId;

        public NetworkActivityMonitor(WebSocket outSocket, SensorHost sensorHost, uint sensorId)
        {
            this.outSocket = outSocket;
            this.sensorHost = sensorHost;
            this.sId = sensorId;
        }

        /// <summary>
        /// Sends the sensor's network rates once a second until the socket closes or a read fails;
        /// a sensor id of 0 selects the first sensor.
        /// </summary>
        public async void RunAsync()
        {
            try
            {
                int deltaTimeMs = 1000;

                while (outSocket.State == WebSocketState.Open)
                {
                    SensorInfo sensorInfo;
                    if (sId == 0) {
                        sensorInfo = sensorHost.GetFirstSensorInformation();
                    } else {
                        sensorInfo = sensorHost.GetInformation(sId);
                    }

                    string data = JsonConvert.SerializeObject(new {
                        recvBitesPerSecond = sensorInfo.IFRecvBitesPerSecond,
                        recvPacketsPerSecond = sensorInfo.IFRecvPacketsPerSecond,
                        sendBitesPerSecond = sensorInfo.IFSendBitesPerSecond,
                        sendPacketsPerSecond = sensorInfo.IFSendPacketsPerSecond
                    });

                    await outSocket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(data)), WebSocketMessageType.Text, true, CancellationToken.None);
                    Thread.Sleep(deltaTimeMs);
                }
            }
            catch { }
        }
    }
}
