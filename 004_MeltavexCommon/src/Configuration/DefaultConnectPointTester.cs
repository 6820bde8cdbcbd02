using Meltavex.Common.Remoting;

namespace Meltavex.Common.Configuration
{
    /// <summary>
    /// Opens the remote diagnostics service at the given connect point and runs its test; failures
    /// reach the caller as exceptions.
    /// </summary>
    public class DefaultConnectPointTester : IConnectPointTester
    {
        /// <summary>
        /// Default implementation of a connect point diagnostic test
        /// </summary>
        public void Test(ConnectPoint connectPoint)
        {
            // create the remote diagnostics object and run its test
            IRemoteDiagnostics remoteDiag = RemotingHelper.GetRemoteObject<IRemoteDiagnostics>("DiagnosticService", connectPoint);
            remoteDiag.Test();
        }
    }
}
