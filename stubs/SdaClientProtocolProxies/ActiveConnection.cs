// Replaces the maker's SdaClientProtocolProxies.ActiveConnection and IConnectionNotifications: the
// connection that the proxy handlers work through, and who they report their connections to.
using System.Net;
using LibSdaClient;

namespace SdaClientProtocolProxies
{
    public class ActiveConnection
    {
        public ActiveConnection(SdaClient client) : this(new ServiceId(client.ServiceId, true))
        {
            Client = client;
            RemoteIp = client.RemoteIp;
        }

        /// <summary>
        /// A broken connection: no client.
        /// </summary>
        public ActiveConnection(ServiceId serviceId)
        {
            ServiceId = serviceId;
            DisguisedServiceId = SdaClient.DisguiseServiceId(serviceId.Id);
        }

        public SdaClient Client { get; }

        public ServiceId ServiceId { get; }

        public string DisguisedServiceId { get; }

        public IPAddress RemoteIp { get; }
    }

    public interface IConnectionNotifications
    {
        void AddOpenedConnection(string id, string type, string details);

        void RemoveOpenedProxy(string id);
    }
}
