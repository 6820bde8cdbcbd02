namespace Meltavex.Utilities.Cryptography
{
    /// <summary>
    /// Sign and validate signatures
    /// </summary>
    public interface ISignatureProvider
    {
        /// <summary>
        /// Sign a byte array
        /// </summary>
        /// <param name="data">Byte array to sign</param>
        /// <param name="certificateManager">Certificate Manager</param>
        /// <returns>Signed byte array</returns>
        byte[] SignBytes(byte[] data, ISigningCertificateManager certificateManager);

        /// <summary>
        /// Sign a byte array with an optional key name
        /// </summary>
        /// <param name="data">Byte array to sign</param>
        /// <param name="certificateManager">Certificate Manager</param>
        /// <param name="altKeyName">Optional key name</param>
        /// <returns>Signed byte array</returns>
        byte[] SignBytes(byte[] data, ISigningCertificateManager certificateManager, string altKeyName);

        /// <summary>
        /// Validate a signature
        /// </summary>
        /// <param name="signedBytes">Signed byte array</param>
        /// <param name="data">Data from signed byte array</param>
        /// <param name="certificateManager">Certificate Manager</param>
        /// <returns>True if valid signature, otherwise false</returns>
        bool ValidateSignature(byte[] signedBytes, out byte[] data, ISigningCertificateManager certificateManager);

        /// <summary>
        /// Validate a signature with an optional key
        /// </summary>
        /// <param name="signedBytes">Signed byte array</param>
        /// <param name="data">Data from signed byte array</param>
        /// <param name="certificateManager">Certificate Manager</param>
        /// <param name="altPublicKey">Alternative public key</param>
        /// <returns>True if valid signature, otherwise false</returns>
        bool ValidateSignature(byte[] signedBytes, out byte[] data, ISigningCertificateManager certificateManager, string altPublicKey);
    }
}
