/*
 * Minimal WCF diagnostics contract offering one parameterless test operation.
 */
using System.ServiceModel;

namespace Meltavex.Instrumentation
{
    [ServiceContract]
    public interface IDiagnostics
    {
        void Test();
    }

}
