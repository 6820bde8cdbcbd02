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
	public static class CryptoHelper
	{
		/// <summary>
		/// A group of common certificate filters that may be used to retrieve specific certificates from local stores.
		/// </summary>
		public static class NamedFilters
		{
			/// <summary>
			/// Returns a named certificate filter to find the current year encryption certificate.
			/// </summary>
			/// <returns>The named certificate filter for the current year encryption certificate.</returns>
			public static CertificateFilter GetTelbevexEncryptionCertificateFilter()
			{
				// DateTime.Now is local time, so around New Year the year, and with it the
				// certificate chosen, follows the machine's clock and time zone.
				return GetTelbevexEncryptionCertificateFilter(DateTime.Now);
			}

			/// <summary>
			/// Returns a named certificate filter to find the encryption certificate for a specific date.
			/// </summary>
			/// <param name="forDate">The date for the encryption certificate.</param>
			/// <returns>The named certificate filter for the specified encryption certificate.</returns>
			public static CertificateFilter GetTelbevexEncryptionCertificateFilter(DateTime forDate)
			{
				// Only the year changes the subject, so every date within one calendar year
				// resolves to the same certificate.
				string distinguishedName = String.Format("TELBEVEX {0} Encryption Certificate", forDate.Year);

				var filter = new CertificateFilter
				{
					Subject = distinguishedName,
					StoreName = StoreName.TrustedPeople,
					StoreLocation = StoreLocation.LocalMachine
				};

				return filter;
			}

			/// <summary>
			/// Returns a named certificate filter to find the current user's certificate (encryption, signing, whichever).
			/// </summary>
			/// <returns>The named certificate filter for the current user certificate.</returns>
			public static CertificateFilter GetCurrentUserCertificateFilter()
			{
				string distinguishedName = CertificateDistinguishedNameHelper.GetMyClientCertificateSubjectName();
				var filter = new CertificateFilter
				{
					DistinguishedName = distinguishedName,
					StoreLocation = StoreLocation.CurrentUser,
					StoreName = StoreName.My
				};

				return filter;
			}

			/// <summary>
			/// Returns a named certificate filter to find the encryption certificate for the site of this machine.
			/// </summary>
			/// <returns>The named certificate filter for the specified site's encryption certificate.</returns>
			public static CertificateFilter GetSiteEncryptionCertificateFilter()
			{
				return GetSiteEncryptionCertificateFilter(Common.Configuration.CompanySettings.SiteCode, DateTime.Now);
			}

			/// <summary>
			/// Returns a named certificate filter to find the encryption certificate for a site.
			/// If querying on the local site, also searches My store.
			/// </summary>
			/// <param name="siteCode">Site code for the site to get certificate.</param>
			/// <param name="forDate">The date for the encryption certificate.</param>
			/// <returns>The named certificate filter for the specified site's encryption certificate.</returns>
			public static CertificateFilter GetSiteEncryptionCertificateFilter(string siteCode, DateTime forDate)
			{
				// The local site's certificate is searched in the user's My store, since that is
				// where its private key lives; any other site's is looked up in TrustedPeople,
				// which needs only the public key.
				StoreName storeName = siteCode == Common.Configuration.CompanySettings.SiteCode ? StoreName.My : StoreName.TrustedPeople;
				string distinguishedName = CertificateDistinguishedNameHelper.GetSiteEncryptionCertSubjectName(siteCode, forDate.Year);

				var filter = new CertificateFilter
				{
					DistinguishedName = distinguishedName,
					StoreLocation = StoreLocation.CurrentUser,
					StoreName = storeName
				};

				return filter;
			}
			
			/// <summary>
			/// Returns a named certificate filter to find PACS Recovery Certificate. This certificate is shared amongst all PACS
			/// instances who should be able to encrypt something to Meltavex's public key and be able to send it to Meltavex
			/// for decryption. Meltavex Support uses this certificate to decrypt such PACS-key-encrypted data.
			/// </summary>
			/// <returns>The named certificate filter for the PACS Recovery Certificate.</returns>
			public static CertificateFilter GetRecoveryCertificateFilter()
			{
				var filter = new CertificateFilter
				{
					DistinguishedName = CertificateDistinguishedNameHelper.GetRecoveryCertSubjectName(),
					StoreLocation = StoreLocation.LocalMachine,
					StoreName = StoreName.TrustedPeople
				};

				return filter;
			}
		}

		/// <summary>
		/// Caches only success: once true it stays true for the process, but a false result is
		/// retried on every call.
		/// </summary>
		private static bool pkiReady;

		/// <summary>
		/// Returns whether or not PKI has been installed and detectably set up on the client
		/// machine for supporting PKI encryption scenarios within Meltavex software.
		/// </summary>
		/// <returns><c>true</c> if PKI is ready.</returns>
		public static bool IsPkiReady()
		{
			if (pkiReady)
			{
				return true;
			}

			try
			{
				var filter = NamedFilters.GetCurrentUserCertificateFilter();
				var cert = FindLocalCertificate(filter);
				// A missing certificate and a failed store lookup both leave pkiReady false, so
				// callers cannot tell them apart.
				pkiReady = cert != null;
			}
			// It either worked or it didn't. We don't need to handle the failure.
			catch (Exception) {}

			return pkiReady;
		}

		/// <summary>
		/// Returns a <see cref="X509Certificate2"/> based on the criteria supplied by <see cref="filter"/>,
		/// if found. If multiple certificates are found with the given criteria, the most capable certificate
		/// (e.g., certificate that can be chained to a CA, is currently valid, and has stronger signature, etc)
		/// is returned.
		/// </summary>
		/// <remarks>
		/// We prefer some criteria over others:
		/// -First, the certificate is valid (NotBefore &lt;= Now &lt;= NotAfter, and Verify returns true);
		/// -Then the certificate has the most recent NotBefore date;
		/// </remarks>
		/// <param name="filter">The filter to determine which cert to be found.</param>
		/// <returns>The best matching certificate, or <c>null</c> if none was found.</returns>
		/// <exception cref="System.NotSupportedException">At least one filter criteria is required.</exception>
		public static X509Certificate2 FindLocalCertificate(CertificateFilter filter)
		{
			// Set by each criterion that is applied; if none is set the method throws after the
			// searches rather than returning the whole store.
			bool specifiedCriteria = false;

			var store = new X509Store(filter.StoreName, filter.StoreLocation);
			// Read-only is enough, since nothing is added to or removed from the store; the
			// finally block closes it on every path, including the throw below.
			store.Open(OpenFlags.ReadOnly);
			try
			{
				X509Certificate2Collection certCollection = store.Certificates;

				// Remarks: Technically, the next two searches are redundant. However,
				// when providing all 4 criteria (Subject, SerialNum, Thumbprint, DistinguishedName),
				// a subtle, yet difficult to track, bug exhibits itself many times and these extra
				// filters prevent the problem. The issue is actually a failed string comparison that isn't
				// exact, which makes the X509Store.Find* functions return 0 results.

				// Serial Number
				if (filter.SerialNumber != null)
				{
					specifiedCriteria = true;
					// The serial number is rendered in the spaced hex form the store expects; see
					// SerialNumberToString.
					certCollection = certCollection.Find(X509FindType.FindBySerialNumber, SerialNumberToString(filter.SerialNumber.Value), false);
				}

				//Thumbprint
				if (!String.IsNullOrWhiteSpace(filter.Thumbprint))
				{
					specifiedCriteria = true;

					// Correction: Strings with thumbprints may not be the same case,
					// so we can't use X509FindType.FindByThumbprint. We need a custom collection
					// to capture our cases where the thumbprint is found, ignoring the case though.
					var heapCollection = new X509Certificate2Collection();
					foreach (var certificate in certCollection)
					{
						// Matches by case-insensitive string comparison; a thumbprint written with
						// spaces or separators will not match.
						if (certificate.Thumbprint.Equals(filter.Thumbprint, StringComparison.InvariantCultureIgnoreCase))
						{
							heapCollection.Add(certificate);
						}
					}
					certCollection = heapCollection;
				}

				// Distinguished Name
				if (!String.IsNullOrWhiteSpace(filter.DistinguishedName))
				{
					specifiedCriteria = true;
					// Each Find narrows the result of the step before, so the criteria combine as
					// AND in the order serial, thumbprint, distinguished name, subject.
					certCollection = certCollection.Find(X509FindType.FindBySubjectDistinguishedName, filter.DistinguishedName, false);
				}

				// Subject
				if (!String.IsNullOrWhiteSpace(filter.Subject))
				{
					specifiedCriteria = true;
					// FindBySubjectName is a substring match on the subject, so a short subject
					// can match several certificates.
					var nameResults = certCollection.Find(X509FindType.FindBySubjectName, filter.Subject, false);
					if (nameResults.Count > 0)
					{
						// Only when the subject search finds something does it replace the
						// collection; an empty result falls through to the distinguished-name
						// retry below.
						certCollection = nameResults;
					}
					else
					{
						// Two weird cases go on here.
						// 1) Perhaps DistinguishedName = "CN=XYZ,O=Meltavex,OU=123-98789" when this is really a cert with the
						//    given subject. We see this sometimes and need to additionally check based on the
						//    subject string if it starts with CN= and is actually a distinguished name.
						// 2) The DistinguishedName property doesn't return something like CN=XYZ,O=Meltavex,OU=123-121234,...

						certCollection = (String.IsNullOrWhiteSpace(filter.DistinguishedName) &&
						                  filter.Subject.Contains("CN=") &&
						                  filter.Subject.Contains("O=Meltavex"))
						                 	? certCollection.Find(X509FindType.FindBySubjectDistinguishedName, filter.Subject, false)
						                 	: nameResults;
					}
				}

				// Checked after the searches, so a filter with no criteria still opens the store
				// before it is rejected.
				if (!specifiedCriteria)
				{
					throw new NotSupportedException("At least one filter criteria is required.");
				}

				// We found nothing worthwhile
				if (certCollection.Count < 1)
				{
					return null;
				}

				// We got a single result
				if (certCollection.Count == 1)
				{
					return certCollection[0];
				}

				// Alright, we've got multiple here. Remember, find routines through the collection on the X509Store provide an
				// X509Certificate2Collection which is just List<X509Certificate2>, which means finding results is fun. Sometimes we
				// need to use a combination of "valid" and x.NotBefore to give us a better "best" result.

				// Preferably: Certificates verified as "valid"
				var validCertsList = new List<X509Certificate2>();
				var invalidCertsList = new List<X509Certificate2>();
				foreach (var certificate in certCollection)
				{
					// Verify() builds and checks the chain, which may reach revocation servers, so
					// this loop can be slow when there are many candidates.
					if (certificate.Verify() && certificate.NotBefore < DateTime.Now && certificate.NotAfter > DateTime.Now)
					{
						validCertsList.Add(certificate);
					}
					else
					{
						invalidCertsList.Add(certificate);
					}
				}

				if (validCertsList.Any())
				{
					// Among fully valid certificates the newest NotBefore wins, which favours a
					// renewal over the certificate it replaced.
					return validCertsList.OrderByDescending(x => x.NotBefore).First();
				}

				// Alright, no valid certificates. First try to find one that at least verifies
				validCertsList.AddRange(invalidCertsList.Where(x => x.Verify()));

				if (validCertsList.Any())
				{
					// Descending on the absolute distance from now picks the certificate whose
					// NotBefore is furthest from now, in past or future, not the closest.
					return validCertsList.OrderByDescending(x => Math.Abs((x.NotBefore - DateTime.Now).TotalDays)).First();
				}

				// Then try to find one that is within its validity period
				validCertsList.AddRange(invalidCertsList.Where(x => x.NotBefore < DateTime.Now && x.NotAfter > DateTime.Now));

				// Reached only when no certificate verifies, so this list holds only unverified
				// certificates that are within their dates.
				if (validCertsList.Any())
				{
					return validCertsList.OrderByDescending(x => x.NotBefore).First();
				}
				// Certificates that neither verify nor fall within their dates are never returned,
				// even when they are the only matches.
				return null;
			}
			finally
			{
				store.Close();
			}
		}

		/// <summary>
		/// Internally used to convert the cert serial number from int to the cert store string representation.
		/// </summary>
		/// <remarks>
		/// Each byte is written as two hex digits preceded by a space; leading zero bytes are dropped and
		/// the leading space is trimmed.
		/// </remarks>
		/// <param name="serialNumber">The serial number to transform.</param>
		/// <returns>The transformed serial number to the format required.</returns>
		public static string SerialNumberToString(int serialNumber)
		{
			// Windows cert store stores serial# in hex as <space> x x<space> x x
			// (2 hex digits followed by space then 2 more hex digits) and then
			// removes all preceding <space> 00 00
			string certSerialNumber = String.Format("{0}", serialNumber.ToString("X10").Trim());
			// Example: 0x1A2B gives "000000001A2B", and with leading "00" pairs dropped the result
			// is "1A 2B". A value of 0 drops every pair and returns an empty string.
			StringBuilder formattedSerialNumber = new StringBuilder();
			char[] charArray = new char[2];
			for (int i = 0; i < certSerialNumber.Length; i++)
			{
				// Odd positions close a pair of hex digits; nothing is written until both digits
				// of a pair have been read.
				int space = i % 2;
				charArray[i % 2] = certSerialNumber[i];
				if (space == 1)
				{
					// Zero pairs are skipped only until the first non-zero pair is written, so
					// zero pairs inside the number are kept.
					if (formattedSerialNumber.Length > 0 || charArray[0] != '0' || charArray[1] != '0')
					{
						formattedSerialNumber.Append(' ');
						formattedSerialNumber.Append(charArray);
					}
				}
			}
			return formattedSerialNumber.ToString().TrimStart();
		}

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
			data = SignedBytes.SignBytes(data, signingCertificateManager, cryptoKeyName).Serialize();
			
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
