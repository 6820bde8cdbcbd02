using System;
using System.Linq;

namespace Meltavex.Remote.Client
{
    internal partial class RemotingHelperResolver
    {
        /// <summary>
        /// Without a registered helper the unconfigured one answers (it throws "Remoting hasn't been configured").
        /// Otherwise the first registered helper that can address the connection is taken, and remembered for
        /// that connection until Close.
        /// </summary>
        private IRemotingHelper GetValidRemotingHelper(IConnectionInfo connection)
        {
            if (_registeredRemotingHelpers.Count == 0)
                return _unconfiguredRemotingHelper;

            return _validIpToRemotingHelperMap.GetOrAdd(connection?.ToString() ?? string.Empty, _ =>
                _registeredRemotingHelpers.FirstOrDefault(helper => CanAddress(helper, connection)) ?? _registeredRemotingHelpers[0]);
        }

        private static bool CanAddress(IRemotingHelper helper, IConnectionInfo connection)
        {
            try
            {
                return helper.GetRemoteObjectUri(nameof(IVersionData), connection) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
