/*
 * Declares the single operation that persists an external parameters lookup object.
 */
using System.ServiceModel;

namespace Meltavex.Security
{
    public interface IChangeExternalParametersLookup
    {
        [OperationContract]
        void SaveExternalParametersLookup(ExternalParametersLookup lookup);
    }
}
