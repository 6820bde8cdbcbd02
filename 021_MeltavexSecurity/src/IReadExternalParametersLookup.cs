using System;
using System.ServiceModel;

namespace Meltavex.Security
{
    /// <summary>
    /// No ServiceContract attribute, and EncryptionKey has no OperationContract, so that key is
    /// available only in-process and never over WCF.
    /// </summary>
    public interface IReadExternalParametersLookup
    {
        /// <summary>
        /// Gets the value of the ExternalParametersLookup object for the specified systemName/lookupName (AccountingRoots.SAP).
        /// Attribute substitutions for objectValues - see ExternalParametersValueDecode() and follow your nose.
        /// </summary>
        /// <param name="lookup">An external parameter lookup object</param>
        [OperationContract]
        ExternalParametersLookup GetExternalParametersLookup(ExternalParametersLookup lookup);

        /// <summary>
        /// This returns this object's encryption key.
        /// </summary>
        string EncryptionKey
        { get; }


    }
}
