/*
 * WCF diagnostics contract that adds application identity, license and current statistic snapshots
 * to the basic test call.
 */
using System.ServiceModel;

using Meltavex.Common.Configuration;

namespace Meltavex.Instrumentation
{
    [ServiceContract]
    public interface IApplicationDiagnostics : IDiagnostics
    {
        ApplicationIdentification Identification { get; }
        License License { get; }
        StatisticInfo[] GetCurrentStateInformation();
    }

}
