/*
 * Serves security configuration through ISecuritySettings and ISecuritySettingsInternal. Most
 * values are read by name from the Settings table of a fresh MainSettingsContext and converted to
 * the requested type. Auto-login state and the tenant filter are delegated to SecuritySettings,
 * and the site code to CompanySettings. MFA state comes from a "Site Management/Security/MFA"
 * group, falling back to an older table entry. The static constructor creates the shared Current
 * instance, and the authenticating system ID is read lazily once per process.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Security;
using Meltavex.Configuration;
using Meltavex.Configuration.Data;
using Meltavex.Instrumentation;
using Meltavex.Remote.Client;
namespace Meltavex.Security
{
	public class SecuritySettingsProvider : ISecuritySettingsInternal, ISecuritySettings
	{
		/// <summary>
		/// Shared instance assigned in the static constructor; the constructor is internal, but
		/// this field is public and writable.
		/// </summary>
		public static ISecuritySettingsInternal Current;

		private static readonly Lazy<Guid> _SystemID;

		private static readonly Meltavex.Common.Configuration.Settings _SiteSettings;

		private const string _Setting_PasswordStorageFormat = "CurrentPasswordStorageFormat";

		private const string _Setting_PasswordLengthMin = "PasswordLengthMin";

		private const string _Setting_PasswordLengthMax = "PasswordLengthMax";

		private const string _Setting_PasswordRegEx = "PasswordStrengthRegularExpression";

		private const string _Setting_AuthenticationSystemID = "AuthenticationSystemID";

		private const string _Setting_PasswordRequirementsText = "PasswordRequirementsText";

		private const string _Setting_EncryptionKey = "EncryptionKey";

		private const string _Setting_EncryptionIV = "EncryptionIV";

		private const string _Setting_SiteCode = "SiteCode";

		private const string _Setting_SecondFactorAuthenticationState = "Second Factor Authentication State";

		int ISecuritySettings.GetMinimumPasswordLength()
		{
			return GetSecuritySetting<int>("PasswordLengthMin");
		}

		int ISecuritySettings.GetMaximumPasswordLength()
		{
			return GetSecuritySetting<int>("PasswordLengthMax");
		}

		string ISecuritySettings.GetPasswordStrengthRegularExpression()
		{
			return GetSecuritySetting<string>("PasswordStrengthRegularExpression");
		}

		string ISecuritySettings.GetPasswordRequirementsDescription()
		{
			return GetSecuritySetting<string>("PasswordRequirementsText");
		}

		string ISecuritySettings.GetSiteCode()
		{
			return Meltavex.Common.Configuration.CompanySettings.SiteCode;
		}

		Guid ISecuritySettings.GetAuthenticatingSystemID()
		{
			return _SystemID.Value;
		}

		PreAuthorizationInfo ISecuritySettings.GetPreAuthorizationInfo(string userOrMachineName, bool isMachine)
		{
			PreAuthorizationInfo preAuthorizationInfo = new PreAuthorizationInfo
			{
				AllowAutoLogin = false
			};
			// Enum.Parse is case-sensitive and throws if the stored status text is not a member
			// name.
			AutoLoginStates autoLoginState = (AutoLoginStates)Enum.Parse(typeof(AutoLoginStates), SecuritySettings.AutoLoginStatus);
			switch (autoLoginState)
			{
			case AutoLoginStates.Enabled:
				preAuthorizationInfo.AllowAutoLogin = true;
				break;
			case AutoLoginStates.Disabled:
				preAuthorizationInfo.AllowAutoLogin = false;
				break;
			// Any value other than Enabled, Disabled or UserBased keeps AllowAutoLogin false from
			// the initializer.
			default:
			{
				if (autoLoginState != AutoLoginStates.UserBased)
				{
					break;
				}
				string text = userOrMachineName;
				// Machine names are matched in braced form, so "HOST01" becomes "{HOST01}". A name
				// that already starts with a brace is left unchanged.
				if (isMachine && !userOrMachineName.StartsWith("{"))
				{
					text = $"{{{userOrMachineName}}}";
				}
				// Case-insensitive match against system accounts only. An unknown name denies
				// auto-login.
				UserInfo userInfo = ((IUserData)UserDataProvider.Current).GetSystemAccounts().FirstOrDefault((UserInfo userinfo) => string.Compare(userinfo.UserName, text, ignoreCase: true) == 0);
				if (userInfo != null)
				{
					preAuthorizationInfo.AllowAutoLogin = userInfo.AllowAutoLogin;
				}
				else
				{
					preAuthorizationInfo.AllowAutoLogin = false;
				}
				break;
			}
			}
			return preAuthorizationInfo;
		}

		AutoLoginStates ISecuritySettings.GetAutoLoginState()
		{
			return (AutoLoginStates)Enum.Parse(typeof(AutoLoginStates), SecuritySettings.AutoLoginStatus);
		}

		void ISecuritySettings.SetAutoLoginState(AutoLoginStates state)
		{
			SecuritySettings.AutoLoginStatus = state.ToString();
		}

		bool ISecuritySettings.ApplyTenantFilter
		{
			get
			{
				return SecuritySettings.ApplyTenantFilter;
			}
		}

		bool ISecuritySettings.GetApplyTenantFilter()
		{
			return SecuritySettings.ApplyTenantFilter;
		}

		SSOClientConfig[] ISecuritySettings.GetSSOConfigurations()
		{
			// Returns at most one configuration, and an empty array rather than null when none is
			// configured.
			if (Meltavex.Security.Configuration.SSOClientConfigurationProcessor.Current.Configuration != null)
			{
				return new SSOClientConfig[1] { Meltavex.Security.Configuration.SSOClientConfigurationProcessor.Current.Configuration };
			}
			return Array.Empty<SSOClientConfig>();
		}

		public T GetSecuritySetting<T>(string settingName)
		{
			return GetSecuritySettingHelper<T>(settingName);
		}

		public string EncryptionKey => GetSecuritySetting<string>("EncryptionKey");

		public string EncryptionIV => GetSecuritySetting<string>("EncryptionIV");

		public int PasswordStorageFormat => GetSecuritySetting<int>("CurrentPasswordStorageFormat");

		public int MfaState
		{
			get
			{
				// Default used when the MFA site setting is absent and no old entry exists.
				int num = 0;
				if (!_SiteSettings.Site.Exists("Second Factor Authentication State"))
				{
					// The old table name has no spaces. Its value only seeds the default, so an
					// existing site setting always wins. int.Parse throws if the old value is not
					// numeric.
					Setting oldSecuritySetting = GetOldSecuritySetting("SecondFactorAuthenticationState");
					if (oldSecuritySetting != null)
					{
						num = int.Parse(oldSecuritySetting.Value);
					}
				}
				return _SiteSettings.Site.GetInt("Second Factor Authentication State", num);
			}
		}

		internal SecuritySettingsProvider()
		{
		}

		static SecuritySettingsProvider()
		{
			Current = new SecuritySettingsProvider();
			_SiteSettings = new Meltavex.Common.Configuration.Settings("Site Management", "Security", "MFA");
			// The GUID is parsed on the first GetAuthenticatingSystemID call. Under Lazy's default
			// thread-safe mode a failure is cached and rethrown on later calls.
			_SystemID = new Lazy<Guid>(() => new Guid(GetSecuritySettingHelper<string>("AuthenticationSystemID")));
		}

		private static T GetSecuritySettingHelper<T>(string settingName)
		{
			try
			{
				Logging.Default.Verbose("Reading security setting", settingName);
				Type typeFromHandle = typeof(T);
				using MainSettingsContext mainSettingsContext = new MainSettingsContext();
				// Each call opens a new context. A missing setting yields null, which stays null
				// for string but fails conversion for int. Duplicate names make SingleOrDefault
				// throw. Every such failure is wrapped in ApplicationException naming the setting.
				return (T)ChangeType(mainSettingsContext.Settings.Where((Setting s) => s.Name == settingName).Select((Setting s) => s.Value).SingleOrDefault(), typeFromHandle);
			}
			catch (Exception innerException)
			{
				throw new ApplicationException($"The requested security setting ({settingName}) could not be determined.", innerException);
			}
		}

		private static Setting GetOldSecuritySetting(string settingName)
		{
			try
			{
				using MainSettingsContext mainSettingsContext = new MainSettingsContext();
				// Returns the whole row, or null if absent, so MfaState can tell "missing" apart
				// from a stored value.
				return mainSettingsContext.Settings.SingleOrDefault((Setting s) => s.Name == settingName);
			}
			catch (Exception innerException)
			{
				throw new ApplicationException("Error occurred while reading old setting (" + settingName + ")", innerException);
			}
		}

		private static object ChangeType(object value, Type conversionType)
		{
			if (conversionType == (Type)null)
			{
				throw new ArgumentNullException("conversionType");
			}
			// Convert.ChangeType rejects Nullable<T> targets. Null therefore stays null, and
			// anything else converts to the underlying type, so "8" for int? gives 8.
			if (conversionType.IsGenericType && conversionType.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
			{
				if (value == null)
				{
					return null;
				}
				conversionType = Nullable.GetUnderlyingType(conversionType);
			}
			return Convert.ChangeType(value, conversionType);
		}
	}
}
