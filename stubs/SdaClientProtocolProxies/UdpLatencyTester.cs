// Replaces the maker's SdaClientProtocolProxies.UdpLatencyTester: UDP round trips to the connector,
// which the stand-in connector of LibSdaClient answers on this machine.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using LibSdaClient;

namespace SdaClientProtocolProxies
{
    public class UdpLatencyTester
    {
        private readonly SdaClient _client;

        public UdpLatencyTester(SdaClient client)
        {
            _client = client;
        }

        public int ActualTelegramCount { get; private set; }

        public TimeSpan AverageDuration { get; private set; }

        public TimeSpan MinDuration { get; private set; }

        public TimeSpan MaxDuration { get; private set; }

        /// <summary>
        /// Sends numbered telegrams one at a time, each answered within timeoutMs or lost. Works when
        /// at least one comes back.
        /// </summary>
        public bool Run(int count, int timeoutMs)
        {
            var durations = new List<TimeSpan>();
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                udp.Client.ReceiveTimeout = timeoutMs;
                udp.Connect(_client.EchoEndpoint);
                for (int i = 0; i < count; i++)
                {
                    var telegram = BitConverter.GetBytes(i);
                    var timer = Stopwatch.StartNew();
                    udp.Send(telegram, telegram.Length);
                    try
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        while (BitConverter.ToInt32(udp.Receive(ref from), 0) != i)
                        {
                        }
                        durations.Add(timer.Elapsed);
                    }
                    catch (SocketException)
                    {
                    }
                }
            }

            ActualTelegramCount = durations.Count;
            if (durations.Count == 0)
            {
                return false;
            }
            AverageDuration = TimeSpan.FromTicks((long)durations.Average(d => d.Ticks));
            MinDuration = durations.Min();
            MaxDuration = durations.Max();
            return true;
        }
    }
}
