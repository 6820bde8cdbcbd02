/*
 * Supplies an ad-hoc diagnostic value on demand, along with its descriptive info.
 */
using Meltavex.Diagnostics.Interfaces;

namespace Meltavex.Diagnostics
{
    public interface IAdHocDataProvider
    {
        DiagnosticValue GetValue();

        AdHocStateInfo Info { get; }
    }
}
