namespace Meltavex.Diagnostics
{
    /// <summary>
    /// this is a derivation class from OperationStateHelper to provide support for 
    /// tracking the performance of calls to remote methods.
    /// </summary>
    public class RemotingDiagnosticsHelper : OperationStateHelper
    {
        /// <summary>
        /// Creates an instance of the RemotingDiagnosticHelper class
        /// </summary>
        /// <param name="interfaceName">The name of the remote interface being used</param>
        /// <param name="methodName">the name of the remote method being called</param>
        public RemotingDiagnosticsHelper(string interfaceName, string methodName = null)
            : base(methodName ?? interfaceName, Interfaces.OperationDetail.StandardCategories.RemotedCalls, interfaceName)
        { }
    }
}
