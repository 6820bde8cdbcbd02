using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;

namespace Meltavex.Utilities
{
	/// <summary>
	/// Static helpers only; the private constructor prevents instances.
	/// </summary>
	public class Encryption
	{
		/// <summary>
		/// 0 means not computed yet. GetRecommendedAsymmetricKeySize caches its result here.
		/// </summary>
		private static int recommendedAsymmetricKeySize = 0;

		private Encryption ()
		{
		}

		/// <summary>
		/// Encrypts a given string using AES 256-bit encryption using the given password.
		/// </summary>
		/// <returns>The encrypted string.</returns>
		/// <param name="message">Message.</param>
		/// <param name="password">Password.</param>
		/// <param name="passwordSalt">Password salt.</param>
		/// <param name="shortForm">If set to <c>true</c> short form.</param>
		public static string Encrypt (string message, string password, byte[] passwordSalt, bool shortForm = false)
		{
			// The salt is used directly as the IV, and 16 bytes is the AES block size.
			if (passwordSalt.Length != 16)
				throw new NotSupportedException ("A password salt must be an array of " + 16 + " bytes.");
			// Text is encoded as UTF-16 (Encoding.Unicode), so Decrypt must decode it the same
			// way.
			byte[] messageBytes = Encoding.Unicode.GetBytes (message);
			// SHA256 always yields 32 bytes, which gives a 256-bit key for any password length.
			byte[] passwordBytes = GetHash (password);
			messageBytes = Encrypt (messageBytes, passwordBytes, passwordSalt);
			// If we aren't looking for a shortform, we're looking for a string representation.
			if (!shortForm)
				return BitConverter.ToString (messageBytes);
			// We want to return a shortform, which is base 64 format.
			return Convert.ToBase64String (messageBytes);
		}

		/// <summary>
		/// Decrypts a given AES string encrypted with the given password.
		/// </summary>
		/// <returns>The decrypted string.</returns>
		/// <param name="message">Message.</param>
		/// <param name="password">Password.</param>
		/// <param name="passwordSalt">Password salt.</param>
		/// <param name="success">If set to <c>true</c> success.</param>
		public static string Decrypt (string message, string password, byte[] passwordSalt, out bool success)
		{
			if (passwordSalt.Length != 16)
				throw new NotSupportedException ("A password salt must be an array of " + 16 + " bytes.");
			// Determine whether we are dealing with the short form or the standard long form encryption.
			byte[] decodedMessageBytes = message.IndexOf ('-') < 0 ? Convert.FromBase64String (message) : StringToByte (message);

			// The password is hashed the same way as in Encrypt, so the keys match.
			byte[] passwordBytes = GetHash (password);
			bool done;
			byte[] decryptedBytes = Decrypt (decodedMessageBytes, passwordBytes, passwordSalt, out done);
			success = done;
			if (!done)
				return null;

			return Encoding.Unicode.GetString (decryptedBytes);
		}

		/// <summary>
		/// Encrypts a string using AES 256-bit encryption using the given password.
		/// </summary>
		/// <param name="message">Message.</param>
		/// <param name="password">Password.</param>
		/// <param name="passwordSalt">Password salt.</param>
		public static string Encrypt (string message, byte[] password, byte[] passwordSalt)
		{
			// The password bytes are used as the key without hashing, so they must be a valid AES
			// key length: 16, 24 or 32 bytes. The output is always the hyphenated hex form.
			if (passwordSalt.Length != 16)
				throw new NotSupportedException ("A password salt must be an array of " + 16 + " bytes.");
			return BitConverter.ToString (Encrypt (Encoding.Unicode.GetBytes (message), password, passwordSalt));
		}

		/// <summary>
		/// Decrypts a given AES string encrypted with the given password.
		/// </summary>
		/// <returns>The decrypted string.</returns>
		/// <param name="message">Message.</param>
		/// <param name="password">Password.</param>
		/// <param name="passwordSalt">Password salt.</param>
		/// <param name="success">If set to <c>true</c> success.</param>
		public static string Decrypt (string message, byte[] password, byte[] passwordSalt, out bool success)
		{
			if (passwordSalt.Length != 16)
				throw new NotSupportedException ("A password salt must be an array of " + 16 + " bytes.");
			// StringToByte accepts both the hyphenated form and base64.
			byte[] decodedMessageBytes = StringToByte (message);
			bool done;
			byte[] decryptedBytes = Decrypt (decodedMessageBytes, password, passwordSalt, out done);
			success = done;
			if (!done)
				return null;

			return Encoding.Unicode.GetString (decryptedBytes);
		}

		/// <summary>
		/// Encrypts given byte[] data using AES 256-bit encryption and a given password and salt.
		/// </summary>
		/// <param name="data">Data.</param>
		/// <param name="password">Password.</param>
		/// <param name="passwordSalt">Password salt.</param>
		public static byte[] Encrypt (byte[] data, byte[] password, byte[] passwordSalt)
		{
			if (passwordSalt.Length != 16)
				throw new NotSupportedException ("A password salt must be an array of " + 16 + " bytes.");

			// RijndaelManaged defaults to a 128-bit block, CBC mode and PKCS7 padding, so the
			// output length is the input rounded up to the next multiple of 16 bytes.
			MemoryStream encryptedStream = new MemoryStream ();
			RijndaelManaged algorithm = new RijndaelManaged ();

			CryptoStream cryptoStream = new CryptoStream (encryptedStream,
                                algorithm.CreateEncryptor (password, passwordSalt),
                                                 CryptoStreamMode.Write);
			cryptoStream.Write (data, 0, data.Length);
			cryptoStream.FlushFinalBlock ();

			return encryptedStream.ToArray ();
		}

		/// <summary>
		/// Decrypts given byte[] data using AES 256-bit encryption and a given password and salt.
		/// </summary>
		/// <param name="data">Data.</param>
		/// <param name="password">Password.</param>
		/// <param name="passwordSalt">Password salt.</param>
		/// <param name="success">If set to <c>true</c> success.</param>
		public static byte[] Decrypt (byte[] data, byte[] password, byte[] passwordSalt, out bool success)
		{
			if (passwordSalt.Length != 16)
				throw new NotSupportedException ("A password salt must be an array of " + 16 + " bytes.");

			MemoryStream encryptedStream = new MemoryStream ();
			RijndaelManaged algorithm = new RijndaelManaged ();

			// A wrong key or corrupted data usually fails the padding check in FlushFinalBlock.
			// success is then false, and the returned bytes are whatever was written before the
			// failure.
			try {
				CryptoStream cryptoStream = new CryptoStream (encryptedStream,
		                                        algorithm.CreateDecryptor (password, passwordSalt), CryptoStreamMode.Write);
				cryptoStream.Write (data, 0, data.Length);
				cryptoStream.FlushFinalBlock ();
				success = true;
			} catch {
				success = false;
			}

			return encryptedStream.ToArray ();
		}

		/// <summary>
		/// Hashes the given message using SHA256.
		/// </summary>
		/// <returns>The hash.</returns>
		/// <param name="message">Message.</param>
		public static byte[] GetHash (string message)
		{
			return GetHash (Encoding.Unicode.GetBytes (message));
		}

		/// <summary>
		/// Hashes the specified message using SHA256.
		/// </summary>
		/// <returns>The hash.</returns>
		/// <param name="message">Message.</param>
		public static byte[] GetHash (byte[] message)
		{
			SHA256Managed sha = new SHA256Managed ();
			return sha.ComputeHash (message);
		}

		/// <summary>
		/// Gets a new salt value for password encryption.
		/// </summary>
		public static byte[] GetNewSaltValue ()
		{
			// With the default 128-bit block size the generated IV is 16 bytes, which matches the
			// salt length every method requires.
			RijndaelManaged algorithm = new RijndaelManaged ();
			algorithm.GenerateIV ();
			return algorithm.IV;
		}

		/// <summary>
		/// Converts a delimited string into a byte[].
		/// </summary>
		/// <returns>The to byte.</returns>
		/// <param name="data">Data.</param>
		public static byte[] StringToByte (string data)
		{
			byte[] result;
			// Base64 never contains '-', so a hyphen is enough to tell the two forms apart.
			if (data.IndexOf ('-') < 0) { // No hyphens found, lets just assume this is base64.
				result = Convert.FromBase64String (data);
			} else {
				string[] messageBytes = data.Split ('-');	
				result = new byte[messageBytes.Length];
				for (int i = 0; i < result.Length; i++) {
					// Each token is two hex digits, e.g. "0A-FF" becomes {10, 255}.
					result [i] = byte.Parse (messageBytes [i], NumberStyles.AllowHexSpecifier);
				}
			}
			return result;
		}

		/// <summary>
		/// Encrypts the value to encrypt.
		/// </summary>
		public static string AsymmetricEncrypt (string valueToEncrypt, string publicKey)
		{
			// UTF-8 is used here, unlike the symmetric methods. AsymmetricDecrypt decodes with
			// UTF-8 to match.
			if (string.IsNullOrEmpty (valueToEncrypt))
				throw new ArgumentNullException ("valueToEncrypt");

			var encryptedBytes = AsymmetricEncrypt (Encoding.UTF8.GetBytes (valueToEncrypt), publicKey);

			return Convert.ToBase64String (encryptedBytes);
		}

		public static string AsymmetricEncrypt (string valueToEncrypt, CspParameters cspParameters,
		                                        bool encryptWithPublicKey)
		{
			if (!encryptWithPublicKey)
				throw new NotImplementedException ("Encrypting data with a private key has not yet been implemented.");

			string publicKey;

			using (var provider = new RSACryptoServiceProvider (cspParameters)) {
				// ToXmlString(false) exports only the public part of the key held in the container
				// named by cspParameters.
				publicKey = provider.ToXmlString (!encryptWithPublicKey);
			}
            
			return AsymmetricEncrypt (valueToEncrypt, publicKey);
		}

		public static byte[] AsymmetricEncrypt (byte[] dataToEncrypt, string publicKey)
		{
			if (dataToEncrypt == null || dataToEncrypt.Length == 0)
				throw new ArgumentNullException ("dataToEncrypt");

			if (string.IsNullOrEmpty (publicKey))
				throw new ArgumentNullException ("pulbicKey");

			// Inputs over 117 bytes are rejected before any key is loaded, whatever the key size.
			if (dataToEncrypt.Length > 117)
				throw new System.ArgumentOutOfRangeException ("The length of the data to encrypt exceeds the maximum allowed.");

		
			using (var provider = new RSACryptoServiceProvider ()) {

				provider.FromXmlString (publicKey);

				// Only use OAEP padding if our asymmetric key size allows for OAEP padding.
				var useOaepPadding = provider.KeySize > 1048;

				// Encrypt and decrypt derive the padding from the key size with the same 1048
				// threshold. A 2048-bit key uses OAEP and a 1024-bit key uses PKCS#1 v1.5, so both
				// sides must keep the same rule.
				return provider.Encrypt (dataToEncrypt, useOaepPadding);
			}
		}

		/// <summary>
		/// Decrypts the value to decrypt.
		/// </summary>
		/// <param name="valueToDecrypt">Value to decrypt.</param>
		/// <param name="privateKey">Private key.</param> 
		/// <returns>The decrypt.</returns>
		public static string AsymmetricDecrypt (string valueToDecrypt, string privateKey)
		{
			if (string.IsNullOrEmpty (valueToDecrypt))
				throw new ArgumentNullException ("valueToDecrypt");

			var decryptedBytes = AsymmetricDecrypt (Convert.FromBase64String (valueToDecrypt), privateKey);

			return Encoding.UTF8.GetString (decryptedBytes);
		}

		/// <summary>
		/// Decrypts the specified encrypted data.
		/// </summary>
		/// <param name="encryptedData">Encrypted data.</param>
		/// <param name="cspParameters">Csp parameters.</param>
		/// <param name="decryptWithPrivateKey">If set to <c>true</c> decrypt with private key.</param>
		public static string AsymmetricDecrypt (string encryptedData, CspParameters cspParameters,
		                                        bool decryptWithPrivateKey)
		{
			if (!decryptWithPrivateKey)
				throw new NotImplementedException ("Decrypting data with a public key has not yet been implemented.");

			string privateKey;

			using (var provider = new RSACryptoServiceProvider (cspParameters)) {
				// ToXmlString(true) includes the private parameters needed for decryption.
				privateKey = provider.ToXmlString (decryptWithPrivateKey);
			}
            
			return AsymmetricDecrypt (encryptedData, privateKey);
		}

		public static byte[] AsymmetricDecrypt (byte[] encryptedData, string privateKey)
		{
			if (encryptedData == null || encryptedData.Length == 0)
				throw new ArgumentNullException ("encryptedData");

			if (string.IsNullOrEmpty (privateKey))
				throw new ArgumentNullException ("privateKey");

			using (var provider = new RSACryptoServiceProvider ()) {

				provider.FromXmlString (privateKey);

				// Only use OAEP padding if our asymmetric key size allows for OAEP padding.
				var useOaepPadding = provider.KeySize > 1048;

				// Must use the same padding rule as AsymmetricEncrypt, or decryption fails.
				return provider.Decrypt (encryptedData, useOaepPadding);
			}
		}

		/// <summary>
		/// Gets the new asymmetric key pair as an xml string.
		/// </summary>
		/// <returns>The new asymmetric key pair in xml format.</returns>
		public static string GetNewAsymmetricKeyPairAsXml ()
		{
			return GetNewAsymmetricKeyPairAsXml (GetRecommendedAsymmetricKeySize ());
		}

		/// <summary>
		/// Gets the new asymmetric key pair as an xml string.
		/// </summary>
		/// <returns>The new key pair as xml.</returns>
		/// <param name="keySize">Key size.</param>
		public static string GetNewAsymmetricKeyPairAsXml (int keySize)
		{
			// The returned XML contains the private key as well as the public key.
			using (var provider = new RSACryptoServiceProvider (keySize))
				return provider.ToXmlString (true);
		}

		/// <summary>
		/// Gets the recommended size of the asymmetric key.
		/// </summary>
		/// <returns>The recommended asymmetric key size.</returns>
		public static int GetRecommendedAsymmetricKeySize ()
		{
			// Concurrent first calls may each compute the size; they all store the same value.
			if (recommendedAsymmetricKeySize == 0) {
				int maxKeySize = GetMaxAsymmetricKeySize ();
				// Caps the size at 4096 bits even when larger keys are allowed.
				if (maxKeySize > 4096)
					maxKeySize = 4096;
				recommendedAsymmetricKeySize = maxKeySize;
			}
			return recommendedAsymmetricKeySize;
		}

		/// <summary>
		/// Gets the max size of the asymmetric key handled by the RSACryptoServiceProvider.
		/// This size is based on legal key sizes, so it might not actually be valid.
		/// </summary>
		/// <returns>The max asymmetric key size.</returns>
		public static int GetMaxAsymmetricKeySize ()
		{
			// Creating a provider here generates a key of the default size just to read
			// LegalKeySizes.
			using (var csp = new RSACryptoServiceProvider ())
				return csp.LegalKeySizes.Max(k => k).MaxSize;
		}
	}
}
