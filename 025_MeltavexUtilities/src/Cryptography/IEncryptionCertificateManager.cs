/*
 * Contract for supplying certificates to encrypt with, finding a decryption certificate by
 * thumbprint, and controlling whether a recovery certificate is included.
 */
using System.Security.Cryptography.X509Certificates;

namespace Meltavex.Utilities.Cryptography
{
    public interface IEncryptionCertificateManager
    {
        X509Certificate2 GetDecryptionCertificate(string thumbprint);
        bool IsRecoveryCertificateAvailable();
        bool HasEncryptionCertificates();

        bool ExcludeRecoveryCertificate { get; set; }
        X509Certificate2[] GetEncryptionCertificates();
    }
}
