/*
 * Is the static entry point for remote calls. The address-and-port overloads wrap the target in a
 * ConnectPoint and forward to Current, which always returns the single RemotingHelperResolver.
 * Assigning Current registers the helper with that resolver instead of replacing it.
 */
using System;

namespace Meltavex.Remote.Client
{
    /// <summary>
    /// Helper class for remoting
    /// </summary>
    public static class RemotingHelper
    {
        private static readonly RemotingHelperResolver _resolver = new RemotingHelperResolver();

        public static IRemotingHelper Current
        {
            get => _resolver;
            // A helper whose concrete type is already registered is ignored, so assigning another
            // instance of the same type has no effect.
            set => _resolver.Add(value);
        }

        /// <summary>
        /// You're not required to use this, as DefaultRemotingProxy is the default implementation of this
        /// </summary>
        public static IRemotingProxy CurrentRemotingProxy { get; set; }

        /// <summary>
        /// Installs the throwing default proxy so CurrentRemotingProxy is not null until a caller
        /// sets it so.
        /// </summary>
        static RemotingHelper()
        {
            CurrentRemotingProxy = new DefaultRemotingProxy();
        }

        public static string GetRemoteObjectUri(string objectName, string address, int port)
        {
            return Current.GetRemoteObjectUri(objectName, new ConnectPoint(address, port));
        }

        public static TRequestedInterface GetRemoteObject<TRequestedInterface>(string serviceName, string address, int port) where TRequestedInterface : class
        {
            return Current.GetRemoteObject<TRequestedInterface>(serviceName, new ConnectPoint(address, port));
        }

        public static TRequestedInterface GetRemoteObject<TRequestedInterface>(string serviceName, IConnectionInfo connection) where TRequestedInterface : class
        {
            return Current.GetRemoteObject<TRequestedInterface>(serviceName, connection);
        }

        public static Version ReadServerVersion(string versionServiceName, string address, int port)
        {
            return Current.ReadServerVersion(versionServiceName, new ConnectPoint(address, port));
        }

        public static void SetContextData(string name, string data) => Current.SetContextData(name, data);
        public static string GetContextData(string name) => Current.GetContextData(name);
    }
}
