namespace Meltavex.Utilities.Cryptography
{
    /// <summary>
    /// Enumerator defines certificate purposes.
    /// </summary>
    public enum CertificatePurpose
    {
        /// <summary>
        /// Certificate can be used for authentication.
        /// </summary>
        Authentication = 0,
        /// <summary>
        /// Certificate can be used for data decryption.
        /// </summary>
        Decryption = 1,
        /// <summary>
        /// Certificate can be used for data encryption.
        /// </summary>
        Encryption = 2,
        /// <summary>
        /// Certificate can be used for message signing and verification.
        /// </summary>
        DigitalSignature = 3,
        /// <summary>
        /// Certificate can be used for encrypted data recovery.
        /// </summary>
        Recovery = 4,
        /// <summary>
        /// Certificate can be used with SSL protocol.
        /// </summary>
        SSL = 5
    }
}
