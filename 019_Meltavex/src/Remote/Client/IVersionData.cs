/*
 * Declares a WCF service contract through which a server reports its Version.
 */
using System;
using System.ServiceModel;

namespace Meltavex.Remote.Client
{
    [ServiceContract]
    public interface IVersionData
    {
        [OperationContract]
        Version ReadVersion();
    }
}
