/*
 * Declares a WCF service contract whose single operation receives the current hop count.
 */
using System.ServiceModel;

namespace Meltavex.Remote.Client
{
    [ServiceContract]
    public interface IProxy
    {
        [OperationContract]
        void ValidateEndpointReachable(int currentHopCount);
    }
}
