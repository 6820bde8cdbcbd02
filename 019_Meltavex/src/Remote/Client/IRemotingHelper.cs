using System;

namespace Meltavex.Remote.Client
{
    /// <summary>
    /// Providers for remoting
    /// </summary>
    public interface IRemotingHelper
    {
        /// <summary>
        /// Returns a remoting service uri
        /// </summary>
        /// <param name="objectName"></param>
        /// <param name="connection"></param>
        /// <returns></returns>
        string GetRemoteObjectUri(string objectName, IConnectionInfo connection);

        /// <summary>
        /// Returns a proxy for remoting
        /// </summary>
        /// <typeparam name="TRequestedInterface"></typeparam>
        /// <param name="serviceName"></param>
        /// <param name="connection"></param>
        /// <returns></returns>
        TRequestedInterface GetRemoteObject<TRequestedInterface>(string serviceName, IConnectionInfo connection) where TRequestedInterface : class;

        /// <summary>
        /// Returns the version of the server in the connection.
        /// Used to check for compatibility
        /// </summary>
        /// <param name="versionServiceName"></param>
        /// <param name="connection"></param>
        /// <returns></returns>
        Version ReadServerVersion(string versionServiceName, IConnectionInfo connection);

        /// <summary>
        /// The resolver sends this value to every registered helper.
        /// </summary>
        void SetContextData(string name, string data);
        /// <summary>
        /// Should return null when nothing is stored under the name; the resolver relies on null to
        /// move on to the next helper.
        /// </summary>
        string GetContextData(string name);

        /// <summary>
        /// After the resolver's Close all helpers are dropped and must be registered again.
        /// </summary>
        void Close();
    }
}
