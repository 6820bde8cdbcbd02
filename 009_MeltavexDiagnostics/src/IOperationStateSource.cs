/*
 * Exposes one operation's identifying qualifier and a snapshot of its statistics.
 */
using Meltavex.Diagnostics.Interfaces;

namespace Meltavex.Diagnostics
{
    public interface IOperationStateSource
    {
        OperationQualifier Qualifier { get; }
        OperationDetail GetDetail();
    }
}
