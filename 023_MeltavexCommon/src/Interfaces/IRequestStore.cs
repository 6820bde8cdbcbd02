/*
 * WCF contract through which a machine, identified by its SID, pulls pending requests, reports
 * each one as completed or failed by RequestID, and returns responses.
 */
using System;
using System.ServiceModel;

namespace Meltavex.Common.Interfaces
{
    [ServiceContract]
    public interface IRequestStore
    {
        [OperationContract]
        TelbevexRequest[] GetRequests(String machineSID);

        [OperationContract]
        void RequestCompleted(String machineSID, long requestID);

        [OperationContract]
        void RequestFailed(String machineSID, long requestID, Exception error);

        [OperationContract]
        void SendRequestResponse(TelbevexResponse response);
    }
}
