using System;

namespace Meltavex.Utilities.Cryptography
{
	/// <summary>
	/// One entry per recipient: the AES key wrapped by one RSA key, together with the thumbprint
	/// used to find the matching private key.
	/// </summary>
	[Serializable]
	public class CryptoKeyInfo
	{
		readonly string _thumbprint;
		readonly byte[] _key;

		public CryptoKeyInfo(string certificateThumbprint, byte[] encryptedKey)
		{
			this._thumbprint = certificateThumbprint;
			this._key = encryptedKey;
		}

		/// <summary>
		/// Certificate thumbprint for key decryption/signature checks
		/// </summary>
		public string Thumbprint { get { return _thumbprint; } }

		/// <summary>
		/// Encrypted key bytes
		/// </summary>
		public byte[] EncryptedKey { get { return _key; } }
	}
}
