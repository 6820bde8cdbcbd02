/*
 * WCF contract through which a machine pulls its pending requests by SID and acknowledges each one
 * with a response.
 */
using System;
using System.ServiceModel;

namespace Meltavex.Common.Interfaces
{
    [ServiceContract]
    public interface ISecureRequestStore
    {
        [OperationContract]
        TelbevexRequest[] GetRequests(String machineSID);

        [OperationContract]
        void RequestAcknowledgment(TelbevexResponse response);
    }
}
