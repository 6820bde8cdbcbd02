/*
 * Creates a Settings.ISettingsStore for a store type and a company, product, version, application
 * and edition; one overload also takes a user name.
 */
using System;

namespace Meltavex.Common.Configuration
{
    public interface ISettingsStoreFactory
    {
        Settings.ISettingsStore GetStore(Settings.StoreType storeType, string company, string product, Version productVersion, string application, string edition, string userName);

        Settings.ISettingsStore GetStore(Settings.StoreType storeType, string company, string product, Version productVersion, string application, string edition);
    }
}
