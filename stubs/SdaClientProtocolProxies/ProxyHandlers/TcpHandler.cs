// Replaces the maker's SdaClientProtocolProxies.ProxyHandlers.TcpHandler: exposes the TCP ports of a
// connection's TcpProxySettings on this PC.
using System;
using System.Collections.Generic;
using SdaClientProtocolProxies.Settings;

namespace SdaClientProtocolProxies.ProxyHandlers
{
    public class TcpHandler : IDisposable
    {
        private readonly ActiveConnection _connection;
        private readonly Action<string> _log;
        private readonly IConnectionNotifications _notifications;
        private readonly List<TcpForwarder> _forwarders = new List<TcpForwarder>();

        public TcpHandler(ActiveConnection connection, Action<string> log, IConnectionNotifications notifications)
        {
            _connection = connection;
            _log = log;
            _notifications = notifications;
        }

        /// <summary>
        /// Listens on each row's local port; a row that cannot start gets its ConnectionErrorInfo.
        /// </summary>
        public void DoExpose()
        {
            foreach (var row in ServiceIdSettings.GetSettingsWithCache(_connection.ServiceId).TcpSettings.TcpProxyList)
            {
                try
                {
                    row.ConnectionErrorInfo = null;
                    _forwarders.Add(new TcpForwarder(row.LocalPort, row.RemoteIpOrDns, row.RemotePort, "TCP", _notifications));
                }
                catch (Exception ex)
                {
                    row.ConnectionErrorInfo = ex.Message;
                    _log?.Invoke("TCP port " + row.LocalPort + ": " + ex.Message);
                }
            }
        }

        public void Dispose()
        {
            _forwarders.ForEach(f => f.Dispose());
            _forwarders.Clear();
        }
    }
}
