/*
 * Exposes two site-level values from the "Security" settings group: the auto-login status text
 * (default "Enabled") and the tenant filter flag (default false). The static constructor registers
 * the class with Settings.Install before either property is first read.
 */
using Meltavex.Common.Configuration;
namespace Meltavex.Security
{
	public class SecuritySettings
	{
		private static readonly Settings _Settings = new Settings("Security");

		public static string AutoLoginStatus
		{
			get
			{
				return _Settings.Site.GetString("Auto-login status", "Enabled");
			}
			set
			{
				_Settings.Site.SetString("Auto-login status", value);
			}
		}

		public static bool ApplyTenantFilter
		{
			get
			{
				return _Settings.Site.GetBool("Apply Tenant Filter", defaultValue: false);
			}
			set
			{
				_Settings.Site.SetBool("Apply Tenant Filter", value);
			}
		}

		static SecuritySettings()
		{
			Settings.Install(typeof(SecuritySettings));
		}
	}
}
