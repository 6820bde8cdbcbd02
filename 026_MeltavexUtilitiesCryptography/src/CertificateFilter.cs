/*
 * Describes which certificate to look for: optional match fields plus store, purpose and format,
 * defaulting to the current user's personal (My) store.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Meltavex.Utilities.Cryptography {
	[Serializable]
	public class CertificateFilter {
		public string Subject { get; set; }
		public int? SerialNumber { get; set; }
		public string Thumbprint { get; set; }
		public DateTime? ValidOn { get; set; }
		public string DistinguishedName { get; set; }

		public StoreName StoreName { get; set; }
		public StoreLocation StoreLocation { get; set; }

		public CertificatePurpose CertificatePurpose { get; set; }
		public CertificateFormat CertificateFormat { get; set; }

		public CertificateFilter() : this(null) { }

		public CertificateFilter(string distinguishedName) {
			DistinguishedName = distinguishedName;
			StoreName = StoreName.My;
			StoreLocation = StoreLocation.CurrentUser;
		}

		/// <summary>
		/// True only for the current user's My store when DistinguishedName or Subject equals this
		/// site's encryption subject for now, so the answer can change when the year, or in rapid
		/// mode the week, rolls over.
		/// </summary>
		public bool IsCurrentSiteEncryptionFilter {
			get {
				bool currentSite = this.StoreLocation == StoreLocation.CurrentUser &&
					this.StoreName == StoreName.My &&
					(
						this.DistinguishedName == CertificateDistinguishedNameHelper.GetMySiteEncryptionCertSubjectName(DateTime.Now) ||
						this.Subject == CertificateDistinguishedNameHelper.GetMySiteEncryptionCertSubjectName(DateTime.Now)
					);

				return currentSite;
			}
		}
	}
}
