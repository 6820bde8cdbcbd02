using Meltavex.Diagnostics.Interfaces;

namespace Meltavex.Diagnostics.Service.Support
{
    internal class ServiceStateTracker 
    {
        /// <summary>
        /// The static instance registers with DiagnosticsHost.Current when the type is first used.
        /// </summary>
        internal static ServiceStateTracker Current = new ServiceStateTracker();
        /// <summary>
        /// Until it is set, this holds Starting, the enum's zero value.
        /// </summary>
        internal ServiceState CurrentState;

        public ServiceStateTracker(IDiagnosticsHost host = null)
        {
            host = host ?? DiagnosticsHost.Current;

            var curStateAdhoc = new AdHocDataProvider("Service", "Current State", "The state of the service."
                , InformationCost.Trivial, _currentStateDelegate);

            host.Register(curStateAdhoc);
        }

        /// <summary>
        /// Reads the field on each query, so the latest state set is always what gets reported.
        /// </summary>
        private DiagnosticValue _currentStateDelegate()
        {
            return new DiagnosticValue(CurrentState.ToString());
        }
    }
}
