/*
 * Dispatches remoting calls across the registered helpers. Object, URI and version lookups go to
 * whatever GetValidRemotingHelper returns for the connection. Context data is written to every
 * registered helper and read from the first one that returns non-null, falling back to
 * RemotingCallContext only when none are registered. Close shuts down all helpers, forgets them
 * and clears _validIpToRemotingHelperMap.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Meltavex.Remote.Client
{
    internal partial class RemotingHelperResolver : IRemotingHelper
    {
        List<IRemotingHelper> _registeredRemotingHelpers = new List<IRemotingHelper>();
        ConcurrentDictionary<string, IRemotingHelper> _validIpToRemotingHelperMap = new ConcurrentDictionary<string, IRemotingHelper>();
        IRemotingHelper _unconfiguredRemotingHelper = new DefaultRemotingHelper();

        public TRequestedInterface GetRemoteObject<TRequestedInterface>(string serviceName, IConnectionInfo connection) where TRequestedInterface : class
        {
            return 
                GetValidRemotingHelper(connection)
                .GetRemoteObject<TRequestedInterface>(serviceName, connection);
        }

        public string GetRemoteObjectUri(string objectName, IConnectionInfo connection)
        {
            return
                GetValidRemotingHelper(connection)
                .GetRemoteObjectUri(objectName, connection);
        }

        public System.Version ReadServerVersion(string versionServiceName, IConnectionInfo connection)
        {
            return
                GetValidRemotingHelper(connection)
                .ReadServerVersion(versionServiceName, connection);
        }

        public string GetContextData(string name)
        {
            foreach (var remotingHelper in _registeredRemotingHelpers)
            {
                var data = remotingHelper.GetContextData(name);
                if (data != null)
                    return data;
            }
            // If helpers are registered but all return null, the result is null even when
            // RemotingCallContext holds a value for the name.
            if (_registeredRemotingHelpers.Count == 0)
                return RemotingCallContext.GetData(name) as string;
            return null;
        }
        public void SetContextData(string name, string data)
        {
            if (_registeredRemotingHelpers.Count == 0)
            {
                RemotingCallContext.SetData(name, data);
                return;
            }

            foreach (var remotingHelper in _registeredRemotingHelpers)
            {
                remotingHelper.SetContextData(name, data);
            }
        }

        internal void Add(IRemotingHelper value)
        {
            // Duplicates are detected by concrete type, not by instance, so at most one helper per
            // class is kept and the first instance registered wins.
            if (_registeredRemotingHelpers.Any(helper => helper.GetType() == value.GetType()))
                return;

            _registeredRemotingHelpers.Add(value);
        }

        public void Close()
        {
            foreach (var _registeredRemotingHelper in _registeredRemotingHelpers)
            {
                _registeredRemotingHelper.Close();
            }

            // Emptying the list after closing also brings back the RemotingCallContext fallback
            // for context data.
            _registeredRemotingHelpers.Clear();
            _validIpToRemotingHelperMap.Clear();
        }
    }
}
