/*
 * Contract for finding the certificate used to sign, finding verification certificates by
 * thumbprint or filter, and adding certificates that only one instance trusts.
 */
using System.Security.Cryptography.X509Certificates;

namespace Meltavex.Utilities.Cryptography
{
    public interface ISigningCertificateManager
    {
        void AddInstanceTrustedCertificates(params X509Certificate2[] certificates);
        bool HasSigningCertificate();
        X509Certificate2 GetVerificationCertificate(CertificateFilter certificateFilter);
        X509Certificate2 GetVerificationCertificate(string thumbprint);
        X509Certificate2 GetSigningCertificate();
    }
}
