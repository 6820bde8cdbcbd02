/*
 * Returns a store for each store type: Machine, User, Site and Roaming get a database store with
 * no registry attached, and All and Ubiquitous get an in-memory store. Other types throw
 * NotImplementedException.
 */
using Meltavex.Common.Configuration;
using static Meltavex.Common.Configuration.Settings;
using System;
using System.Transactions;

namespace Meltavex.Configuration
{
    public class TestSettingsStoreFactory : ISettingsStoreFactory
    {
        /// <summary>
        /// Database stores made here get no OldSettings, so no registry migration takes place. Only
        /// All (and Ubiquitous) is kept in memory.
        /// </summary>
        private static ISettingsStore GetStore(StoreType storeType, string company, string product, Version productVersion, string application, string edition, string userName)
        {
            string version = (productVersion != null) ? $"{productVersion.Major}.x" : null;

            ISettingsStore settingsStore;
            switch (storeType)
            {
                case StoreType.Machine:
                case StoreType.User:
                case StoreType.Site:
                case StoreType.Roaming:
                    settingsStore = new DatabaseSettingsStore(storeType, company, product, application, edition, userName);
                    break;
                case StoreType.All:
                case StoreType.Ubiquitous:
                    // Each call creates a new, empty in-memory store, so values set on one
                    // instance are not visible through another obtained later.
                    settingsStore = new TestSettingsStore(storeType, company, product, application, edition, userName);
                    break;
                default:
                    throw new NotImplementedException();
            }

            return settingsStore;
        }

        ISettingsStore ISettingsStoreFactory.GetStore(StoreType storeType, string company, string product, Version productVersion, string application, string edition, string userName)
        {
            return GetStore(storeType, company, product, productVersion, application, edition, userName);
        }

        ISettingsStore ISettingsStoreFactory.GetStore(StoreType storeType, string company, string product, Version productVersion, string application, string edition)
        {
            // A null user name is filled in by the store constructors only for Machine and
            // Roaming.
            return GetStore(storeType, company, product, productVersion, application, edition, null);
        }
    }
}
