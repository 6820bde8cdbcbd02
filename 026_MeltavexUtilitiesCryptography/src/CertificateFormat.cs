namespace Meltavex.Utilities.Cryptography
{
    /// <summary>
    /// Enum to choose between different possible formats for storing certificates
    /// </summary>
    public enum CertificateFormat
    {
        /// <summary>
        /// Set to PEM if this certificate is to be stored using the PEM format for keys and certificates.
        /// </summary>
        Pem = 0,

        /// <summary>
        /// Set to PKCS#12 to create a PFX (format PKCS#12) file.
        /// </summary>
        Pfx = 1
    }
}
