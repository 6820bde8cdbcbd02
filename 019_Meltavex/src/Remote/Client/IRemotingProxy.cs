using System;

namespace Meltavex.Remote.Client
{
    /// <summary>
    /// Used for when I want to use a proxy instead of creating an object when getting a remote object
    /// </summary>
    public interface IRemotingProxy
    {
        /// <summary>
        /// The default implementation throws on every call.
        /// </summary>
        TRequestedInterface GetProxiedObject<TRequestedInterface>(string serviceName, Func<object, object> processMessageHandler);
        MethodInfoData GetSerializedMethodInfo(object deserializedData);
        byte[] PrepResponseData(object responseData, object methodCallMessage);
    }
}
