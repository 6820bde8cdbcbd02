using System;
using System.Security.Cryptography;

namespace Meltavex.Utilities.Cryptography
{
	/// <summary>
	/// Keeps an RSA key pair in a named CSP key container. The container name ends in a number that
	/// goes up each time the current container cannot be opened.
	/// </summary>
	public class CryptoKeyManager
	{
		const string CspContainerName = "MeltavexAccountManager";
		/// <summary>
		/// Static and shared by all instances, so one instance moving to the next container changes
		/// the key name for every later caller in the process.
		/// </summary>
		static int Suffix = 1;

		CspParameters csp;

		/// <summary>
		/// returns a CspParameters
		/// </summary>
		/// <returns>The key container parameters for the current suffix.</returns>
		CspParameters GetCsp()
		{
			// Cached per instance; ResetSuffix clears it so the next call builds the parameters
			// for the new suffix.
			if (csp == null)
			{
				string containerName = String.Format("{0}{1}", CspContainerName, Suffix);
				csp = new CspParameters();
				csp.KeyContainerName = containerName;
			}
			return csp;
		}

		void ResetSuffix()
		{
			Suffix++;
			csp = null;
		}

		/// <summary>
		/// Return an encoded public key
		/// </summary>
		/// <returns>The encoded public key.</returns>
		public string GetPublicKey()
		{
			return this.GetKey(false);
		}

		/// <summary>
		/// Return an encoded private key
		/// </summary>
		/// <returns>The encoded private key.</returns>
		public string GetPrivateKey()
		{
			return this.GetKey(true);
		}

		public string GetValidCurrentKeyName()
		{
			// Cause a Key Pair to be generated, as necessary
			this.GetKey(true);
			// Read after GetKey, so the name reflects any suffix increments made while finding a
			// usable container.
			return GetCsp().KeyContainerName;
		}

		/// <summary>
		/// Get the encoded private or public key
		/// </summary>
		/// <param name="isPrivate">Set to false to retrieve the public key</param>
		/// <returns>The encoded key.</returns>
		string GetKey(bool isPrivate)
		{
			while (true)
			{
				try
				{
					CspParameters csp = GetCsp();
					// The constructor opens the named container or creates a new key pair of the
					// given size in it.
					using (var rsa = new RSACryptoServiceProvider(Encryption.GetRecommendedAsymmetricKeySize(), csp))
					{
						string encodedKey = rsa.ToXmlString(isPrivate);
						return encodedKey;
					}
				}
				catch (Exception ex)
				{
					// The suffix is recorded on the exception, but the exception itself is dropped
					// and the loop moves to the next container.
					ex.Data["Suffix"] = Suffix.ToString();
					ResetSuffix();
				}
				// Checked after a reset, so at most about 1000 suffixes are tried before this
				// throw ends the loop.
				if (Suffix > 1000)
				{
					throw new Exception("There are more than 1000 versions of the account manager key pair. Old versions will need to be cleaned up before we can continue.");
				}
			}
		}
	}
}
