// Replaces the maker's SdaClientProtocolProxies.KnxIp types: the KNX IP devices behind a connector,
// as EtsClientHandler publishes them on this PC.
using System.Collections.ObjectModel;
using System.Net;

namespace SdaClientProtocolProxies.KnxIp
{
    public class KnxIpDevice
    {
        public string Name { get; set; }

        public IPAddress IpAddress { get; set; }

        public int KnxIpPort { get; set; }

        public string IndividualAddress { get; set; }

        public bool IsPublished { get; set; }

        public bool UsesOptimizedKnx { get; set; }

        internal IPEndPoint LocalProxyEndpoint { get; set; }
    }

    public class KnxIpDeviceList : ObservableCollection<KnxIpDevice>
    {
        public IPEndPoint GetLocalProxyEndpoint(KnxIpDevice device) => device.LocalProxyEndpoint;
    }
}
