using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO.Compression;
using Meltavex.Utilities.Extensions;

namespace Meltavex.Utilities.Cryptography
{
	using Newtonsoft.Json;

	/// <summary>
	/// This object augments <see cref="SignedBytes"/> to allow encryption/decryption and uses an encryption key to
	/// manage the unknown number of bytes in a signed byte object. Since that's our key operation, we rename it to construct encrypted stream object.
	/// Please note that the key uses 2 different certificates for encryption/decryption.
	/// </summary>
	[Serializable]
	public partial class EncryptedBytes
	{
		/// <summary>
		/// Default SymmetricAlgorithm used for .NET is Rijndael (AES); Default key sizes: 128, 192 (default), 256. KeySize is in bits.
		/// See http://msdn.microsoft.com/en-us/library/ms256087(vs.90).aspx
		/// </summary>
		public const bool UseStrongEncryption = true;
		/// <summary>
		/// Zero means not yet computed; DefaultAesEncryptionKeySize fills it on first use.
		/// </summary>
		static int _defaultKeySize; // allows 256 max

		readonly byte[] _salt;
		readonly byte[] _bytes;
		readonly byte[] _checksum;
		readonly CryptoKeyInfo[] _keyInfo;
		readonly bool _useCert;
		readonly string _algorithm;

		/// <summary>
		/// IsEncrypted looks for this text in the serialized stream; the serialized type name
		/// contains it.
		/// </summary>
		const string _EncryptedBytesCanary = "EncryptedBytes";

		/// <summary>
		/// Gets any key information used to encrypt these bytes. This is useful metadata for locating your
		/// public key for decryption, for example.
		/// </summary>
		public CryptoKeyInfo[] KeyInfo { get { return _keyInfo; } }

		/// <summary>
		/// Gets the salt used for this encryption operation.
		/// </summary>
		public byte[] Salt { get { return _salt; } }

		/// <summary>
		/// Gets the encrypted data for this object.
		/// </summary>
		public byte[] Data { get { return _bytes; } }

		/// <summary>
		/// Gets a checksum (SHA256) of the encrypted bytes for authentication operations.
		/// </summary>
		public byte[] Checksum { get { return _checksum; } }

		public bool UseCertificate { get { return _useCert; } }

		/// <summary>
		/// Gets the algorithm used to encrypt these bytes.
		/// </summary>
		/// <value>The algorithm.</value>
		string Algorithm {get { return this._algorithm; } }
		
		/// <summary>
		/// Constructs a new <see cref="EncryptedBytes"/> object using the supplied bytes using the specified encryption certificate.
		/// </summary>
		/// <param name="data">The bytes to encrypt.</param>
		/// <param name="certificateManager">The certificate manager to use for encryption.</param>
		EncryptedBytes(byte[] data, IEncryptionCertificateManager certificateManager)
			: this(data, certificateManager, null)
		{
		}

		/// <summary>
		/// Constructs a new <see cref="EncryptedBytes" /> object using a <see cref="CryptoKeyManager" />.
		/// Mainly used for scenarios where self-signed/decrypted certificates are acceptable.
		/// </summary>
		/// <param name="data">The bytes to encrypt.</param>
		/// <param name="certificateManager">The certificate manager to use for encryption.</param>
		/// <param name="altPublicKey">The alternate public key, used when no certificate is available.</param>
		EncryptedBytes(byte[] data, IEncryptionCertificateManager certificateManager, string altPublicKey)
		{
			// An empty array is rejected together with null, with an ArgumentNullException in both
			// cases.
			if (data == null || data.Length == 0)
			{
				throw new ArgumentNullException("No data has been supplied to encrypt");
			}

			// Okay, save any pertinent information for digital authentication. We can authenticate the signer,
			// encrypted through a present digital signature, using the native common objects available like thumbprint,
			// possibly Subject or DistingushedName. We authenticate our remote certificate ownership,
			// but not the author of the message.
			this._useCert = true;

			var certificates = new List<X509Certificate2>();

			if(certificateManager != null)
			{
				certificates.AddRange(certificateManager.GetEncryptionCertificates());
			}

			// No certificate manager or no certs returned from the cm. Let's see if an alt was supplied
			if(certificates.Count == 0)
			{
				if(String.IsNullOrWhiteSpace(altPublicKey))
				{
					throw new ArgumentException("At least one encryption certificate must be supplied to encrypt the data");
				}

				// Well, someone has supplied an alternate public key, so we'll use that. We don't use any certs as described below in the algorithm
				// to encrypt/decrypt data.
				this._useCert = false;
			}

			// Basically, encrypt always with a symmetric key - secret key - nobody else knows except for you, me and him

			// Internal: For decryption we need to know ALL certificates authorized for decryption, store this info locally.
			// 1) Create Key to decrypt the data with a crypto generator
			// 2) Encrypt key for each certificate
			// 3) Handle metadata needed for decryption - thumbprint, salt, checksum, etc.
			byte[] encryptionKey = null;

			// AesManaged creates a random key and IV, so the same data encrypts differently each
			// time.
			using (AesManaged aes = new AesManaged())
			{
				// Set the encryption algorithm
				aes.KeySize = DefaultAesEncryptionKeySize;
				// Stored as, for example, "aes-256"; ExtractData accepts only names that start
				// with "aes".
				this._algorithm = String.Format("aes-{0}", aes.KeySize);

				// Create a secret key to encrypt/decrypt a metric ton of data very quickly (since it's a private/secret key)
				// Important: We need to store the random numbers that make the secret key unpredictable so reuse it for decryption.
				// Those random numbers are the IV and Key
				// Key is encrypted with the public part of the certificate (see below).
				_salt = aes.IV;
				encryptionKey = aes.Key;

				using (MemoryStream ms = new MemoryStream())
				{
					using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
					{
						// Write the encrypted data out to the output base stream
						cs.Write(data, 0, data.Length);
						// Writes the final padded block; without it the last block would be
						// missing from ms.
						cs.FlushFinalBlock();
					}

					// Set the encrypted bytes in local serial-enabled object "field"
					this._bytes = ms.ToArray();
				}
			}

			// Compute checksum, SHA256 (deterministic hash function) for authentication/tampering of the byte stream
			using (var sha = new SHA256Managed())
			{
				// The hash covers the ciphertext only, not the IV or the wrapped keys, and is
				// stored in the same blob it checks.
				this._checksum = sha.ComputeHash(this._bytes);
			}

			// One wrapped key per certificate, or exactly one for the alternate key.
			this._keyInfo = new CryptoKeyInfo[UseCertificate ? certificates.Count : 1];

			if (UseCertificate)
			{
				for (var i = 0; i < certificates.Count; i++)
				{
					// Encrypt the secret/private AES key for our transmission/decrypt with the asymmetric key pair.
					var encryptedKey = ((RSACryptoServiceProvider) (certificates[i].PublicKey.Key)).Encrypt(encryptionKey, true);
					this._keyInfo[i] = new CryptoKeyInfo(certificates[i].Thumbprint, encryptedKey);
				}
			}
			else
			{
				using (var crypt = new RSACryptoServiceProvider())
				{
					crypt.FromXmlString(altPublicKey);
					// With no certificate thumbprint, a SHA-256 of the modulus identifies the key
					// instead; see ComputeThumbprintForKey.
					var encodedKey = EncryptedBytes.ComputeThumbprintForKey(crypt.ExportParameters(false));
					byte[] encryptedKey = crypt.Encrypt(encryptionKey, true);
					this._keyInfo[0] = new CryptoKeyInfo(encodedKey, encryptedKey);
				}
			}
		}

		/// <summary>
		/// Encrypt the supplied byte array with the supplied <see cref="IEncryptionCertificateManager"/>.
		/// </summary>
		/// <param name="data">The data to encrypt.</param>
		/// <param name="certificateManager">The <see cref="IEncryptionCertificateManager"/> to use to encrypt the data.</param>
		/// <returns>The encrypted bag containing the encrypted byte data.</returns>
		public static EncryptedBytes Encrypt(byte[] data, IEncryptionCertificateManager certificateManager)
		{
			return new EncryptedBytes(data, certificateManager);
		}

		/// <summary>
		/// Encrypt the supplied string with the supplied <see cref="IEncryptionCertificateManager"/>.
		/// </summary>
		/// <param name="data">The data to encrypt.</param>
		/// <param name="certificateManager">The <see cref="IEncryptionCertificateManager"/> to use to encrypt the data.</param>
		/// <returns>The encrypted bag containing the encrypted byte data.</returns>
		public static EncryptedBytes Encrypt(string data, IEncryptionCertificateManager certificateManager)
		{
			return new EncryptedBytes(System.Text.Encoding.UTF8.GetBytes(data), certificateManager);
		}

		/// <summary>
		/// Encrypt the supplied byte array with the supplied <see cref="IEncryptionCertificateManager"/>.
		/// </summary>
		/// <param name="data">The data to encrypt.</param>
		/// <param name="certificateManager">The <see cref="IEncryptionCertificateManager"/> to use to encrypt the data.</param>
		/// <param name="altPublicKey">The alternate public key, used when no certificate is available.</param>
		/// <returns>The encrypted bag containing the encrypted byte data.</returns>
		public static EncryptedBytes Encrypt(byte[] data, IEncryptionCertificateManager certificateManager, string altPublicKey)
		{
			return new EncryptedBytes(data, certificateManager, altPublicKey);
		}
		
		/// <summary>
		/// Extract encrypted bytes.
		/// </summary>
		/// <param name="encryptedBytes">The encrypted bytes.</param>
		/// <param name="certificateManager">The certificate manager.</param>
		/// <returns>The decrypted data.</returns>
		/// <exception cref="System.InvalidCastException"></exception>
		/// <exception cref="System.NullReferenceException">The contents of the encrypted bytes is null.</exception>
		/// <exception cref="System.Exception">
		/// The contents of the encrypted bytes seems to have changed in transit.
		/// or
		/// No certificate is available to decrypt the information.
		/// or
		/// An alternate key is required to decrypt the bytes but was not provided.
		/// </exception>
		/// <exception cref="System.InvalidOperationException">PrivateKey cannot be null</exception>
		public static byte[] ExtractData(Stream encryptedBytes, IEncryptionCertificateManager certificateManager)
		{
			return ExtractData(encryptedBytes, certificateManager, null);
		}

		/// <summary>
		/// Extract encrypted bytes.
		/// </summary>
		/// <param name="encryptedBytes">The encrypted bytes.</param>
		/// <param name="certificateManager">The certificate manager.</param>
		/// <param name="altKeyContainerName">Alt Key pair (id).</param>
		/// <returns>The decrypted data.</returns>
		/// <exception cref="System.InvalidCastException"></exception>
		/// <exception cref="System.NotSupportedException">The algorithm specified isn't supported in this version.</exception>
		/// <exception cref="System.NullReferenceException">The contents of the encrypted bytes is null.</exception>
		/// <exception cref="System.Exception">
		/// The contents of the encrypted bytes seems to have changed in transit.
		/// or
		/// No certificate is available to decrypt the information.
		/// or
		/// An alternate key is required to decrypt the bytes but was not provided.
		/// </exception>
		/// <exception cref="System.InvalidOperationException">PrivateKey cannot be null</exception>
		/// <exception cref="System.Security.Cryptography.CryptographicException">No certificate is available to decrypt the information.</exception>
		public static byte[] ExtractData(Stream encryptedBytes, IEncryptionCertificateManager certificateManager, string altKeyContainerName)
		{
			// Convert input data to EncryptedBytes object
			var bf = new BinaryFormatter { Binder = new EncryptedBytesBinder() };

			// Data in the "NRE\x1d" format of AesProvider (CryptoHelper.Encrypt, EncryptedBytes.Encrypt(Stream, Stream, ...))
			// is decrypted by that provider.
			if (EncryptionHelper.IsEncrypted(encryptedBytes))
			{
				using (var decrypted = new MemoryStream())
				{
					ExtractData(encryptedBytes, decrypted, certificateManager, altKeyContainerName);
					return decrypted.ToArray();
				}
			}

			// Input that does not look encrypted is returned unchanged rather than rejected, so
			// plain data passes through.
			if (false == IsEncrypted(encryptedBytes))
			{
				return encryptedBytes.StreamToBytes();
			}

			// IsEncrypted already rewinds the stream; this repeats it before deserializing.
			encryptedBytes.Position = 0;

			// unwrap the encrypted layer
			var unwrappedBytes = bf.Deserialize(encryptedBytes) as EncryptedBytes;

			if (unwrappedBytes == null)
			{
				throw new InvalidCastException(String.Format("Unable to cast encryptedBytes stream to {0}.", typeof(EncryptedBytes).Name));
			}

			// Just in case there is actual encrypted junk and not an encrypted blob from the builder, we authenticate based on our known implementation before trying to extract the bytes
			if (String.IsNullOrWhiteSpace(unwrappedBytes.Algorithm) == false && (unwrappedBytes.Algorithm.StartsWith("aes", StringComparison.InvariantCultureIgnoreCase) == false))
			{
				throw new NotSupportedException("The algorithm specified isn't supported in this version.");
			}

			// Step 2 - Authenticate
			using (var sha = new SHA256Managed())
			{
				if(unwrappedBytes.Data == null)
				{
					throw new NullReferenceException("The contents of the encrypted bytes is null.");
				}

				var checksum = sha.ComputeHash(unwrappedBytes.Data);
				
				// This is where SHA-256 checksumming comes into play, we validate that the checksum we compute on the encrypted
				// data matches what was computed when it was encrypted.
				var incomingChecksum = Convert.ToBase64String(unwrappedBytes.Checksum);
				var recievedChecksum = Convert.ToBase64String(checksum);

				// Short-circuit for speed since at this point, there is no point in thinking further about it.
				if (incomingChecksum != recievedChecksum)
				{
					throw new Exception("The contents of the encrypted bytes seems to have changed in transit.");
				}
			}

			// We can move to the key extraction once we've validated whether the message was tampered with or not.
			byte[] key = null;

			if (unwrappedBytes.UseCertificate)
			{
				// We first lookup all certificates given to us by the EncryptedBytes object we are converting, we ONLY verify the encryption certificate
				X509Certificate2 certificate = null;
				CryptoKeyInfo keyInfo = null;
				// The first wrapped key whose certificate the manager can supply is used; the
				// order of KeyInfo decides between several.
				foreach (var ki in unwrappedBytes.KeyInfo)
				{
					try
					{
						// A null certificateManager throws here, is swallowed, and ends in the "No
						// certificate" exception below.
						var foundCertificate = certificateManager.GetDecryptionCertificate(ki.Thumbprint);

						if (null != foundCertificate)
						{
							certificate = foundCertificate;
							keyInfo = ki;
							break;
						}
					}
					catch (Exception)
					{
						// swallow silently
					}
				}

				if (null == keyInfo)
				{
					throw new CryptographicException("No certificate is available to decrypt the information.");
				}

				// Decrypt the key used to symmetrically encrypt/decrypt our data
				if (certificate.HasPrivateKey == false)
				{
					throw new InvalidOperationException("PrivateKey cannot be null");
				}

				// The OAEP flag must match the one used when the key was wrapped.
				key = ((RSACryptoServiceProvider)certificate.PrivateKey).Decrypt(keyInfo.EncryptedKey, true);
			}
			else
			{
				if (String.IsNullOrWhiteSpace(altKeyContainerName))
				{
					throw new Exception("An alternate key is required to decrypt the bytes but was not provided.");
				}

				var cspParams = new CspParameters();
				// Must name the container whose public key wrapped the AES key; the wrong
				// container makes Decrypt throw.
				cspParams.KeyContainerName = altKeyContainerName;
				using (var crypt = new RSACryptoServiceProvider(cspParams))
				{
					key = crypt.Decrypt(unwrappedBytes.KeyInfo[0].EncryptedKey, true);
				}
			}

			// Decrypt data, return as byte stream
			using (var ms = new MemoryStream())
			{
				using (var aes = new AesManaged())
				{
					// Decrypts with the default AES mode and padding, which must match those used
					// to encrypt; the stored IV (Salt) is required.
					using (var cs = new CryptoStream(ms, aes.CreateDecryptor(key, unwrappedBytes.Salt), CryptoStreamMode.Write))
					{
						cs.Write(unwrappedBytes.Data, 0, unwrappedBytes.Data.Length);
						cs.FlushFinalBlock();
					}
				}

				return ms.ToArray();
			}
		}

		/// <summary>
		/// Simple little bit to determine whether or not a stream looks like an encrypted blob.
		/// </summary>
		/// <param name="encryptedBytes">The encrypted bytes.</param>
		/// <returns><c>true</c> if it looks encrypted</returns>
		public static bool IsEncrypted(Stream encryptedBytes)
		{
			// Record canary look for "EncryptedBytes". We can reconsider this, it was just a first thought.
			// Canary - Scan 300 bytes in to find a spot that'll be unique. The signed object is in the first 50 chars
			const int CANARY_LENGTH = 300;

			bool isEncrypted = false;

			var canary = new byte[CANARY_LENGTH];
			// A single Read may return fewer bytes than asked; unread bytes stay zero, so short
			// streams can still be tested.
			encryptedBytes.Read(canary, 0, CANARY_LENGTH);

			// Matches only if the canary text falls within the first 300 bytes of the stream.
			if (System.Text.Encoding.UTF8.GetString(canary).Contains(_EncryptedBytesCanary))
			{
				isEncrypted = true;
			}

			// Important: Reposition to start of stream since we are done
			encryptedBytes.Position = 0;

			return isEncrypted;
		}

		/// <summary>
		/// Specifies the Default AES encryption symmetric key size.
		/// </summary>
		public static int DefaultAesEncryptionKeySize
		{
			get
			{
				// Code Smell: This method actually uses an instance of the class to figure out and remember what the default key size is
				if (_defaultKeySize == 0)
				{
					using (var aes = new AesManaged())
					{
						// Find the maximum key size (who the hell cares that bigger numbers mean more bits?) and ignore strongEncryption for now
						_defaultKeySize = aes.LegalKeySizes.Select(keysize => keysize.MaxSize).Max();

						// Default on StrongCryptography is 256 bits max even if it exceeds the max key size of AesManaged
						if (_defaultKeySize > 256)
						{
							// Fairly useless conversion - we need the bits not bytes
							var keySize = aes.LegalKeySizes.First(keysizes => keysizes.MaxSize == _defaultKeySize);

							while (_defaultKeySize > 256)
							{
								// Steps down in the legal skip size until the value is at most 256
								// bits.
								_defaultKeySize -= keySize.SkipSize;
							}
						}
					}
				}
				return _defaultKeySize;
			}
		}

		#region Utility Functions

		public Stream ToStream()
		{
			var bf = new BinaryFormatter();
			var stream = new MemoryStream();
			// The serialized form stores the type name, which is what IsEncrypted searches for.
			bf.Serialize(stream, this);
			stream.Position = 0;
			return stream;
		}

		/// <summary>
		/// Returns the base-64 string of the serialized object.
		/// </summary>
		/// <returns>The base-64 string of the serialized object.</returns>
		public string ToBase64String()
		{
			using (MemoryStream ms = (MemoryStream) this.ToStream())
			{
				return Convert.ToBase64String(ms.ToArray());
			}
		}

		/// <summary>
		/// Computes a thumbprint for the supplied RSA parameters.
		/// </summary>
		/// <param name="rsaParameters">The RSA parameters.</param>
		/// <returns>The base-64 SHA256 hash of the modulus.</returns>
		public static string ComputeThumbprintForKey(RSAParameters rsaParameters)
		{
			using (var sha = new SHA256Managed())
			{
				// Hashes only the modulus, so the public and private XML forms of one key give the
				// same thumbprint.
				return Convert.ToBase64String(sha.ComputeHash(rsaParameters.Modulus));
			}
		}

		/// <summary>
		/// Computes a thumbprint for the key.
		/// </summary>
		/// <param name="xmlKeyRepresentation">The XML key representation.</param>
		/// <returns>The base-64 SHA256 hash of the modulus.</returns>
		public static string ComputeThumbprintForKey(string xmlKeyRepresentation)
		{
			using (RSACryptoServiceProvider crypt = new RSACryptoServiceProvider())
			{
				crypt.FromXmlString(xmlKeyRepresentation);
				return ComputeThumbprintForKey(crypt.ExportParameters(false));
			}

		}

		#endregion

		/// <summary>
		/// Restricts deserialization to the types that make up an encrypted blob.
		/// </summary>
		sealed class EncryptedBytesBinder : SerializationBinder
		{
			static readonly Type[] AllowedTypes =
			{
				typeof(EncryptedBytes),
				typeof(CryptoKeyInfo),
				typeof(CryptoKeyInfo[]),
				typeof(byte[]),
				typeof(string)
			};

			public override Type BindToType(string assemblyName, string typeName)
			{
				foreach (var allowedType in AllowedTypes)
				{
					// Matches the type name only; the assembly name is ignored. Any type not in
					// the list makes deserialization fail.
					if (allowedType.FullName == typeName)
					{
						return allowedType;
					}
				}

				throw new SerializationException(String.Format("The type {0} is not allowed in encrypted bytes.", typeName));
			}
		}
	}
}
