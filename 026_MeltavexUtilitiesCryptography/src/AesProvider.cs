/*
 * Encrypts and decrypts data with a fresh AES key for each call. The key is wrapped with RSA for
 * each recipient and stored in an EncryptionHeader written before the ciphertext. Byte, string and
 * stream entry points all lead into EncryptStream, CreateEncryptedStreamFromPeekable or
 * DecryptStream. Each first peeks at the input, so data already in the target form passes through
 * unchanged. The key is wrapped for every certificate an IEncryptionCertificateManager yields, or
 * for one XML RSA public key when it yields none. Decryption unwraps the key through
 * GetHeaderAndKey and compares an HMAC-SHA256 of the first plaintext bytes with the header's check
 * value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Meltavex.IO.Streams;

namespace Meltavex.Utilities.Cryptography {
	/// <summary>
	/// Instances hold only the configured key size, so one provider can serve many calls; each call
	/// creates its own Aes object.
	/// </summary>
	public class AesProvider : EncryptionHelper, IEncryptionProvider {
		/// <summary>
		/// Used by CreateSymmetricAlgorithm when it gets no algorithm name containing '-'; the
		/// encryption paths then overwrite the size with
		/// CryptographySettings.DefaultAesEncryptionKeySize.
		/// </summary>
		private readonly int _keySize;

		public AesProvider()
			: this(256) {
		}

		public AesProvider(int keySize) {
			_keySize = keySize;
		}

		/// <summary>
		/// Reads the size from a header algorithm name such as "aes-128": splitting on '-' gives
		/// "128", so the key size becomes 128 instead of _keySize. With the empty default the
		/// configured size is used. A non-numeric part after '-' makes int.Parse throw.
		/// </summary>
		private Aes CreateSymmetricAlgorithm(string algorithmName = "") {
			int keySize = _keySize;
			if (algorithmName.Contains('-')) {
				keySize = int.Parse(algorithmName.Split(new[] { '-' })[1]);
			}
			Aes aes = Aes.Create();
			if (aes.KeySize != keySize) {
                aes.KeySize = keySize;
			}
			return aes;
		}

		private static HMAC GetHmac(byte[] key) {
			return new HMACSHA256(key);
		}

		/// <summary>
		/// Maps the header's CheckAlgorithm back to an HMAC; only "HMACSHA256" is accepted, which
		/// is the name the encrypt paths store because HMACSHA256.HashName is "SHA256".
		/// </summary>
		private static HMAC GetHmacByName(string hmacName, byte[] key) {
			if (hmacName == "HMACSHA256") {
				return new HMACSHA256(key);
			}
			throw new NotSupportedException("The specified HMAC algorithm is not supported.");
		}

		/// <summary>
		/// Buffers the whole input and output in memory and reuses EncryptStream, so input already
		/// in encrypted form comes back unchanged.
		/// </summary>
		private byte[] EncryptBytes(byte[] data, IEncryptionCertificateManager certificateManager, string altPublicKey) {
			byte[] encryptedBytes;

			using (MemoryStream source = new MemoryStream(data)) {
				using (MemoryStream destination = new MemoryStream()) {
					EncryptStream(source, destination, certificateManager, altPublicKey);
					encryptedBytes = destination.ToArray();
				}
			}

			return encryptedBytes;
		}

		private void EncryptStream(Stream sourceStream, Stream destinationStream, IEncryptionCertificateManager certificateManager, string altPublicKey) {
			// Peeks up to GetPeekSize() bytes so the same leading bytes can be tested for the
			// encryption identifier and hashed for the check value before any output is written.
			PeekableStream sourcePeekable = PeekableStream.Create(sourceStream, GetPeekSize());

			// Already-encrypted input is copied through as-is rather than encrypted twice;
			// validation is skipped in that case, so no certificates are needed.
			if (IsEncrypted(sourcePeekable.PeekedBytes)) {
                sourcePeekable.CopyTo(destinationStream);
				return;
			}

			ValidateEncryptionConditions(certificateManager, altPublicKey);

			var encryptionHeader = new EncryptionHeader();

			using (Aes aes = CreateSymmetricAlgorithm()) {
				// The size is set before Key and IV are read, so the key that is wrapped and used
				// matches the "aes-N" name written to the header, e.g. "aes-256".
				aes.KeySize = CryptographySettings.DefaultAesEncryptionKeySize;
				encryptionHeader.Algorithm = $"aes-{aes.KeySize}";
				// The random IV is stored in the header's Salt field; DecryptStream later passes
				// it back to CreateDecryptor.
				encryptionHeader.Salt = aes.IV;
				encryptionHeader.IsCertificateBased = true;

				List<X509Certificate2> encryptionCerts = new List<X509Certificate2>();

				if (certificateManager != null)
					encryptionCerts.AddRange(certificateManager.GetEncryptionCertificates());

				// Having no certificates switches to alternate-key mode; if no alternate key was
				// given either, encryption stops here.
				if (encryptionCerts.Count == 0) {
					if (string.IsNullOrWhiteSpace(altPublicKey))
						throw new ArgumentException("At least one encryption certificate must be supplied to encrypt the data");

					encryptionHeader.IsCertificateBased = false;
				}

				// One wrapped key per certificate, or exactly one for the alternate key; e.g.
				// three certificates give three CryptoKeyInfo entries, any one of which can later
				// recover the same AES key.
				CryptoKeyInfo[] keyInfo = new CryptoKeyInfo[encryptionHeader.IsCertificateBased ? encryptionCerts.Count : 1];

				if (encryptionHeader.IsCertificateBased) {
					for (int index = 0; index < encryptionCerts.Count; index++) {
						// OAEP with SHA-1 has to match the padding GetHeaderAndKey uses when it
						// unwraps with the certificate's private key.
						byte[] encryptedKey = encryptionCerts[index].GetRSAPublicKey().Encrypt(aes.Key, RSAEncryptionPadding.OaepSHA1);
						keyInfo[index] = new CryptoKeyInfo(encryptionCerts[index].Thumbprint, encryptedKey);
					}
				} else {
					if (string.IsNullOrWhiteSpace(altPublicKey))
						throw new ArgumentNullException(nameof(altPublicKey));

					using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
						rsa.FromXmlString(altPublicKey);
						// The thumbprint is computed from the public parameters because no
						// certificate exists to supply one; passing true to Encrypt selects OAEP
						// padding, matching the decrypt side.
						string thumbprint = CryptoHelper.ComputeThumbprintForKey(rsa.ExportParameters(false));
						byte[] encryptedKey = rsa.Encrypt(aes.Key, true);
						keyInfo[0] = new CryptoKeyInfo(thumbprint, encryptedKey);
					}
				}

				encryptionHeader.KeyInfo = keyInfo;

				// Example: with 100 peeked bytes the check covers 100 bytes; with 2000 it is
				// capped at MaxCheckValueSize, 512. CheckSize records the count so DecryptStream
				// reads exactly that many plaintext bytes back.
				int checkCount = Math.Min(CryptographySettings.MaxCheckValueSize, sourcePeekable.PeekedBytes.Length);

				// The HMAC is keyed with the AES key itself, so only a holder of the unwrapped key
				// can reproduce the check value.
				using (HMAC hmac = GetHmac(aes.Key)) {
					encryptionHeader.CheckValue = hmac.ComputeHash(sourcePeekable.PeekedBytes, 0, checkCount);
					encryptionHeader.CheckSize = checkCount;
					encryptionHeader.CheckAlgorithm = "HMAC" + hmac.HashName;
				}

				// The header goes out in clear ahead of the ciphertext because decryption needs it
				// to find and unwrap the key.
				byte[] preamble = encryptionHeader.GetPreambleAndHeader();
				destinationStream.Write(preamble, 0, preamble.Length);

				CryptoStream outputStream = new CryptoStream(destinationStream, aes.CreateEncryptor(), CryptoStreamMode.Write);
				sourcePeekable.CopyTo(outputStream);
				// FlushFinalBlock writes the last padded block; the CryptoStream is not disposed,
				// so destinationStream stays open for the caller.
				outputStream.FlushFinalBlock();
			}
		}

		/// <summary>
		/// Returns a readable stream that encrypts as it is read; the async variant differs only in
		/// peeking asynchronously.
		/// </summary>
		private Stream GetEncryptedStream(Stream sourceStream, IEncryptionCertificateManager certificateManager, string altPublicKey) {
			PeekableStream peekableStream = PeekableStream.Create(sourceStream, GetPeekSize());
			return CreateEncryptedStreamFromPeekable(certificateManager, altPublicKey, peekableStream);
		}

		private async Task<Stream> GetEncryptedStreamAsync(Stream sourceStream, IEncryptionCertificateManager certificateManager, string altPublicKey) {
			PeekableStream peekableStream = await PeekableStream.CreateAsync(sourceStream, GetPeekSize());
			return CreateEncryptedStreamFromPeekable(certificateManager, altPublicKey, peekableStream);
		}

		/// <summary>
		/// Builds the same header and wrapped keys as EncryptStream but returns the header bytes
		/// followed by a read-mode CryptoStream. Plaintext is pulled from peekableStream and
		/// encrypted only as the caller reads. Input already in encrypted form is returned as the
		/// peekable stream itself.
		/// </summary>
		private Stream CreateEncryptedStreamFromPeekable(IEncryptionCertificateManager certificateManager, string altPublicKey, PeekableStream peekableStream) {
			if (IsEncrypted(peekableStream.PeekedBytes)) {
				return peekableStream;
			}

			ValidateEncryptionConditions(certificateManager, altPublicKey);

			EncryptionHeader encryptionHeader = new EncryptionHeader();

			using (Aes aes = CreateSymmetricAlgorithm()) {
				aes.KeySize = CryptographySettings.DefaultAesEncryptionKeySize;
				encryptionHeader.Algorithm = $"aes-{aes.KeySize}";
				encryptionHeader.Salt = aes.IV;
				encryptionHeader.IsCertificateBased = true;

				List<X509Certificate2> encryptionCerts = new List<X509Certificate2>();

				if (certificateManager != null)
					encryptionCerts.AddRange(certificateManager.GetEncryptionCertificates());

				if (encryptionCerts.Count == 0) {
					if (string.IsNullOrWhiteSpace(altPublicKey))
						throw new ArgumentException("At least one encryption certificate must be supplied to encrypt the data");

					encryptionHeader.IsCertificateBased = false;
				}

				CryptoKeyInfo[] keyInfo = new CryptoKeyInfo[encryptionHeader.IsCertificateBased ? encryptionCerts.Count : 1];

				if (encryptionHeader.IsCertificateBased) {
					for (int index = 0; index < encryptionCerts.Count; index++) {
						byte[] encryptedKey = encryptionCerts[index].GetRSAPublicKey().Encrypt(aes.Key, RSAEncryptionPadding.OaepSHA1);
						keyInfo[index] = new CryptoKeyInfo(encryptionCerts[index].Thumbprint, encryptedKey);
					}
				} else {
					if (string.IsNullOrWhiteSpace(altPublicKey))
						throw new ArgumentNullException(nameof(altPublicKey));

					using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
						rsa.FromXmlString(altPublicKey);
						string thumbprint = CryptoHelper.ComputeThumbprintForKey(rsa.ExportParameters(false));
						byte[] encryptedKey = rsa.Encrypt(aes.Key, true);
						keyInfo[0] = new CryptoKeyInfo(thumbprint, encryptedKey);
					}
				}

				encryptionHeader.KeyInfo = keyInfo;

				int checkCount = Math.Min(peekableStream.PeekedBytes.Length, CryptographySettings.MaxCheckValueSize);

				using (HMAC hmac = GetHmac(aes.Key)) {
					encryptionHeader.CheckValue = hmac.ComputeHash(peekableStream.PeekedBytes, 0, checkCount);
					encryptionHeader.CheckSize = checkCount;
					encryptionHeader.CheckAlgorithm = "HMAC" + hmac.HashName;
				}

				byte[] preamble = encryptionHeader.GetPreambleAndHeader();
				MemoryStream headerStream = new MemoryStream(preamble);
				// The encryptor is created inside the using block, while aes still holds the key
				// and IV that the header describes.
				CryptoStream dataStream = new CryptoStream(peekableStream, aes.CreateEncryptor(), CryptoStreamMode.Read);

				return new ConcatenatedStream(headerStream, dataStream);
			}
		}

		/// <summary>
		/// Checked before any key material is made. Without a manager, an alternate public key is
		/// required. If the manager doesn't set ExcludeRecoveryCertificate, a recovery certificate
		/// and at least one encryption certificate must exist. With no encryption certificates,
		/// only an alternate key lets encryption go ahead. Example: ExcludeRecoveryCertificate set,
		/// no certificates and an alternate key passes, and the data is then encrypted for that key
		/// alone.
		/// </summary>
		internal static void ValidateEncryptionConditions(IEncryptionCertificateManager certificateManager, string altPublicKey) {
			if (certificateManager == null) {
				if (string.IsNullOrWhiteSpace(altPublicKey))
					throw new NotSupportedException("Encryption cannot occur because no encryption information was provided.");
			} else {
				bool requireEncryption = !certificateManager.ExcludeRecoveryCertificate;
				if (requireEncryption && !certificateManager.IsRecoveryCertificateAvailable())
					throw new NotSupportedException("Encryption cannot occur because the required encryption certificate (recovery) is not available.");
				if (requireEncryption && !certificateManager.HasEncryptionCertificates())
					throw new NotSupportedException("Encryption cannot occur because recovery certificate usage was requested but no encryption certificates are available.");
				if (string.IsNullOrWhiteSpace(altPublicKey) && !certificateManager.HasEncryptionCertificates())
					throw new NotSupportedException("Encryption cannot occur because the required encryption certificates are not available.");
			}
		}

		/// <summary>
		/// Peeks enough bytes for both the check-value prefix and the identifier test; with an
		/// identifier shorter than 512 bytes this is 512.
		/// </summary>
		private int GetPeekSize() {
			return Math.Max(CryptographySettings.MaxCheckValueSize, EncryptionHeader.EncryptionIdentifier.Length);
		}

		/// <summary>
		/// Memory-buffered wrapper over DecryptStream; input without the identifier comes back as
		/// an unchanged copy.
		/// </summary>
		private byte[] DecryptBytes(byte[] encryptedBytes, IEncryptionCertificateSource certificateSource, string altKeyContainerName) {
			byte[] decryptedBytes;

			using (MemoryStream sourceStream = new MemoryStream(encryptedBytes)) {
				using (MemoryStream destinationStream = new MemoryStream()) {
					DecryptStream(sourceStream, destinationStream, certificateSource, altKeyContainerName);
					decryptedBytes = destinationStream.ToArray();
				}
			}

			return decryptedBytes;
		}

		private void DecryptStream(Stream sourceStream, Stream destinationStream, IEncryptionCertificateSource certificateSource, string altKeyContainerName) {
			PeekableStream sourcePeekable = PeekableStream.Create(sourceStream, GetPeekSize());

			// Data that doesn't start with the identifier is treated as plaintext and copied
			// rather than rejected.
			if (!IsEncrypted(sourcePeekable.PeekedBytes)) {
                sourcePeekable.CopyTo(destinationStream);
				return;
			}

			byte[] key;
			EncryptionHeader encryptionHeader;
			// Must run before the CryptoStream is built, because the decryptor reads from
			// sourcePeekable right after the header.
			GetHeaderAndKey(sourcePeekable, out encryptionHeader, out key, certificateSource, altKeyContainerName);

			byte[] checkBuffer = new byte[encryptionHeader.CheckSize];

			using (HMAC hmac = GetHmacByName(encryptionHeader.CheckAlgorithm, key)) {
				// CreateDecryptor gets the unwrapped key and the header's IV explicitly, so the
				// key length decides the AES size rather than _keySize.
				using (Aes aes = CreateSymmetricAlgorithm()) {
					CryptoStream inputStream = new CryptoStream(sourcePeekable, aes.CreateDecryptor(key, encryptionHeader.Salt), CryptoStreamMode.Read);

					if (encryptionHeader.CheckSize > 0) {
						int totalBytesRead = 0;
						// Loops because one Read may return fewer bytes than requested; a zero
						// return means the data ended early.
						while (totalBytesRead < checkBuffer.Length) {
							int bytesRead = inputStream.Read(checkBuffer, totalBytesRead, checkBuffer.Length - totalBytesRead);
							if (bytesRead == 0)
								break;
							totalBytesRead += bytesRead;
						}

						byte[] checkValue = hmac.ComputeHash(checkBuffer);

						// A mismatch means a wrong key or altered ciphertext; nothing has been
						// written to destinationStream yet at this point.
						if (!encryptionHeader.CheckValue.SequenceEqual(checkValue))
							throw new Exception("The contents of the encrypted bytes seems to have changed in transit or didn't decrypt properly.");

						// The check bytes are real plaintext, so they are written first and the
						// remainder is copied after them.
						destinationStream.Write(checkBuffer, 0, checkBuffer.Length);
					}

					inputStream.CopyTo(destinationStream);
				}
			}
		}

		/// <summary>
		/// Rejects headers below version 1 or with an algorithm not starting with "aes" (any case),
		/// then unwraps the AES key. Certificate-based data uses the first resolvable recipient's
		/// private key. Alternate-key data uses the RSA key in the named CSP container.
		/// </summary>
		private void GetHeaderAndKey(Stream encryptedStream, out EncryptionHeader header, out byte[] key,
			IEncryptionCertificateSource certificateSource, string altKeyContainerName) {
			header = EncryptionHeader.GetHeader(encryptedStream);
			if (header.Version < 1) {
				throw new NotSupportedException("This version of Meltavex software doesn't support the specified encryption format.");
			}
			if (!header.Algorithm.StartsWith("aes", StringComparison.CurrentCultureIgnoreCase)) {
				throw new NotSupportedException("This version of Meltavex software doesn't support the specified encryption algorithm.");
			}

			if (header.IsCertificateBased) {
				X509Certificate2 decryptCert = null;
				CryptoKeyInfo keyInfo = null;
				List<string> thumbprints = new List<string>();
				// The first entry whose thumbprint the source resolves to a certificate wins;
				// lookup exceptions are swallowed so one bad entry doesn't stop the search.
				foreach (CryptoKeyInfo ki in header.KeyInfo) {
					try {
						thumbprints.Add(ki.Thumbprint);
						X509Certificate2 cert = certificateSource.GetDecryptionCertificate(ki.Thumbprint);
						if (cert != null) {
							decryptCert = cert;
							keyInfo = ki;
							break;
						}
					} catch (Exception) {
						// ignored, and will fail below if we couldn't find anything
					}
				}

				if (keyInfo == null) {
					CryptographicException exception = new CryptographicException("No certificate is available to decrypt the information.");
					// Lists every thumbprint that was tried, e.g. "AB12, CD34", so the caller can
					// see which certificates would have worked.
					exception.Data["Thumbprints"] = string.Join(", ", thumbprints);
					throw exception;
				}

				if (!decryptCert.HasPrivateKey)
					throw new InvalidOperationException("PrivateKey cannot be null");

				RSA privateKey = decryptCert.GetRSAPrivateKey();
				key = privateKey.Decrypt(keyInfo.EncryptedKey, RSAEncryptionPadding.OaepSHA1);
			} else {
				// Alternate-key data carries one wrapped key, decrypted with OAEP by the key in
				// the named container, which must hold the private half of the public key used at
				// encryption.
				if (string.IsNullOrWhiteSpace(altKeyContainerName))
					throw new Exception("An alternate key is required to decrypt the bytes but was not provided.");

				CspParameters parameters = new CspParameters();
                parameters.KeyContainerName = altKeyContainerName;
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(parameters)) {
					key = rsa.Decrypt(header.KeyInfo[0].EncryptedKey, true);
				}
			}
		}

        #region IEncryptionProvider interface implementation

        /// <summary>
        /// These interface members pass null for the alternate key or key container when the caller
        /// supplies none, so such calls depend on certificates.
        /// </summary>
        Stream IEncryptionProvider.GetEncryptedStream(Stream source, IEncryptionCertificateManager certificateManager) {
			return GetEncryptedStream(source, certificateManager, null);
		}

        Task<Stream> IEncryptionProvider.GetEncryptedStreamAsync(Stream source, IEncryptionCertificateManager certificateManager) {
			return GetEncryptedStreamAsync(source, certificateManager, null);
		}

		/// <summary>
		/// Strings travel as UTF-8 bytes and then base64 text; DecryptString reverses both steps.
		/// </summary>
		string IEncryptionProvider.EncryptString(string plainText, IEncryptionCertificateManager certificateManager) {
			return Convert.ToBase64String(EncryptBytes(Encoding.UTF8.GetBytes(plainText), certificateManager, null));
		}

        byte[] IEncryptionProvider.EncryptBytes(byte[] data, IEncryptionCertificateManager certificateManager) {
			return EncryptBytes(data, certificateManager, null);
		}

		byte[] IEncryptionProvider.EncryptBytes(byte[] data, IEncryptionCertificateManager certificateManager, string altPublicKey) {
			return EncryptBytes(data, certificateManager, altPublicKey);
		}

        void IEncryptionProvider.EncryptStream(Stream source, Stream destination, IEncryptionCertificateManager certificateManager) {
			EncryptStream(source, destination, certificateManager, null);
		}

        void IEncryptionProvider.EncryptStream(Stream source, Stream destination, IEncryptionCertificateManager certificateManager, string altPublicKey) {
			EncryptStream(source, destination, certificateManager, altPublicKey);
		}

		string IEncryptionProvider.DecryptString(string cipherText, IEncryptionCertificateSource certificateSource) {
			return Encoding.UTF8.GetString(DecryptBytes(Convert.FromBase64String(cipherText), certificateSource, null));
		}

        byte[] IEncryptionProvider.DecryptBytes(byte[] encryptedBytes, IEncryptionCertificateSource certificateSource) {
			return DecryptBytes(encryptedBytes, certificateSource, null);
		}

        byte[] IEncryptionProvider.DecryptBytes(byte[] encryptedBytes, IEncryptionCertificateSource certificateSource, string altKeyContainerName) {
            return DecryptBytes(encryptedBytes, certificateSource, altKeyContainerName);
        }

        Stream IEncryptionProvider.DecryptStream(Stream encryptedStream, IEncryptionCertificateSource certificateSource) {
			// Peeks only enough bytes to test for the identifier; unencrypted input is returned
			// as-is for the caller to read.
			var peekable = PeekableStream.Create(encryptedStream, EncryptionHeader.EncryptionIdentifier.Length);
			if (!IsEncrypted(peekable.PeekedBytes))
				return peekable;

			EncryptionHeader header;
			byte[] key;
			GetHeaderAndKey(peekable, out header, out key, certificateSource, null);

			// The key size is parsed from the header's algorithm name, e.g. "aes-256"; the
			// returned CryptoStream decrypts lazily as the caller reads from it.
			Aes aes = CreateSymmetricAlgorithm(header.Algorithm);
			return new CryptoStream(peekable, aes.CreateDecryptor(key, header.Salt), CryptoStreamMode.Read);
		}

		void IEncryptionProvider.DecryptStream(Stream encryptedStream, Stream decryptedStream, IEncryptionCertificateSource certificateSource) {
			DecryptStream(encryptedStream, decryptedStream, certificateSource, null);
		}

		void IEncryptionProvider.DecryptStream(Stream encryptedStream, Stream decryptedStream, IEncryptionCertificateSource certificateSource, string altKeyContainerName) {
            DecryptStream(encryptedStream, decryptedStream, certificateSource, altKeyContainerName);
        }

        #endregion
    }
}
