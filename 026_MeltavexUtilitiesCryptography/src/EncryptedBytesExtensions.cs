using System.IO;

namespace Meltavex.Utilities.Cryptography
{
    public static class EncryptedBytesExtensions
    {
        /// <summary>
        /// Decrypts the encrypted bytes read from the stream; see EncryptedBytes.ExtractData(Stream, IEncryptionCertificateManager).
        /// </summary>
        public static byte[] ExtractData(this Stream encryptedBytes, IEncryptionCertificateManager certificateManager)
        {
            return EncryptedBytes.ExtractData(encryptedBytes, certificateManager);
        }
    }
}
