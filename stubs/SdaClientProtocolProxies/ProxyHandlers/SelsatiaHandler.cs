// Replaces the maker's SdaClientProtocolProxies.ProxyHandlers.SelsatiaHandler: publishes the
// connector's S1 server (from the stand-in service of LibSdaClient) on a free local port of this PC.
using System;
using System.Linq;

namespace SdaClientProtocolProxies.ProxyHandlers
{
    public class SelsatiaHandler : IDisposable
    {
        private readonly ActiveConnection _connection;
        private readonly Action<string> _log;
        private readonly IConnectionNotifications _notifications;
        private TcpForwarder _forwarder;

        public SelsatiaHandler(ActiveConnection connection, Action<string> log, IConnectionNotifications notifications)
        {
            _connection = connection;
            _log = log;
            _notifications = notifications;
        }

        public bool HasExposeErrors { get; private set; }

        public string ErrorState { get; private set; }

        public string ConnectionInfo { get; private set; }

        public void DoExpose()
        {
            var server = _connection.Client?.ConnectorEntries("s1").FirstOrDefault();
            if (server == null)
            {
                HasExposeErrors = true;
                ErrorState = "The connector has no S1 server.";
                return;
            }

            try
            {
                var (host, port) = TcpForwarder.SplitHostPort(server[2]);
                _forwarder = new TcpForwarder(0, host, port, "S1", _notifications);
                ConnectionInfo = _forwarder.Details;
            }
            catch (Exception ex)
            {
                HasExposeErrors = true;
                ErrorState = ex.Message;
                _log?.Invoke("S1: " + ex.Message);
            }
        }

        public void Dispose()
        {
            _forwarder?.Dispose();
            _forwarder = null;
        }
    }
}
