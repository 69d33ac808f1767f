// Replaces the maker's SdaClientProtocolProxies.ProxyHandlers.EtsClientHandler: publishes the KNX IP
// devices behind the connector (from the stand-in service of LibSdaClient) on this PC for ETS, each
// on a local UDP endpoint that relays to the device.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using SdaClientProtocolProxies.KnxIp;

namespace SdaClientProtocolProxies.ProxyHandlers
{
    public class EtsClientHandler : IDisposable
    {
        private readonly ActiveConnection _connection;
        private readonly Action<string> _log;
        private readonly string _exposePrefix;
        private readonly bool _exposeOnlySdaTunnelingServer;
        private readonly Action<Action> _callInMainThread;
        private readonly IConnectionNotifications _notifications;
        private readonly bool _loopbackOnly;
        private readonly bool _enableOptimizedKnx;
        private readonly List<UdpForwarder> _forwarders = new List<UdpForwarder>();

        public EtsClientHandler(ActiveConnection connection, Action<string> log, string exposePrefix, bool exposeOnlySdaTunnelingServer,
                                Action<Action> callInMainThread, IConnectionNotifications notifications, bool loopbackOnly, bool enableOptimizedKnx)
        {
            _connection = connection;
            _log = log;
            _exposePrefix = exposePrefix;
            _exposeOnlySdaTunnelingServer = exposeOnlySdaTunnelingServer;
            _callInMainThread = callInMainThread;
            _notifications = notifications;
            _loopbackOnly = loopbackOnly;
            _enableOptimizedKnx = enableOptimizedKnx;
        }

        public KnxIpDeviceList Devices { get; } = new KnxIpDeviceList();

        /// <summary>
        /// Returns null, or the error text when publishing failed.
        /// </summary>
        public string DoExpose()
        {
            try
            {
                foreach (var entry in _connection.Client?.ConnectorEntries("knx") ?? Enumerable.Empty<string[]>())
                {
                    var (host, port) = TcpForwarder.SplitHostPort(entry[2]);
                    bool isSdaTunnelingServer = entry[4] == "sda";
                    var device = new KnxIpDevice
                    {
                        Name = _exposePrefix + entry[5],
                        IpAddress = IPAddress.Parse(host),
                        KnxIpPort = port,
                        IndividualAddress = entry[3],
                        IsPublished = isSdaTunnelingServer || !_exposeOnlySdaTunnelingServer,
                        UsesOptimizedKnx = isSdaTunnelingServer && _enableOptimizedKnx
                    };
                    if (device.IsPublished)
                    {
                        var forwarder = new UdpForwarder(_loopbackOnly ? IPAddress.Loopback : IPAddress.Any, new IPEndPoint(device.IpAddress, port), "KNX IP", _notifications);
                        _forwarders.Add(forwarder);
                        device.LocalProxyEndpoint = forwarder.LocalEndpoint;
                    }
                    _callInMainThread(() => Devices.Add(device));
                }
                return null;
            }
            catch (Exception ex)
            {
                _log?.Invoke("KNX IP: " + ex.Message);
                return ex.Message;
            }
        }

        public void Dispose()
        {
            _forwarders.ForEach(f => f.Dispose());
            _forwarders.Clear();
            _callInMainThread(Devices.Clear);
        }
    }
}
