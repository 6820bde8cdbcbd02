/*
 * Holds the limits shared by the encryption code: the 512-byte check prefix and an AES key size
 * computed once from the platform's legal sizes.
 */
using System.Linq;
using System.Security.Cryptography;

namespace Meltavex.Utilities.Cryptography {
	public static class CryptographySettings {
		internal static int MaxCheckValueSize {
			get { return 512; }
		}

		public static int AesKeySize {
			get { return DefaultAesEncryptionKeySize; }
		}

		private static int _defaultKeySize;
		public static int DefaultAesEncryptionKeySize {
			get {
				if (_defaultKeySize == 0) {
					using (Aes aes = Aes.Create()) {
						// Example: legal sizes topping out at 256 give 256; a maximum of 512 with
						// step 64 would drop through 448, 384 and 320 to 256. Zero marks a value
						// not yet computed.
						_defaultKeySize = aes.LegalKeySizes.Select(k => k.MaxSize).Max();
						if (_defaultKeySize > 256) {
							KeySizes keySizes = aes.LegalKeySizes.First(k => k.MaxSize == _defaultKeySize);
							while (_defaultKeySize > 256) {
								_defaultKeySize -= keySizes.SkipSize;
							}
						}
					}
				}
				return _defaultKeySize;
			}
		}

		[System.Obsolete("Use CryptoHelper", true)]
		public static IEncryptionProvider GetEncryptionHelper() {
			return new AesProvider(AesKeySize);
		}
	}
}
