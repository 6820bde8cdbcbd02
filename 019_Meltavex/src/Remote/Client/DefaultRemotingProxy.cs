/*
 * Is the default IRemotingProxy that RemotingHelper installs at startup. Each of its three members
 * throws an Exception saying the proxy hasn't been configured, so proxying works only once
 * CurrentRemotingProxy is replaced.
 */
using System;

namespace Meltavex.Remote.Client
{
    public class DefaultRemotingProxy : IRemotingProxy
    {
        private const string NotConfiguredErrorMsg = "Remoting Proxy hasn't been configured";

        public TRequestedInterface GetProxiedObject<TRequestedInterface>(string serviceName, Func<object, object> processMessageHandler)
        {
            throw new Exception(NotConfiguredErrorMsg);
        }

        public MethodInfoData GetSerializedMethodInfo(object deserializedData)
        {
            throw new Exception(NotConfiguredErrorMsg);
        }

        public byte[] PrepResponseData(object responseData, object methodCallMessage)
        {
            throw new Exception(NotConfiguredErrorMsg);
        }
    }
}
