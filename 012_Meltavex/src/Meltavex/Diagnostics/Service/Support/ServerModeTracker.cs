/*
 * Publishes the server mode as the trivial value "Service/Server Mode". The mode is fetched from
 * ServerDiagnostics on the first successful query and kept in a static field, which all instances
 * share for the life of the process.
 */
using System;

using Meltavex.Diagnostics.Interfaces;
using Meltavex.Instrumentation;
using static Meltavex.Instrumentation.Logging;
using Meltavex.Security;


namespace Meltavex.Diagnostics.Service.Support
{
    internal class ServerModeTracker
    {
        internal static ServerModeTracker Current;
        private static ServerMode? _mode;

        public ServerModeTracker(IDiagnosticsHost host = null)
        {
            host = host ?? DiagnosticsHost.Current;

            var modeAdhoc = new AdHocDataProvider("Service", "Server Mode", "The mode of the server.",
                InformationCost.Trivial, CurrentModeDelegate);

            host.Register(modeAdhoc);
        }

        private DiagnosticValue CurrentModeDelegate()
        {
            try
            {
                if (!_mode.HasValue)
                    _mode = ServerDiagnostics.GetServerMode();
                return new DiagnosticValue(_mode.Value.ToString());
            }
            catch (Exception ex)
            {
                // The error is logged and an empty value is returned. Because _mode stays unset,
                // the next query tries again.
                Default.Error("Error getting server mode", ex);
            }

            return new DiagnosticValue(string.Empty);
        }


    }
}
