namespace Meltavex.Utilities.Cryptography
{
    /// <summary>
    /// Defines a signing and an encryption certificate manager that may share the same certificates or have separate ones
    /// </summary>
    public interface ICertificateManager
    {
        /// <summary>
        /// Signing Certificate Manager (may be used by many instances of these tools, so it is as an interface)
        /// </summary>
        ISigningCertificateManager SigningCertificateManager { get; }

        /// <summary>
        /// Encryption Certificate Manager (may be used by many instances of these tools, so it is as an interface)
        /// </summary>
        IEncryptionCertificateManager EncryptionCertificateManager { get; }
    }
}
