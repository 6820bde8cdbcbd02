namespace Meltavex.Data
{
	/// <summary>
	/// A client certificate used for database connections.
	/// </summary>
	public interface ICertificateSource
	{
		bool CertificateExists();
	}
}
