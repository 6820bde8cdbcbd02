/*
 * Acts as the fallback remoting helper: every member, Close included, throws a plain Exception
 * saying remoting hasn't been configured. Any remote call made before a real helper exists
 * therefore fails at once instead of returning null.
 */
using System;

namespace Meltavex.Remote.Client
{
    public class DefaultRemotingHelper : IRemotingHelper
    {
        private const string NotConfiguredErrorMsg = "Remoting hasn't been configured";

        public TRequestedInterface GetRemoteObject<TRequestedInterface>(string serviceName, IConnectionInfo connection) where TRequestedInterface : class
        {
            throw new Exception(NotConfiguredErrorMsg);
        }

        public string GetRemoteObjectUri(string objectName, IConnectionInfo connection)
        {
            throw new Exception(NotConfiguredErrorMsg);
        }

        public Version ReadServerVersion(string versionServiceName, IConnectionInfo connection)
        {
            throw new Exception(NotConfiguredErrorMsg);
        }

        /// <summary>
        /// RemotingHelperResolver handles context data itself when no helper is registered, so
        /// these context members are not reached from there.
        /// </summary>
        public void SetContextData(string name, string data)
        {
            throw new Exception(NotConfiguredErrorMsg);
        }

        public string GetContextData(string name)
        {
            throw new Exception(NotConfiguredErrorMsg);
        }

        public void Close()
        {
            throw new Exception(NotConfiguredErrorMsg);
        }
    }
}
