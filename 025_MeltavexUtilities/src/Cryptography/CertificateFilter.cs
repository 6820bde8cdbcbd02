using System;
using System.Security.Cryptography.X509Certificates;

namespace Meltavex.Utilities.Cryptography
{
	/// <summary>
	/// [Serializable] so filters can be passed across serialization boundaries; Subject,
	/// DistinguishedName, Thumbprint and SerialNumber are the search criteria FindLocalCertificate
	/// uses.
	/// </summary>
	[Serializable]
	public class CertificateFilter
	{
		/// <summary>
		/// Display Name / FriendlyName
		/// </summary>
		public string Subject { get; set; }
		
		/// <summary>
		/// Unique X509 Certificate Renewal Cycle identifier (https://technet.microsoft.com/en-us/library/aa995764(v=exchg.65).aspx)
		/// </summary>
		public int? SerialNumber { get; set; }
		
		/// <summary>
		/// Uniue Hash value of the public certificate, for the detail implementation see X509::ComputeHash method
		/// </summary>
		/// <remarks>
		/// Looks something like: 9e 90 16 1b ac a6 81 59 fe 9c d9 f6 10 6a 28 bd a0 07 0b
		/// Probably the most important of the filter criteria, although maybe a bit of pain to generate for use
		/// </remarks>
		public string Thumbprint { get; set; }
		
		/// <summary>
		/// Unique X509 Certificate Field; more meaningful to humans than the certificate itself (
		/// https://en.wikipedia.org/wiki/Digital_certificate)
		/// Example: "E=someone@example.com, CN=Someone Rich, OU=someegroup, O=Certs R Us Inc, L=Apple Valley, S=Minnesota, C=US"
		/// </summary>
		public string DistinguishedName { get; set; }
		
		/// <summary>
		/// StoreName as used by X509 Certification Process (https://msdn.microsoft.com/en-us/library/system.security.cryptography.x509certificates.storename(v=vs.110).aspx)
		/// </summary>
		public StoreName StoreName { get; set; }
		
		/// <summary>
		/// StoreLocation as used by X509 Certification Process (https://msdn.microsoft.com/en-us/library/system.security.cryptography.x509certificates.storelocation(v=vs.110).aspx)
		/// </summary>
		public StoreLocation StoreLocation { get; set; }
		
		/// <summary>
		/// Captures the purpose of a certificate for our use
		/// </summary>
		public CertificatePurpose CertificatePurpose { get; set; }

		/// <summary>
		/// Neither CertificatePurpose nor CertificateFormat is read by FindLocalCertificate.
		/// </summary>
		public CertificateFormat CertificateFormat { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="CertificateFilter"/> class.
		/// </summary>
		public CertificateFilter() : this(null) { }

		/// <summary>
		/// Defaults to CurrentUser\My; the named filters in CryptoHelper override these where
		/// needed.
		/// </summary>
		public CertificateFilter(string distinguishedName)
		{
			this.DistinguishedName = distinguishedName;
			this.StoreName = StoreName.My;
			this.StoreLocation = StoreLocation.CurrentUser;
		}
	}
}
