using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Text;
using Meltavex.Utilities.Extensions;

namespace Meltavex.Utilities.Cryptography
{
	/// <summary>
	/// A static class used for performing cryptographic operations in a common, .NET-managed way.
	/// </summary>
	public static partial class CryptoHelper
	{
		/// <summary>
		/// Encrypts (performs confidencial symmetric encryption) and signs (performs non-repudiation operation).
		/// Null <see cref="ICertificateManager"/> is acceptable and will result in use of the 'local' keys, but obviously
		/// not very secure.
		/// </summary>
		/// <param name="data">The data to encrypt/sign</param>
		/// <param name="certificateManager">Certificate manager that the encryptor should use</param>
		/// <param name="publicKey">The public <see cref="CryptoKeyManager"/> key.</param>
		/// <returns>The data as encrypted bytes.</returns>
		public static EncryptedBytes SignAndEncryptWithKey(byte[] data, ICertificateManager certificateManager, string publicKey)
		{
			if (certificateManager != null)
			{
				// Forwards the managers in signing-then-encryption order, which is the parameter
				// order of the four-argument overload.
				return SignAndEncryptWithKey(data, certificateManager.SigningCertificateManager, certificateManager.EncryptionCertificateManager, publicKey);
			}
			else
			{
				return SignAndEncryptWithKey(data, null, null, publicKey);
			}
		}

		/// <summary>
		/// Encrypts (performs confidencial symmetric encryption) and signs (performs non-repudiation operation).
		/// Null <see cref="ISigningCertificateManager"/> and or <see cref="IEncryptionCertificateManager"/> are acceptable and will result in use of the 'local' keys, but obviously
		/// not very secure.
		/// </summary>
		/// <param name="data">The data to encrypt/sign</param>
		/// <param name="signingCertificateManager">Signing certificate manager that the encryptor should use</param>
		/// <param name="encryptionCertificateManager">Encryption certificate manager that the encryptor should use</param>
		/// <param name="publicKey">The public <see cref="CryptoKeyManager"/> key.</param>
		/// <returns>The data as encrypted bytes.</returns>
		public static EncryptedBytes SignAndEncryptWithKey(
			byte[] data, ISigningCertificateManager signingCertificateManager = null,
			IEncryptionCertificateManager encryptionCertificateManager = null, string publicKey = null)
		{
			// If there is no certificate manager, the default is to use our 'local' keys, use CryptoKeyManager
			var ckm = new CryptoKeyManager();
			// Creates the local key pair if it does not exist, so SignBytes can use it when no
			// signing manager is given.
			var cryptoKeyName = ckm.GetValidCurrentKeyName();

			// At this point we convert our 'raw' byte data to a serialized container that includes a signature component
			data = SignedBytes.SignBytes(data, signingCertificateManager, cryptoKeyName).ToStream().StreamToBytes();
			
			// Then we encrypt that container
			return EncryptedBytes.Encrypt(data, encryptionCertificateManager, publicKey);
		}

		/// <summary>
		/// Descrypts <see cref="EncryptedBytes" /> using the <see cref="ICertificateManager" />, authenticates (ie, validates
		/// and checks for corruption) data and then retrieves the data, using the <see cref="ICertificateManager" />.
		/// No <see cref="ICertificateManager" /> means a self-signed/self-decrypted data object (mainly for conceptual purposes).
		/// </summary>
		/// <param name="data">The encrypted data to decrypt.</param>
		/// <param name="certificateManager">Certificate manager to use.</param>
		/// <param name="publicKey">The public <see cref="CryptoKeyManager"/> key.</param>
		/// <returns>The decrypted and verified data.</returns>
		public static byte[] DecryptAndVerifyWithKey(byte[] data, ICertificateManager certificateManager, string publicKey)
		{
			if (certificateManager == null)
			{
				return DecryptAndVerifyWithKey(data, null, null, publicKey);
			}

			// This overload takes the encryption manager before the signing manager, the reverse
			// of the signing overload.
			return DecryptAndVerifyWithKey(data,
				certificateManager.EncryptionCertificateManager,
				certificateManager.SigningCertificateManager,
				publicKey);
		}

		/// <summary>
		/// Descrypts <see cref="EncryptedBytes" /> using the <see cref="ICertificateManager" />, authenticates (ie, validates
		/// and checks for corruption) data and then retrieves the data, using the <see cref="ICertificateManager" />.
		/// No <see cref="ICertificateManager" /> means a self-signed/self-decrypted data object (mainly for conceptual purposes).
		/// </summary>
		/// <param name="data">The encrypted data to decrypt.</param>
		/// <param name="encryptionCertificateManager">Certificate manager to use.</param>
		/// <param name="signingCertificateManager">Certificate manager to use.</param>
		/// <param name="publicKey">The public <see cref="CryptoKeyManager"/> key.</param>
		/// <returns>The decrypted and verified data.</returns>
		public static byte[] DecryptAndVerifyWithKey(
			byte[] data, IEncryptionCertificateManager encryptionCertificateManager = null,
			ISigningCertificateManager signingCertificateManager = null, string publicKey = null)
		{
			// Decrypts first and then checks the signature inside, the reverse of
			// SignAndEncryptWithKey, which signs then encrypts.
			var decrypted = Decrypt(
				data,
				encryptionCertificateManager
				);

			// Deserialize and verify
			byte[] output = null;
			using (var ms = new MemoryStream(decrypted))
			{
				if (!SignedBytes.Validate(ms, out output, signingCertificateManager, publicKey))
				{
					// Every validation failure is reported only as this one general exception.
					throw new Exception("The signature could not be validated.");
				}
			}
			return output;
		}
		
		/// <summary>
		/// Descrypts <see cref="EncryptedBytes" /> using the <see cref="IEncryptionCertificateManager" />.
		/// </summary>
		/// <param name="data">The encrypted data to decrypt.</param>
		/// <param name="encryptionCertificateManager">Certificate manager to use.</param>
		/// <returns>The decrypted data.</returns>
		public static byte[] Decrypt(byte[] data, IEncryptionCertificateManager encryptionCertificateManager)
		{
			// If there is no certificate manager, the default is to use our 'local' keys, use CryptoKeyManager
			var ckm = new CryptoKeyManager();
			// Also creates the local key pair if it is missing, so the container name passed to
			// ExtractData exists.
			var cryptoKeyName = ckm.GetValidCurrentKeyName();

			// Finally, decrypt the data...
			using (var ms = new MemoryStream(data))
			{
				return EncryptedBytes.ExtractData(ms, encryptionCertificateManager, cryptoKeyName);
			}
		}
	}
}
