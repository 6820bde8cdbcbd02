using System.Security.Cryptography.X509Certificates;

namespace Meltavex.Utilities.Cryptography
{
    /// <summary>
    /// Signing Certificate Manager
    /// </summary>
    public interface ISigningCertificateManager
    {
        /// <summary>
        /// Add temporary trusted certificates while this instance is alive
        /// </summary>
        /// <param name="certificates">Array of certificates to add</param>
        void AddInstanceTrustedCertificates(params X509Certificate2[] certificates);

        /// <summary>
        /// Check if the signing certificate is available
        /// </summary>
        /// <returns>True if signing certificate is available, otherwise false</returns>
        bool HasSigningCertificate();

        /// <summary>
        /// Get Certificate based on the certificate filter passed in as a parameter - used for Validation
        /// </summary>
        /// <param name="certificateFilter">Certificate filter that defines the characteristics of the certificate to fetch</param>
        /// <returns>X509 Certificate object - null if not found</returns>
        X509Certificate2 GetVerificationCertificate(CertificateFilter certificateFilter);

        /// <summary>
        /// Get Certificate based on Thumbprint passed in as a parameter - used for Validation
        /// Priority:
        ///   Local Machine - Trusted People
        ///   Current User - Trusted People
        ///   Instance Signing Certificate
        /// </summary>
        /// <param name="thumbprint">Thumbprint string to search for in the trusted certificate stores on this machine</param>
        /// <returns>X509 Certificate object - null if not found</returns>
        X509Certificate2 GetVerificationCertificate(string thumbprint);

        /// <summary>
        /// Get the signing certificate
        /// Priority:
        ///   Current User - Personal
        /// </summary>
        /// <returns>The X509 Certificate to use for signing - null if one not found</returns>
        X509Certificate2 GetSigningCertificate();
    }
}
