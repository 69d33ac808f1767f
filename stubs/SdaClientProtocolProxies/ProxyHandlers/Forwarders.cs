// Part of the replacement for the maker's SdaClientProtocolProxies.ProxyHandlers: the local ends of
// the proxies. The stand-in connector's network is reached from this machine, so each forwarder
// passes the traffic straight to the far end, and reports its connections while they are open.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SdaClientProtocolProxies.ProxyHandlers
{
    internal class TcpForwarder : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly string _remoteHost;
        private readonly int _remotePort;
        private readonly string _type;
        private readonly IConnectionNotifications _notifications;
        private readonly List<TcpClient> _open = new List<TcpClient>();

        public TcpForwarder(int localPort, string remoteHost, int remotePort, string type, IConnectionNotifications notifications)
        {
            _remoteHost = remoteHost;
            _remotePort = remotePort;
            _type = type;
            _notifications = notifications;
            _listener = new TcpListener(IPAddress.Loopback, localPort);
            _listener.Start();
            Task.Run(AcceptLoop);
        }

        public string Details => _listener.LocalEndpoint + " -> " + _remoteHost + ":" + _remotePort;

        /// <summary>
        /// "host:port" gives the host and the port.
        /// </summary>
        public static (string host, int port) SplitHostPort(string hostAndPort)
        {
            int colon = hostAndPort.LastIndexOf(':');
            return (hostAndPort.Substring(0, colon), int.Parse(hostAndPort.Substring(colon + 1)));
        }

        private async Task AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    var _ = Forward(client);
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        private async Task Forward(TcpClient client)
        {
            string id = Guid.NewGuid().ToString();
            var remote = new TcpClient();
            lock (_open)
            {
                _open.Add(client);
                _open.Add(remote);
            }
            try
            {
                await remote.ConnectAsync(_remoteHost, _remotePort);
                _notifications?.AddOpenedConnection(id, _type, Details);
                await Task.WhenAny(client.GetStream().CopyToAsync(remote.GetStream()), remote.GetStream().CopyToAsync(client.GetStream()));
            }
            catch (Exception ex)
            {
                GlobalSettings.Logger?.WarnFormat("{0} {1}: {2}", _type, Details, ex.Message);
            }
            finally
            {
                _notifications?.RemoveOpenedProxy(id);
                lock (_open)
                {
                    _open.Remove(client);
                    _open.Remove(remote);
                }
                client.Close();
                remote.Close();
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_open)
            {
                _open.ForEach(c => c.Close());
            }
        }
    }

    internal class UdpForwarder : IDisposable
    {
        private readonly UdpClient _local;
        private readonly UdpClient _remote;
        private readonly string _type;
        private readonly IConnectionNotifications _notifications;
        private readonly string _id = Guid.NewGuid().ToString();
        private IPEndPoint _client;

        public UdpForwarder(IPAddress localAddress, IPEndPoint remote, string type, IConnectionNotifications notifications)
        {
            _type = type;
            _notifications = notifications;
            _local = new UdpClient(new IPEndPoint(localAddress, 0));
            _remote = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            _remote.Connect(remote);
            Task.Run(FromClients);
            Task.Run(FromRemote);
        }

        public IPEndPoint LocalEndpoint => (IPEndPoint)_local.Client.LocalEndPoint;

        /// <summary>
        /// Answers go to the local client that sent last; a new client counts as an opened connection.
        /// </summary>
        private async Task FromClients()
        {
            while (true)
            {
                try
                {
                    var received = await _local.ReceiveAsync();
                    if (!received.RemoteEndPoint.Equals(_client))
                    {
                        _client = received.RemoteEndPoint;
                        _notifications?.RemoveOpenedProxy(_id);
                        _notifications?.AddOpenedConnection(_id, _type, _client + " -> " + LocalEndpoint + " -> " + _remote.Client.RemoteEndPoint);
                    }
                    await _remote.SendAsync(received.Buffer, received.Buffer.Length);
                }
                catch (SocketException)
                {
                    // e.g. the far end is not there (yet)
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
            }
        }

        private async Task FromRemote()
        {
            while (true)
            {
                try
                {
                    var received = await _remote.ReceiveAsync();
                    if (_client != null)
                    {
                        await _local.SendAsync(received.Buffer, received.Buffer.Length, _client);
                    }
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
            }
        }

        public void Dispose()
        {
            _local.Close();
            _remote.Close();
            _notifications?.RemoveOpenedProxy(_id);
        }
    }
}
