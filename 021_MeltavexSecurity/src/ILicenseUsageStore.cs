using System.ServiceModel;
namespace Meltavex.Security
{
	/// <summary>
	/// Provides methods to store license usage information.
	/// </summary>
	[ServiceContract]
	public interface ILicenseUsageStore
	{
		/// <summary>
		/// The bool result reports whether the usage record was stored. Callers should check it,
		/// because a false result is not raised as an exception.
		/// </summary>
		[OperationContract]
		bool AddLicenseUsageData(LicenseUsage licenseUsageData);


	}
}
