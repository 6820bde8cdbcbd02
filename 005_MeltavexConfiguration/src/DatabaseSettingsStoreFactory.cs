/*
 * Builds the ISettingsStore for a store type. Machine, User, Site and Roaming get a database store
 * with a registry store attached for older values, while All and Ubiquitous get a plain registry
 * store. Only the registry stores receive the product version, reduced to its major number.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using Meltavex.Common.Configuration;
using static Meltavex.Common.Configuration.Settings;

namespace Meltavex.Configuration
{
    public class DatabaseSettingsStoreFactory : ISettingsStoreFactory
    {
        /// <summary>
        /// Machine, User (and Site, site-wide) and Roaming get a database store that pulls older values from the
        /// registry. All (and Ubiquitous) gets a registry-only store with no database and no migration.
        /// </summary>
        private static ISettingsStore GetStore(StoreType storeType, string company, string product, Version productVersion, string application, string edition, string userName)
        {
            Trace.WriteLine($"Getting Settings.ISettingsStore FROM GetStore using StoreType: {storeType}   Company: {company}   Product: {product}   Application: {application}  Edition: {edition}   UserName: {userName}");

            // Only the major number is kept, so version 3.2.1 becomes 3.x and every minor release
            // passes the same text; a null version gives null.
            string version = (productVersion != null) ? $"{productVersion.Major}.x" : null;

            ISettingsStore settingsStore;
            ISettingsStore oldSettings = null;

            switch (storeType)
            {
                case StoreType.Machine:
                    // Machine, User and Site all take their older values from the local machine
                    // hive; only Roaming uses the current user hive.
                    oldSettings = new RegistrySettings(Registry.LocalMachine, company, product, version, application, edition);

                    settingsStore = new DatabaseSettingsStore(storeType, company, product, application, edition, userName)
                    {
                        OldSettings = (RegistrySettings)oldSettings
                    };

                    break;

                case StoreType.User:
                case StoreType.Site:
                    oldSettings = new RegistrySettings(Registry.LocalMachine, company, product, version, application, edition);

                    settingsStore = new DatabaseSettingsStore(storeType, company, product, application, edition, userName)
                    {
                        OldSettings = (RegistrySettings)oldSettings
                    };

                    break;

                case StoreType.All:
                case StoreType.Ubiquitous:
                    // Here the registry store is returned itself, so reads and writes never touch
                    // the database and nothing is migrated.
                    settingsStore = new RegistrySettings(Registry.LocalMachine, company, product, version, application, edition);
                    break;

                case StoreType.Roaming:
                    oldSettings = new RegistrySettings(Registry.CurrentUser, company, product, version, application, edition);
                    settingsStore = new DatabaseSettingsStore(storeType, company, product, application, edition, userName)
                    {
                        OldSettings = (RegistrySettings)oldSettings
                    };
                    break;

                default:
                    // Any other store type throws NotImplementedException.
                    throw new NotImplementedException();
            }

            return settingsStore;
        }

        ISettingsStore ISettingsStoreFactory.GetStore(StoreType storeType, string company, string product, Version productVersion, string application, string edition, string userName)
        {
            return GetStore(storeType, company, product, productVersion, application, edition, userName);
        }

        /// <summary>
        /// The overload without a user name passes null, which the database store replaces with the
        /// machine name for Machine or the current user name for Roaming.
        /// </summary>
        ISettingsStore ISettingsStoreFactory.GetStore(StoreType storeType, string company, string product, Version productVersion, string application, string edition)
        {
            return GetStore(storeType, company, product, productVersion, application, edition, null);
        }
    }
}
