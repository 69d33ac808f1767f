// Stand-in for the maker's client library LibSdaClient and for the remote-access service (portal and
// hub) behind it, neither of which can be had here. It plays the service from the lines of the conf
// text it is given (SdaClient.conf or S1Client.conf beside Client.exe):
//   account <e-mail> <password> <connector id>,<connector id>,...
//   connector <id> <online|offline> <address of the network behind it> <version> <name>
//   knx <connector id> <ip>:<port> <individual address> <sda|other> <name>
//   s1 <connector id> <host>:<port>
//   drop <connector id> <seconds> <reason>
// An "sda" KNX IP device is the connector's own tunneling server. Once connected, the connector
// answers UDP telegrams on this machine for the latency test. With a drop line, a connection to that
// connector ends that many seconds after Connect returned Ok: the connector stops answering and
// OnDisconnectHandler is raised once with the reason, a DisconnectReason name. Dispose before then
// cancels the drop.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;

namespace LibSdaClient
{
    public class SdaClient : IDisposable
    {
        public enum ConnectResult
        {
            Ok,
            GeneralError,
            Timeout,
            TcpError,
            WebserverConnectionError,
            AuthenticationError,
            UnknownServiceId,
            AccessGroupDisabled,
            RequestedServiceNotEnabled,
            Locked
        }

        public enum DisconnectReason
        {
            ClientProtocolError,
            ClientTcpFailure,
            ClientKeepaliveTimeout,
            ClientNormalClose,
            SdaProtocolError,
            SdaDeviceTcpFailure,
            ServiceKeepaliveTimeout,
            SdaNormalClose,
            LicenseExpired
        }

        public delegate void DisconnectHandler(DisconnectReason reason);

        public event DisconnectHandler OnDisconnectHandler;

        private static readonly ILog Log = LogManager.GetLogger("LibSdaClient");

        private static readonly Dictionary<string, int> FieldCounts = new Dictionary<string, int> { { "account", 4 }, { "connector", 6 }, { "knx", 6 }, { "s1", 3 }, { "drop", 4 } };

        private readonly List<string[]> _lines;
        private string[] _connector;
        private UdpClient _echo;
        private CancellationTokenSource _drop;

        public SdaClient(string config, string applicationId)
        {
            _lines = config.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#"))
                .Select(l => l.Split(new[] { ' ', '\t' }, 6, StringSplitOptions.RemoveEmptyEntries)).ToList();
            foreach (var line in _lines)
            {
                if (!FieldCounts.TryGetValue(line[0], out int count) || line.Length < count
                    || line[0] == "drop" && !(uint.TryParse(line[2], out _) && Enum.IsDefined(typeof(DisconnectReason), line[3])))
                {
                    throw new FormatException("invalid line in the client configuration: " + string.Join(" ", line));
                }
            }
            Log.InfoFormat("client {0} created", applicationId);
        }

        public string ServiceId => _connector?[1];

        public string ServiceVersion => _connector?[4];

        public string HubVersion => typeof(SdaClient).Assembly.GetName().Version.ToString();

        public IEnumerable<string> ServiceCapabilities => new[] { "tcp" }.Concat(new[] { "knx", "s1" }.Where(kind => ConnectorEntries(kind).Any()));

        public IPAddress RemoteIp => _connector == null ? null : IPAddress.Parse(_connector[3]);

        public HostResolver Resolver { get; } = new HostResolver();

        internal IPEndPoint EchoEndpoint { get; private set; }

        /// <summary>
        /// The connected connector's lines of one kind ("knx", "s1" or "drop").
        /// </summary>
        internal IEnumerable<string[]> ConnectorEntries(string kind)
        {
            return _lines.Where(l => l[0] == kind && string.Equals(l[1], ServiceId, StringComparison.OrdinalIgnoreCase));
        }

        public ConnectResult GetUserServiceList(string user, string password, uint timeoutMs, out List<ServiceInfo> services)
        {
            services = null;
            var account = FindAccount(user, password);
            if (account == null)
            {
                return ConnectResult.AuthenticationError;
            }

            services = account[3].Split(',').Select(FindConnector).Where(c => c != null)
                .Select(c => new ServiceInfo(c[1], c[5], c[2] == "online")).ToList();
            return ConnectResult.Ok;
        }

        public ConnectResult Connect(string serviceId, string user, string password, uint timeoutMs)
        {
            var account = FindAccount(user, password);
            if (account == null)
            {
                return ConnectResult.AuthenticationError;
            }

            if (!account[3].Split(',').Contains(serviceId, StringComparer.OrdinalIgnoreCase))
            {
                return ConnectResult.UnknownServiceId;
            }

            return Connect(serviceId, timeoutMs);
        }

        public ConnectResult Connect(string quickConnectId, uint timeoutMs)
        {
            var connector = FindConnector(quickConnectId);
            if (connector == null)
            {
                return ConnectResult.UnknownServiceId;
            }

            if (connector[2] != "online")
            {
                return ConnectResult.TcpError;
            }

            _connector = connector;
            _echo = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            EchoEndpoint = (IPEndPoint)_echo.Client.LocalEndPoint;
            var echo = _echo;
            Task.Run(() => Echo(echo));
            Log.InfoFormat("connected to {0}", DisguiseServiceId(ServiceId));
            var drop = ConnectorEntries("drop").FirstOrDefault();
            if (drop != null)
            {
                _drop = new CancellationTokenSource();
                var reason = (DisconnectReason)Enum.Parse(typeof(DisconnectReason), drop[3]);
                Task.Delay(TimeSpan.FromSeconds(uint.Parse(drop[2])), _drop.Token)
                    .ContinueWith(t => Drop(echo, reason), TaskContinuationOptions.OnlyOnRanToCompletion);
            }
            return ConnectResult.Ok;
        }

        /// <summary>
        /// The service ends the connection: runs on a pool thread, as a drop from the service arrives.
        /// </summary>
        private void Drop(UdpClient echo, DisconnectReason reason)
        {
            echo.Close();
            Log.InfoFormat("connection dropped by the service: {0}", reason);
            OnDisconnectHandler?.Invoke(reason);
        }

        private static void Echo(UdpClient echo)
        {
            try
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var telegram = echo.Receive(ref from);
                    echo.Send(telegram, telegram.Length, from);
                }
            }
            catch (Exception)
            {
                // closed by Dispose
            }
        }

        private string[] FindAccount(string user, string password)
        {
            return _lines.FirstOrDefault(l => l[0] == "account" && string.Equals(l[1], user, StringComparison.OrdinalIgnoreCase) && l[2] == password);
        }

        private string[] FindConnector(string id)
        {
            return _lines.FirstOrDefault(l => l[0] == "connector" && string.Equals(l[1], id, StringComparison.OrdinalIgnoreCase));
        }

        public void Dispose()
        {
            if (_connector != null)
            {
                Log.InfoFormat("connection to {0} closed", DisguiseServiceId(ServiceId));
            }
            _drop?.Cancel();
            _drop = null;
            _echo?.Close();
            _echo = null;
            _connector = null;
        }

        public static void SetExtendedLogging(bool extendedLogging)
        {
            ((Logger)Log.Logger).Level = extendedLogging ? Level.Debug : null;
        }

        public static void LogProcessInfo()
        {
            var process = Process.GetCurrentProcess();
            Log.InfoFormat("process {0} ({1}), {2} bit, CLR {3}, {4}", process.ProcessName, process.Id, IntPtr.Size * 8, Environment.Version, Environment.OSVersion);
        }

        public static void EnforceClosingLogFiles()
        {
            ((Logger)Log.Logger).CloseNestedAppenders();
        }

        /// <summary>
        /// Keeps the first five characters, the last two and the dashes: SD-YYYYYYYF-CV2X9ZEQ-5G gives
        /// SD-YY******-********-5G.
        /// </summary>
        public static string DisguiseServiceId(string serviceId)
        {
            return new string(serviceId.Select((c, i) => i < 5 || i >= serviceId.Length - 2 || c == '-' ? c : '*').ToArray());
        }
    }

    /// <summary>
    /// Name lookups through the connector; the stand-in connector's network is this machine.
    /// </summary>
    public class HostResolver
    {
        public IPAddress[] GetHostByNameSync(string host, uint timeoutMs)
        {
            var lookup = Dns.GetHostAddressesAsync(host);
            if (!lookup.Wait((int)timeoutMs))
            {
                throw new TimeoutException("name lookup of '" + host + "' timed out");
            }
            return lookup.Result;
        }
    }

    public class ServiceInfo
    {
        public ServiceInfo(string serviceId, string name, bool isOnline)
        {
            ServiceId = serviceId;
            Name = name;
            IsOnline = isOnline;
        }

        public string ServiceId { get; }

        public string Name { get; }

        public bool IsOnline { get; }
    }

    public class SdaException : Exception
    {
        public SdaException(string message) : base(message)
        {
        }
    }
}
