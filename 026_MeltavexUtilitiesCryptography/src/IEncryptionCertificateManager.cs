using System.Security.Cryptography.X509Certificates;

namespace Meltavex.Utilities.Cryptography
{
    /// <summary>
    /// Encryption Certificate Manager with main features defined
    /// </summary>
    public interface IEncryptionCertificateManager : IEncryptionCertificateSource
    {
        /// <summary>
        /// A flag that tells us whether or not a recovery certificate is available
        /// </summary>
        /// <returns>True if recovery is OK and false if it is not</returns>
        bool IsRecoveryCertificateAvailable();

        /// <summary>
        /// Instance property checks to see if the encryption certificates are found or set
        /// </summary>
        /// <returns>True if there is one or more certificates in the list and false otherwise</returns>
        bool HasEncryptionCertificates();

        /// <summary>
        /// Toggle between setting and clearing a recovery certificate
        /// </summary>
        bool ExcludeRecoveryCertificate { get; set; }

        /// <summary>
        /// Gets the list of encryption certificates
        /// </summary>
        /// <returns>List of certificates</returns>
        X509Certificate2[] GetEncryptionCertificates();
    }
}
