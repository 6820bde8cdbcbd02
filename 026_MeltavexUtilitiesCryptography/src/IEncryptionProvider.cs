using System.IO;
using System.Threading.Tasks;

namespace Meltavex.Utilities.Cryptography
{
    /// <summary>
    /// Defines the methods for encryption and decryption
    /// </summary>
    public interface IEncryptionProvider
    {
        /// <summary>
        /// Get encrypted Stream
        /// </summary>
        /// <param name="source">Source Stream to encrypt</param>
        /// <param name="certificateManager">Certificate Manager</param>
        /// <returns>Encrypted instance of source stream</returns>
        Stream GetEncryptedStream(Stream source, IEncryptionCertificateManager certificateManager);

        /// <summary>
        /// Get encrypted Stream as a task
        /// </summary>
        /// <param name="source">Source Stream to encrypt</param>
        /// <param name="certificateManager">Certificate Manager</param>
        /// <returns>Encrypted Stream</returns>
        Task<Stream> GetEncryptedStreamAsync(Stream source, IEncryptionCertificateManager certificateManager);

        /// <summary>
        /// Encrypt a string
        /// </summary>
        /// <param name="plainText">String to encrypt</param>
        /// <param name="certificateManager">Certificate Manager</param>
        /// <returns>Encrypted string</returns>
        string EncryptString(string plainText, IEncryptionCertificateManager certificateManager);

        /// <summary>
        /// Encrypt a byte array
        /// </summary>
        /// <param name="data">Byte array to encrypt</param>
        /// <param name="certificateManager">Certificate Manager</param>
        /// <returns>Encrypted byte array</returns>
        byte[] EncryptBytes(byte[] data, IEncryptionCertificateManager certificateManager);

        /// <summary>
        /// Encrypt a byte array with an optional public key
        /// </summary>
        /// <param name="data">Data to encrypt</param>
        /// <param name="encryptionCertificateManager">Certificate Manager</param>
        /// <param name="altPublicKey">Alternative Public Key</param>
        /// <returns>Encrypted byte array</returns>
        byte[] EncryptBytes(byte[] data, IEncryptionCertificateManager encryptionCertificateManager, string altPublicKey);

        /// <summary>
        /// Encrypt a stream
        /// </summary>
        /// <param name="source">Source stream</param>
        /// <param name="destination">Destination stream</param>
        /// <param name="certificateManager">Certificate Manager</param>
        void EncryptStream(Stream source, Stream destination, IEncryptionCertificateManager certificateManager);

        /// <summary>
        /// Encrypt a stream with an optional public key
        /// </summary>
        /// <param name="source">Source stream</param>
        /// <param name="destination">Destination stream</param>
        /// <param name="certificateManager">Certificate Manager</param>
        /// <param name="altPublicKey">Alternative Public Key</param>
        void EncryptStream(Stream source, Stream destination, IEncryptionCertificateManager certificateManager, string altPublicKey);

        /// <summary>
        /// Decrypt a string
        /// </summary>
        /// <param name="cipherText">String to decrypt</param>
        /// <param name="certificateSource">Source of decryption certificate</param>
        /// <returns>Decrypted string</returns>
        string DecryptString(string cipherText, IEncryptionCertificateSource certificateSource);

        /// <summary>
        /// Decrypt a byte array
        /// </summary>
        /// <param name="encryptedBytes">Byte array to decrypt</param>
        /// <param name="certificateSource">Source of decryption certificate</param>
        /// <returns>Decrypted byte array</returns>
        byte[] DecryptBytes(byte[] encryptedBytes, IEncryptionCertificateSource certificateSource);

        /// <summary>
        /// Decrypt a byte array with an optional alternative key container name
        /// </summary>
        /// <param name="encryptedBytes">Byte array to decrypt</param>
        /// <param name="certificateSource">Certificate source</param>
        /// <param name="altKeyContainerName">Alternative key container name with private key</param>
        /// <returns>Decrypted byte array</returns>
        byte[] DecryptBytes(byte[] encryptedBytes, IEncryptionCertificateSource certificateSource, string altKeyContainerName);

        /// <summary>
        /// Decrypt a stream
        /// </summary>
        /// <param name="encryptedStream">Stream to decrypt</param>
        /// <param name="certificateSource">Source for decryption certificate</param>
        /// <returns>Decrypted stream</returns>
        Stream DecryptStream(Stream encryptedStream, IEncryptionCertificateSource certificateSource);

        /// <summary>
        /// Decrypt a stream
        /// </summary>
        /// <param name="encryptedStream">Encrypted stream</param>
        /// <param name="decryptedStream">Destination stream</param>
        /// <param name="certificateSource">Source of decryption certificate</param>
        void DecryptStream(Stream encryptedStream, Stream decryptedStream, IEncryptionCertificateSource certificateSource);

        /// <summary>
        /// Decrypt a stream with an optional key container name with the private key
        /// </summary>
        /// <param name="encryptedStream">Encrypted stream</param>
        /// <param name="decryptedStream">Destination stream</param>
        /// <param name="certificateSource">Source of decryption certificate</param>
        /// <param name="altKeyContainerName">Alternative key container name with private key</param>
        void DecryptStream(Stream encryptedStream, Stream decryptedStream, IEncryptionCertificateSource certificateSource, string altKeyContainerName);
    }
}
