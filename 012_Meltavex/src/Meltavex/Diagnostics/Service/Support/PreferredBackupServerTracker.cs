using System;

using Meltavex.Diagnostics.Interfaces;
using Meltavex.Instrumentation;
using static Meltavex.Instrumentation.Logging;
using Meltavex.Security;

namespace Meltavex.Diagnostics.Service.Support
{
    /// <summary>
    /// Publishes whether this server is the preferred backup. The Current instance is created by the
    /// first PublishServerMode call and registers its provider with that call's host.
    /// </summary>
    internal class PreferredBackupServerTracker
    {
        internal static PreferredBackupServerTracker Current;
        /// <summary>
        /// The cache is static, so every instance shares one answer for the life of the process.
        /// </summary>
        private static bool? _isPreferred;

        public PreferredBackupServerTracker(IDiagnosticsHost host = null)
        {
            host = host ?? DiagnosticsHost.Current;

            var preferredBackupAdhoc = new AdHocDataProvider("Service", "Preferred Backup Server", "Check if server is preferred backup.",
                InformationCost.Trivial, PreferredBackupDelegate);

            host.Register(preferredBackupAdhoc);
        }

        private DiagnosticValue PreferredBackupDelegate()
        {
            try
            {
                // Only a successful lookup is cached. After an exception, the next query tries
                // again.
                if (!_isPreferred.HasValue)
                    _isPreferred = ServerDiagnostics.IsPreferredBackupServer();
                return new DiagnosticValue(_isPreferred.Value.ToString());
            }
            catch (Exception ex)
            {
                Default.Error("Error getting IsPreferredBackup server value", ex);
            }

            // An empty string means the lookup failed, and the error has been logged.
            return new DiagnosticValue(string.Empty);
        }
    }
}
