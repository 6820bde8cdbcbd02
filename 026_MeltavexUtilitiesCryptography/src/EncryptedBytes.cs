using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Newtonsoft.Json;

[assembly: InternalsVisibleTo("Meltavex.Utilities.Cryptography.Tests")]
namespace Meltavex.Utilities.Cryptography
{
    public partial class EncryptedBytes
    {
        private EncryptedBytes(Stream unencryptedInputStream, Stream encryptedOutputStream, IEncryptionCertificateManager certificateManager)
            : this(unencryptedInputStream, encryptedOutputStream, certificateManager, null)
        { }
        /// <summary>
        /// All the work happens in the constructor. The object itself carries no state.
        /// </summary>
        private EncryptedBytes(Stream unencryptedInputStream, Stream encryptedOutputStream, IEncryptionCertificateManager certificateManager, string altPublicKey)
        {
            var encryptionService = CryptoHelper.GetEncryptionProvider();
            encryptionService.EncryptStream(unencryptedInputStream, encryptedOutputStream, certificateManager, altPublicKey);
        }

        protected static SymmetricAlgorithm CreateSymmetricAlgorithm()
        {
            var aesProvider = Aes.Create();

            return aesProvider;
        }

        public static void Encrypt(Stream unencryptedInputStream, Stream encryptedOutputStream, IEncryptionCertificateManager certificateManager)
        {
            var encryptedBytes = new EncryptedBytes(unencryptedInputStream, encryptedOutputStream, certificateManager);
        }

        public static Stream Encrypt(Stream unencryptedInputStream, IEncryptionCertificateManager certificateManager)
        {
            // In order to return a stream, we would need a stream that allows us to perform postproduction modifications to
            throw new NotSupportedException(); // we cannot be sure the Encrypted bytes actually start at the beginning of the stream
        }
        
        public static void ExtractData(Stream encryptedInputStream, Stream decryptedOutputStream, IEncryptionCertificateManager certificateManager, bool verifyCheckSum = true)
        {
            // Null cannot bind to a bool, so this resolves to the overload taking a key container
            // name, with no alternate container.
            ExtractData(encryptedInputStream, decryptedOutputStream, certificateManager, null);
        }

        public static void ExtractData(Stream encryptedInputStream, Stream decryptedOutputStream, IEncryptionCertificateManager certificateManager, string altKeyContainerName, bool verifyCheckSum = true)
        {
            var encryptionService = CryptoHelper.GetEncryptionProvider();
            encryptionService.DecryptStream(encryptedInputStream, decryptedOutputStream, certificateManager, altKeyContainerName);
        }

        public static Stream StartExtractData(Stream encryptedInputStream, IEncryptionCertificateManager certificateManager, string altKeyContainerName = null)
        {
            var encryptionService = CryptoHelper.GetEncryptionProvider();
            if (altKeyContainerName != null)
            {
                var decryptedOutputStream = new MemoryStream();
                encryptionService.DecryptStream(encryptedInputStream, decryptedOutputStream, certificateManager, altKeyContainerName);
                decryptedOutputStream.Position = 0;
                return decryptedOutputStream;
            }
            return encryptionService.DecryptStream(encryptedInputStream, certificateManager);
        }

        /// <summary>
        /// Tests to see if the provided byte array is encrypted or not
        /// </summary>
        /// <param name="encryptedBytes">If caller determines stream is encrypted, the bytes are not read and the stream is rewrapped in a PeekableStream</param>
        /// <returns>true if the byte array is encrypted. false otherwise.</returns>
        public static bool IsEncrypted(ref Stream encryptedBytes)
        {
            // The caller's variable may be replaced with a peekable wrapper, so only the updated
            // reference should be read afterwards.
            return EncryptionHelper.IsEncrypted(ref encryptedBytes);
        }

        public static bool IsEncrypted(byte[] encryptedBytes)
        {
            return EncryptionHelper.IsEncrypted(encryptedBytes);
        }
    }
}
