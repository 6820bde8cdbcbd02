/*
 * Builds the default settings stores, each a RegistrySettings keyed by company, product, major
 * version, application and edition. Machine, Site and Ubiquitous all open under the local-machine
 * hive and User under the current-user hive. Both interface overloads forward to one private
 * method.
 */
using Microsoft.Win32;
using System;

namespace Meltavex.Common.Configuration
{
	public class DefaultSettingsStoreFactory : ISettingsStoreFactory
	{
		private static Settings.ISettingsStore GetStore(Settings.StoreType storeType, string company, string product, Version productVersion, string application, string edition, string userName)
		{
			string version = productVersion != null ? string.Format("{0}.x", productVersion.Major) : null;

			switch (storeType)
			{
				case Settings.StoreType.Machine:
					return new Settings.RegistrySettings(Registry.LocalMachine, company, product, version, application, edition);
				case Settings.StoreType.Site:
					return new Settings.RegistrySettings(Registry.LocalMachine, company, product, version, application, edition);
				case Settings.StoreType.Ubiquitous:
					return new Settings.RegistrySettings(Registry.LocalMachine, company, product, version, application, edition);
				case Settings.StoreType.User:
					return new Settings.RegistrySettings(Registry.CurrentUser, company, product, version, application, edition);
				default:
					// Reached by the All and Roaming store types.
					throw new NotImplementedException();
			}
		}

		Settings.ISettingsStore ISettingsStoreFactory.GetStore(Settings.StoreType storeType, string company, string product, Version productVersion, string application, string edition, string userName)
		{
			return GetStore(storeType, company, product, productVersion, application, edition, userName);
		}

		Settings.ISettingsStore ISettingsStoreFactory.GetStore(Settings.StoreType storeType, string company, string product, Version productVersion, string application, string edition)
		{
			return GetStore(storeType, company, product, productVersion, application, edition, null);
		}
	}
}
