// Replaces the maker's SdaClientProtocolProxies.ServiceDescription: a connector in the portal's list.
using LibSdaClient;

namespace SdaClientProtocolProxies
{
    public class ServiceDescription
    {
        public ServiceDescription(ServiceInfo info)
        {
            Info = info;
            Id = new ServiceId(info.ServiceId, true);
        }

        public ServiceInfo Info { get; }

        public ServiceId Id { get; }

        public override string ToString() => Info.Name + " (" + Id + ")";
    }
}
