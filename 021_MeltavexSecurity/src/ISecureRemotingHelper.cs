using System;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using Meltavex.Utilities.Cryptography;

namespace Meltavex.Security
{
    /// <summary>
    /// Provides a generic way to execute a remoting message across an untrusted connection.
    /// </summary>
    [ServiceContract]
    public interface ISecureRemotingHelper
    {
        /// <summary>
        /// Executes the encrypted remoting message given, returning an encrypted result.
        /// </summary>
        /// <param name="encryptedData">Encrypted Remoting Message</param>
        /// <returns>Encrypted Result</returns>
        [OperationContract]
        EncryptedBytes Execute(byte[] encryptedData);

        /// <summary>
        /// Executes the encrypted remoting message given, returning an encrypted result.
        /// MachineIdentifier and MessageIdentifier must be DISTINCT across all
        /// clients using this object, or error will occur.
        /// </summary>
        /// <param name="encryptedData">Encrypted Remoting Message</param>
        /// <param name="machineIdentifier">Unique Machine Identifier</param>
        /// <param name="messageIdentifier">Message identifier, unique to this module only (2nd call causes exception because it is a repeat)</param>
        /// <returns>Encrypted Result</returns>
        [OperationContract(Name = "Execute2")]
        EncryptedBytes Execute(byte[] encryptedData, string machineIdentifier, Guid messageIdentifier);



    }

}
