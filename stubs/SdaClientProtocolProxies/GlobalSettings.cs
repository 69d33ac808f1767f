// Replaces the maker's SdaClientProtocolProxies.GlobalSettings and LocalIpAddressHelper.
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using log4net;

namespace SdaClientProtocolProxies
{
    public static class GlobalSettings
    {
        public static ILog Logger { get; set; }

        public static bool EnableSelsatiaFeaturesByDefault { get; set; }

        public static TimeSpan SdaTimeout { get; set; } = TimeSpan.FromSeconds(20);
    }

    public static class LocalIpAddressHelper
    {
        /// <summary>
        /// The first IPv4 address of a network interface that is up, else the loopback address.
        /// </summary>
        public static IPAddress GetLanIpAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? IPAddress.Loopback;
        }
    }
}
