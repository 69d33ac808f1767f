// Replaces the maker's per-connector proxy settings in SdaClientProtocolProxies.Settings.
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace SdaClientProtocolProxies.Settings
{
    public class KnxIpProxySettings
    {
        public static string DefaultExposePrefix { get; set; } = "SDA - ";

        public bool IsEnabled { get; set; } = true;

        public string ExposePrefix { get; set; } = DefaultExposePrefix;

        public bool ExposeOnlySdaTunnelingServer { get; set; }
    }

    public class SelsatiaProxySettings
    {
        public bool IsEnabled { get; set; } = GlobalSettings.EnableSelsatiaFeaturesByDefault;
    }

    public class TcpProxySettings
    {
        public bool IsEnabled { get; set; }

        public ObservableCollection<TcpProxySetting> TcpProxyList { get; set; } = new ObservableCollection<TcpProxySetting>();
    }

    public class TcpProxySetting
    {
        public ushort LocalPort { get; set; }

        public string RemoteIpOrDns { get; set; }

        public ushort RemotePort { get; set; }

        public string Comment { get; set; }

        [XmlIgnore]
        public string ConnectionErrorInfo { get; set; }
    }

    public class ExternalCommandSettings
    {
        public bool IsEnabled { get; set; }

        public string CommandAfterConnect { get; set; }

        public string CommandAfterConnectArgs { get; set; }

        public string CommandAfterDisconnect { get; set; }

        public string CommandAfterDisconnectArgs { get; set; }

        public bool WaitToFinish { get; set; }
    }
}
