using System.Security.Cryptography.X509Certificates;

namespace Meltavex.Utilities.Cryptography
{
    /// <summary>
    /// Object providing decryption certificate
    /// </summary>
    public interface IEncryptionCertificateSource
    {
        /// <summary>
        /// Look up the decryption certificate
        /// </summary>
        /// <param name="thumbprint">Thumbprint to match</param>
        /// <returns>Decryption Certificate</returns>
        X509Certificate2 GetDecryptionCertificate(string thumbprint);
    }
}
