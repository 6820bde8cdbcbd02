/*
 * Publishes the CurrentState field as "Service/Current State". The delegate reads the field on
 * each query, so a value set through SetServiceState shows on the next read.
 */
using Meltavex.Diagnostics.Interfaces;

namespace Meltavex.Diagnostics.Service.Support
{
    internal class ServiceStateTracker 
    {
        /// <summary>
        /// Created by the first SetServiceState call, on the host it was called for.
        /// </summary>
        internal static ServiceStateTracker Current;
        /// <summary>
        /// Holds Starting (0) until it is assigned.
        /// </summary>
        internal ServiceState CurrentState;

        public ServiceStateTracker(IDiagnosticsHost host = null)
        {
            // A null host falls back to DiagnosticsHost.Current.
            host = host ?? DiagnosticsHost.Current;

            var curStateAdhoc = new AdHocDataProvider("Service", "Current State", "The state of the service."
                , InformationCost.Trivial, _currentStateDelegate);

            host.Register(curStateAdhoc);
        }

        private DiagnosticValue _currentStateDelegate()
        {
            return new DiagnosticValue(CurrentState.ToString());
        }
    }
}
