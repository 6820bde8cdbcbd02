/*
 * Two ad-hoc data providers publish outbound connect points under the "Connect Points" path: one
 * looks up a named product, the other uses the parameterless lookup and is shown as "Parent". Each
 * builds its AdHocStateInfo once in the constructor. On every GetValue it asks ConnectPointManager
 * again and formats the result through string interpolation. EnableConnectPointDiagnostics
 * registers one default provider and three named ones.
 */
using System.Runtime.Remoting;

using Meltavex.BackgroundJobs;
using Meltavex.Common.Configuration;
using Meltavex.Common.Remoting;
using Meltavex.Diagnostics.Interfaces;
using Meltavex.Instrumentation;
using static Meltavex.Instrumentation.Logging;
using Meltavex.Security;

namespace Meltavex.Diagnostics.Service.Support
{
    /// <summary>
    /// Reports the preferred connect point for one named product. The lookup runs on every query
    /// and is never cached, which is why the cost is marked Expensive.
    /// </summary>
    internal class ConnectPointDiagnosticsHelper : IAdHocDataProvider
    {
        /// <summary>
        /// The same text is passed to the lookup and shown as the provider's Name.
        /// </summary>
        private readonly string _product;

        public ConnectPointDiagnosticsHelper(string productName)
        {
            _product = productName;
            _info = new AdHocStateInfo
            {
                Cost = InformationCost.Expensive,
                Name = productName,
                Path = "Connect Points",
                HelpText = $"Get connection information for {productName}."
            };
        }

        private readonly AdHocStateInfo _info;
        AdHocStateInfo IAdHocDataProvider.Info => _info;

        DiagnosticValue IAdHocDataProvider.GetValue()
        {
            // Interpolation turns whatever the lookup returns into text, and a null result becomes
            // an empty string.
            return new DiagnosticValue($"{ConnectPointManager.GetPreferredConnectPoint(_product)}");
        }
    }

    internal class DefaultConnectPointDiagnosticsHelper : IAdHocDataProvider
    {
        public DefaultConnectPointDiagnosticsHelper()
        {
            _info = new AdHocStateInfo
            {
                Cost = InformationCost.Expensive,
                Name = "Parent",
                Path = "Connect Points",
                HelpText = $"Get connection information for the products \"Parent\"."
            };
        }

        private readonly AdHocStateInfo _info;
        AdHocStateInfo IAdHocDataProvider.Info => _info;

        DiagnosticValue IAdHocDataProvider.GetValue()
        {
            // The parameterless overload is used here, so this provider does not depend on any
            // product name.
            return new DiagnosticValue($"{ConnectPointManager.GetPreferredConnectPoint()}");
        }
    }
}
