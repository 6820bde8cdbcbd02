using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Globalization;

namespace Meltavex.Utilities
{
    public class Encryption
    {
        private Encryption() { } // Static class.

        private const int _SaltSize = 16;
        private const string maximumDataLengthExceeded = "The length of the data to encrypt exceeds the maximum allowed.";

        private static int _recommendedKeySize;

        // Use 16 char key for AES 128 bit , 24 char key for AES 192 bit  and 32 char key for AES 256 bit
        public static string AesEncrypt(string message, string key)
        {
            // The 128-bit key length reuses _SaltSize (16); the check counts characters, and
            // Encoding.ASCII turns each character into one byte, so 16/24/32 characters give a
            // 16/24/32-byte AES key. Any non-ASCII character becomes '?' in the key.
            if (key.Length != _SaltSize && key.Length != 24 && key.Length != 32) { throw new NotSupportedException("Aes.Key must be 16 characters long(128 bit), 24 characters long(192 bit), 32 characters long(256 bit)."); }

            byte[] encrypted;
            byte[] iv;

            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.ASCII.GetBytes(key);
                aes.GenerateIV();
                iv = aes.IV;
                aes.Mode = System.Security.Cryptography.CipherMode.CBC;

                var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(message);
                        }

                        // Read the buffer only after the StreamWriter is disposed. Disposing it
                        // closes the CryptoStream, which writes the final padded block; reading
                        // earlier would drop that block. ToArray still works on the closed
                        // MemoryStream.
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }

            // Output layout is IV followed by ciphertext, and the two-argument AesDecrypt depends
            // on it by taking the first BlockSize/8 bytes as the IV. Example: a 5-character ASCII
            // message pads to one 16-byte block, so 16 + 16 = 32 bytes, which is 44 base64
            // characters.
            var combinedIvCt = new byte[iv.Length + encrypted.Length];
            Array.Copy(iv, 0, combinedIvCt, 0, iv.Length);
            Array.Copy(encrypted, 0, combinedIvCt, iv.Length, encrypted.Length);

            return Convert.ToBase64String(combinedIvCt);
        }

        public static string AesDecrypt(string message, string key)
        {
            if (key.Length != _SaltSize && key.Length != 24 && key.Length != 32) { throw new NotSupportedException("Aes.Key must be 16 characters long(128 bit), 24 characters long(192 bit), 32 characters long(256 bit)."); }
            string plaintext = null;

            var combined = Convert.FromBase64String(message);

            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.ASCII.GetBytes(key);

                var iv = new byte[aes.BlockSize / 8];
                // A decoded input shorter than the 16-byte IV gives a negative array size and
                // throws instead of decrypting.
                var encrypted = new byte[combined.Length - iv.Length];
                Array.Copy(combined, iv, iv.Length);
                Array.Copy(combined, iv.Length, encrypted, 0, encrypted.Length);
                aes.IV = iv;
                aes.Mode = System.Security.Cryptography.CipherMode.CBC;

                using (var decryptor = aes.CreateDecryptor(aes.Key, aes.IV))
                {
                    using (MemoryStream msDecrypt = new MemoryStream(encrypted))
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                            {
                                plaintext = srDecrypt.ReadToEnd();
                            }
                        }
                    }
                }

            }

            return plaintext;
        }


        // Use 16 char key for AES 128 bit , 24 char key for AES 192 bit  and 32 char key for AES 256 bit
        //IV Aes.BlockSize / 8 char key for AES 
        public static string AesEncrypt(string message, string key, string iv)
        {
            if (key.Length != _SaltSize && key.Length != 24 && key.Length != 32) { throw new NotSupportedException("Aes.Key must be 16 characters long(128 bit), 24 characters long(192 bit), 32 characters long(256 bit)."); }

            byte[] encrypted;

            using (Aes aes = Aes.Create())
            {
                // The IV is checked by character count and becomes one byte per character via
                // ASCII, so it must be exactly BlockSize/8 (16) characters.
                if (iv.Length != aes.BlockSize / 8) throw new NotSupportedException(string.Format("Aes.IV size must be {0} characters long.", (aes.BlockSize / 8)));
              
                aes.Key = Encoding.ASCII.GetBytes(key); //with a 128 block size BlockSize=16 bytes, 16 bytes = 128 bits, 128/8=16 bytes
                aes.IV = Encoding.ASCII.GetBytes(iv);
                aes.Mode = System.Security.Cryptography.CipherMode.CBC;

                using (var encryptor = aes.CreateEncryptor())
                {
                    using (MemoryStream msEncrypt = new MemoryStream())
                    {
                        using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                        {
                            using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                            {
                                swEncrypt.Write(message);
                            }
                            encrypted = msEncrypt.ToArray();
                        }
                    }
                }
            }

            // Unlike the two-argument overload, the IV is not stored in the output. The caller
            // must pass the same iv to AesDecrypt, and the same key, iv and message always give
            // the same result.
            return Convert.ToBase64String(encrypted);
        }

        public static string AesDecrypt(string encryptedMessage, string key, string iv)
        {
            if (key.Length != _SaltSize && key.Length != 24 && key.Length != 32) { throw new NotSupportedException("Aes.Key must be 16 characters long(128 bit), 24 characters long(192 bit), 32 characters long(256 bit)."); }
            
            string plaintext = null;

            var ecryptedBytes = Convert.FromBase64String(encryptedMessage);

            using (Aes aes = Aes.Create())
            {
                if (iv.Length != aes.BlockSize / 8) throw new NotSupportedException(string.Format("Aes.IV size must be {0} characters long.", (aes.BlockSize / 8)));

                aes.Key = Encoding.ASCII.GetBytes(key); //with a 128 block size BlockSize=16 bytes, 16 bytes = 128 bits, 128/8=16 bytes
                aes.IV = Encoding.ASCII.GetBytes(iv);
                aes.Mode = System.Security.Cryptography.CipherMode.CBC;

                using (var decryptor = aes.CreateDecryptor())
                {
                    using (MemoryStream msDecrypt = new MemoryStream(ecryptedBytes))
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                            {
                                plaintext = srDecrypt.ReadToEnd();
                            }
                        }
                    }
                }

            }
            return plaintext;
        }

        /// <summary>
        /// Symmetrically encrypts a string with a given password, using a secure salt.
        /// </summary>
        /// <param name="message">Message to be encrypted.</param>
        /// <param name="password">Password to encrypt with.</param>
        /// <param name="passwordSalt">Salt to be used for encryption.</param>
        /// <param name="shortForm">Determines whether or not to encode the return value into base64.</param>
        /// <returns>Encrypted message (formatted for display)</returns>
        public static string Encrypt(string message, string password, byte[] passwordSalt, bool shortForm = false)
        {
            if (passwordSalt.Length != _SaltSize) throw new NotSupportedException("A password salt must be an array of " + _SaltSize + " bytes.");

            var input = Encoding.Unicode.GetBytes(message);
            // The key is the SHA-256 of the UTF-16 password, always 32 bytes and so AES-256. The
            // salt is passed as the IV.
            var hash = GetHash(password);

            input = Encrypt(input, hash, passwordSalt);

            // Return the encrypted bytes as string, using base64 if requested.
            return shortForm ? Convert.ToBase64String(input) : BitConverter.ToString(input);
        }

        /// <summary>
        /// Symmetrically decrypts a string that has been encrypted with a given password and salt.
        /// </summary>
        /// <param name="message">Message to be decrypted.</param>
        /// <param name="password">Password to decrypt with.</param>
        /// <param name="passwordSalt">Salt to be used for decryption.</param>
        /// <param name="success">Determines whether or not the decryption was a success.</param>
        /// <returns>Decrypted message, or NULL if decryption failed.</returns>
        public static string Decrypt(string message, string password, byte[] passwordSalt, out bool success)
        {
            if (passwordSalt.Length != _SaltSize) throw new NotSupportedException("A password salt must be an array of " + _SaltSize + " bytes.");

            // The base64 alphabet has no '-', and the ciphertext is at least one 16-byte block, so
            // dash-form text always contains '-'. Its presence alone selects the format.
            var input = message.IndexOf('-') < 0 ? Convert.FromBase64String(message) : StringToByte(message);
            var hash = GetHash(password);

            input = Decrypt(input, hash, passwordSalt, out success);
            
            return success ? Encoding.Unicode.GetString(input) : null;
        }

        /// <summary>
        /// Symmetrically encrypts a string with a given password, using a secure salt.
        /// </summary>
        /// <param name="message">Message to be encrypted.</param>
        /// <param name="password">Password to encrypt with.</param>
        /// <param name="passwordSalt">Salt to be used for encryption.</param>
        /// <returns>Encrypted message (formatted for display)</returns>
        public static string Encrypt(string message, byte[] password, byte[] passwordSalt)
        {
            if (passwordSalt.Length != _SaltSize) throw new NotSupportedException("A password salt must be an array of " + _SaltSize + " bytes.");
            return BitConverter.ToString(Encrypt(Encoding.Unicode.GetBytes(message), password, passwordSalt));
        }
        
        /// <summary>
        /// Symmetrically decrypts a string that has been encrypted with a given password and salt.
        /// </summary>
        /// <param name="message">Message to be decrypted.</param>
        /// <param name="password">Password to decrypt with.</param>
        /// <param name="passwordSalt">Salt to be used for decryption.</param>
        /// <param name="success">Determines whether or not the decryption was a success.</param>
        /// <returns>Decrypted message, or NULL if decryption failed.</returns>
        public static string Decrypt(string message, byte[] password, byte[] passwordSalt, out bool success)
        {
            if (passwordSalt.Length != _SaltSize) throw new NotSupportedException("A password salt must be an array of " + _SaltSize + " bytes.");
            
            var input = StringToByte(message);
            input = Decrypt(input, password, passwordSalt, out success);
            return success ? Encoding.Unicode.GetString(input) : null;
        }

        /// <summary>
        /// Symmetrically encrypts a string with a given password, using a secure salt.
        /// </summary>
        /// <param name="data">Data to be encrypted.</param>
        /// <param name="password">Password to encrypt with.</param>
        /// <param name="passwordSalt">Salt to be used for encryption.</param>
        /// <returns>Encrypted message (formatted for display)</returns>
        public static byte[] Encrypt(byte[] data, byte[] password, byte[] passwordSalt)
        {
            if (passwordSalt.Length != _SaltSize) throw new NotSupportedException("A password salt must be an array of " + _SaltSize + " bytes.");

            using (var mem = new System.IO.MemoryStream())
            {
                using (var aes = Aes.Create()) // PD-5489
                using (var crypto = new CryptoStream(mem, aes.CreateEncryptor(password, passwordSalt), CryptoStreamMode.Write))
                {
                    // The password array is used directly as the AES key and must be 16, 24 or 32
                    // bytes. The salt is the IV and must be 16. These are default CBC with PKCS7
                    // padding, so output is data length rounded up to the next 16. For example, 10
                    // bytes give 16, and 16 bytes give 32.
                    crypto.Write(data, 0, data.Length);
                    // FlushFinalBlock must come before ToArray or the padded last block is
                    // missing.
                    crypto.FlushFinalBlock();
                    return mem.ToArray();
                }
            }
        }


        /// <summary>
        /// Symmetrically decrypts a string that has been encrypted with a given password and salt.
        /// </summary>
        /// <param name="data">Data to be decrypted.</param>
        /// <param name="password">Password to decrypt with.</param>
        /// <param name="passwordSalt">Salt to be used for decryption.</param>
        /// <param name="success">Determines whether or not the decryption was a success.</param>
        /// <returns>Decrypted message, or NULL if decryption failed.</returns>
        public static byte[] Decrypt(byte[] data, byte[] password, byte[] passwordSalt, out bool success)
        {
            if (passwordSalt.Length != _SaltSize) throw new NotSupportedException("A password salt must be an array of " + _SaltSize + " bytes.");

            using (var mem = new System.IO.MemoryStream())
            {
                using (var aes = Aes.Create()) // PD-5489
                {
                    // Any failure, usually a padding error from a wrong key or salt, is reported
                    // through success rather than thrown. A wrong key can still pass the padding
                    // check by chance and return success with wrong bytes.
                    try
                    {
                        using (var crypto = new CryptoStream(mem, aes.CreateDecryptor(password, passwordSalt), CryptoStreamMode.Write))
                        {
                            crypto.Write(data, 0, data.Length);
                            crypto.FlushFinalBlock();
                            success = true;
                        }
                    }
                    catch
                    {
                        success = false;
                    }
                }
                // On failure this returns whatever was written before the error, not null. Callers
                // must check success before using the bytes.
                return mem.ToArray();
            }
        }

        /// <summary>
        /// Gets a SHA256 hash for the given message.
        /// </summary>
        /// <param name="message">Message to be hashed.</param>
        /// <returns>Byte-array version of the message that was hashed.</returns>
        public static byte[] GetHash(string message)
        {
            return GetHash(Encoding.Unicode.GetBytes(message));
        }

        /// <summary>
        /// Gets a SHA256 hash for the given message.
        /// </summary>
        /// <param name="message">Message to be hashed.</param>
        /// <returns>The byte-array version of the hash that was computed.</returns>
        public static byte[] GetHash(byte[] message)
        {
            // PD-5489: This function is intentionally using SHA256 because in previous versions it was a
            // SHA256Managed instance that is functionally equivalent to this now.

            return SHA256.Create().ComputeHash(message);
        }

        /// <summary>
        /// Gets a new value for the salt (initialization vector) used in symmetrical encryption.
        /// </summary>
        /// <returns></returns>
        public static byte[] GetNewSaltValue()
        {
            // PD-5489: Used Aes.IV, which should be the same as RijndaelManaged().IV

            var aes = Aes.Create();
            // The generated IV is 16 bytes, matching _SaltSize, so it satisfies the salt length
            // checks of Encrypt and Decrypt.
            aes.GenerateIV();
            return aes.IV;
        }

        /// <summary>
        /// Converts a dash (-) separated string into an array of bytes.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] StringToByte(string data)
        {
            byte[] dataBytes;

            // For backwards compatability, we should be able to support both the base64 encoding and the dash format. 

            if (data.IndexOf('-') < 0)
            {
                // An empty string has no '-' and decodes to an empty array.
                dataBytes = Convert.FromBase64String(data);
            }
            else
            {
                var strParts = data.Split('-');
                dataBytes = new byte[strParts.Length];
                for (var i = 0; i < dataBytes.Length; i++)
                {
                    // Each part must be a hex byte. A trailing or doubled dash gives an empty part
                    // and byte.Parse throws.
                    dataBytes[i] = byte.Parse(strParts[i], System.Globalization.NumberStyles.AllowHexSpecifier);
                }
            }

            return dataBytes;
        }

        /// <summary>
        /// Encrypts the provided XML string, typically data being stored in the Settings class. The encryption method is asymmetric.
        /// </summary>
        /// <param name="valueToEncrypt">The value to encrypt</param>
        /// <param name="publicKey">The public key of the public/private key pair.</param>
        /// <returns>An encrypted string.</returns>
        public static string AsymmetricEncrypt(string valueToEncrypt, string publicKey)
        {
            if (string.IsNullOrEmpty(valueToEncrypt)) { throw new ArgumentNullException(nameof(valueToEncrypt)); }

            byte[] plainBytes = Encoding.UTF8.GetBytes(valueToEncrypt);
            byte[] cipherBytes = AsymmetricEncrypt(plainBytes, publicKey);
            return Convert.ToBase64String(cipherBytes);
        }

        /// <summary>
        /// Encrypts a unicode string with cspParameters that are provided (uses RSA asymmetrical algorithm).
        /// </summary>
        /// <param name="valueToEncrypt"></param>
        /// <param name="cspParameters"></param>
        /// <param name="encryptWithPublicKey"></param>
        /// <returns></returns>
        public static string AsymmetricEncrypt(string valueToEncrypt, CspParameters cspParameters, bool encryptWithPublicKey)
        {
            if (!encryptWithPublicKey)
            {
                throw new NotImplementedException("Encrypting data with a private key has not yet been implemented.");
            }
            string publicKey;

            using (var rsa = new RSACryptoServiceProvider(cspParameters))
            {
                // encryptWithPublicKey is always true here, so ToXmlString(false) exports only the
                // public parameters of the container key.
                publicKey = rsa.ToXmlString(!encryptWithPublicKey);
            }

            return AsymmetricEncrypt(valueToEncrypt, publicKey);
        }

        public static byte[] AsymmetricEncrypt(byte[] dataToEncrypt, string publicKey)
        {
            if (dataToEncrypt == null || dataToEncrypt.Length == 0) { throw new ArgumentNullException(nameof(dataToEncrypt)); }
            if (string.IsNullOrEmpty(publicKey)) { throw new ArgumentNullException(nameof(publicKey)); }
            // The cap is 128 bytes minus 11 bytes of PKCS#1 v1.5 padding, the limit for a 1024-bit
            // key. It applies at every key size and counts bytes, not characters: 60 two-byte
            // UTF-8 characters are 120 bytes and are rejected.
            if (dataToEncrypt.Length > 117) { throw new ArgumentOutOfRangeException(maximumDataLengthExceeded); }

            byte[] encryptedData;
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(publicKey);
                
                // This is being used to suppress the "SCS4423" sonarqube issue, which thinks the use of sha1 is not secure. 
                // In this case we only use the advanced oaep with sha1 when OAEP is supported and it is secure
                bool useOAEP = rsa.KeySize > 1048;
                encryptedData = rsa.Encrypt(dataToEncrypt, useOAEP);
            }

            return encryptedData;
        }
       
        /// <summary>
        /// Decrypts the provided XML string, typically data being stored in the Settings class. The decryption method is asymmetric.
        /// </summary>
        /// <param name="valueToDecrypt">Encrypted data to be decrypted back into plain text.</param>
        /// <param name="privateKey">XML representation of the private key.</param>
        /// <returns></returns>
        public static string AsymmetricDecrypt(string valueToDecrypt, string privateKey)
        {
            if (string.IsNullOrEmpty(valueToDecrypt)) { throw new ArgumentNullException(nameof(valueToDecrypt)); }

            byte[] cipherBytes = Convert.FromBase64String(valueToDecrypt);
            byte[] plainBytes = AsymmetricDecrypt(cipherBytes, privateKey);
            string plainText = Encoding.UTF8.GetString(plainBytes);
            return plainText;
        }

        /// <summary>
        /// Used to decrypt UTF-8 encoded data using asymmetric encryption.
        /// </summary>
        /// <param name="encryptedData"></param>
        /// <param name="cspParameters"></param>
        /// <param name="decryptWithPrivateKey"></param>
        /// <returns></returns>
        public static string AsymmetricDecrypt(string encryptedData, CspParameters cspParameters, bool decryptWithPrivateKey)
        {
            if (!decryptWithPrivateKey)
            {
                throw new NotImplementedException("Decrypting data with a public key has not yet been implemented.");
            }
            string privateKey;

            using (var rsa = new RSACryptoServiceProvider(cspParameters))
            {
                // decryptWithPrivateKey is always true here, so the export includes the private
                // parameters that Decrypt needs.
                privateKey = rsa.ToXmlString(decryptWithPrivateKey);
            }

            return AsymmetricDecrypt(encryptedData, privateKey);
        }

        /// <summary>
        /// Decrypts the provided data using the asymmetric method.
        /// </summary>
        /// <param name="encryptedData">Encrypted data to be decryped.</param>
        /// <param name="privateKey">XML string representing a private key.</param>
        /// <returns></returns>
        public static byte[] AsymmetricDecrypt(byte[] encryptedData, string privateKey)
        {
            if (encryptedData == null || encryptedData.Length == 0) { throw new ArgumentNullException(nameof(encryptedData)); }
            if (string.IsNullOrEmpty(privateKey)) { throw new ArgumentNullException(nameof(privateKey)); }
            
            byte[] decryptedData;
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(privateKey);

                // This is being used to suppress the "SCS4423" sonarqube issue, which thinks the use of sha1 is not secure. 
                // In this case we only use the advanced oaep with sha1 when OAEP is supported and it is secure
                bool useOAEP = rsa.KeySize > 1048;
                decryptedData = rsa.Decrypt(encryptedData, useOAEP);
            }
            return decryptedData;
        }

        /// <summary>
        /// Returns a new asymmetric key pair (private & public keys) in XML format, using the recommended key length.
        /// </summary>
        /// <returns></returns>
        public static string GetNewAsymmetricKeyPairAsXml()
        {
            return GetNewAsymmetricKeyPairAsXml(GetRecommendedAsymmetricKeySize());
        }

        /// <summary>
        /// Returns a new asymmetric encryption public/private key in XML format.
        /// </summary>
        /// <param name="keySize"></param>
        /// <returns></returns>
        public static string GetNewAsymmetricKeyPairAsXml(int keySize)
        {
            using (var rsa = new RSACryptoServiceProvider(keySize))
            {
                // The XML includes the private key. It serves as privateKey for AsymmetricDecrypt
                // and, through its public part, as publicKey for AsymmetricEncrypt.
                return rsa.ToXmlString(true);
            }
        }

        /// <summary>
        /// Gets the recommended asymmetric key size, which should be the same length as the MaximumAsymmetricKeySize.
        /// </summary>
        /// <returns></returns>
        public static int GetRecommendedAsymmetricKeySize()
        {
            // Zero means not yet computed. The value is cached for the process, and concurrent
            // first calls compute and store the same value.
            if (_recommendedKeySize == 0)
            {
                int keySize = GetMaxAsymmetricKeySize();
                // The result is capped so a platform maximum such as 16384 still yields 4096.
                if (keySize > 4096) { keySize = 4096; }
                _recommendedKeySize = keySize;
            }
            return _recommendedKeySize;
        }

        /// <summary>
        /// Gets the maximum key size that can be used for asymmetric (RSA) cryptography.
        /// </summary>
        /// <returns></returns>
        public static int GetMaxAsymmetricKeySize()
        {
            
            using (var rsa = new RSACryptoServiceProvider())
            {
                return rsa.LegalKeySizes.Max(s => s).MaxSize;
            }
        }
    }
}
