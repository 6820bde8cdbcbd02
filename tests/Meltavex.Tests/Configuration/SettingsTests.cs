using System;
using System.Linq;
using Meltavex.Common.Configuration;
using Meltavex.Configuration;
using Meltavex.Configuration.Data;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Meltavex.Tests.Configuration
{
    public class SettingsTests : IDisposable
    {
        private readonly string _product = "Cfg Tests " + Guid.NewGuid().ToString("N").Substring(0, 8);

        public void Dispose()
        {
            ConfigurationDb.DeleteRegistryProduct(_product);
            foreach (var local in new[] { false, true })
                ConfigurationDb.Scalar(local, $"DELETE FROM {(local ? "shared_local" : "shared")}.settings WHERE name::text LIKE '%' || @p || '%'", ("p", _product));
        }

        // Registry: typed values round-trip in the machine key; a newer version's key falls back to the previous version's value.
        [Fact]
        public void RegistryStore_RoundTripsAndFallsBackToPreviousVersion()
        {
            var v1 = new Settings(_product, new Version(1, 0), null, null).Machine;
            v1.SetLong("Big", 5000000000L);
            v1.SetBool("Flag", true);
            v1.SetString("Greeting", "hello");
            Assert.Equal(5000000000L, v1.GetLong("Big", 0));
            Assert.True(v1.GetBool("Flag", false));

            var v2 = new Settings(_product, new Version(2, 0), null, null).Ubiquitous;
            Assert.False(v2.Exists("Greeting"));
            Assert.Equal("hello", v2.GetString("Greeting", "none"));
            Assert.True(v2.Exists("Greeting"));
            v2.DeleteSetting("Greeting");
            Assert.False(v2.Exists("Greeting"));
        }

        // Database: the stores Settings gets from the factory settings.config names (here asked for directly, as a
        // settings.config beside the test host would switch every test to it). Site values live in shared.settings under the area name; a registry
        // value is moved into the database and, once the row is there, deleted; a Machine value moves over from the local
        // database; Ubiquitous stays in the registry.
        [Fact]
        public void DatabaseStore_RoundTripsAndMigratesOlderValues()
        {
            ConfigurationDb.UseTestServers();
            var registry = new Settings(_product, new Version(1, 0), null, null).Machine;
            registry.SetString("Old", "from registry");
            ConfigurationDb.Scalar(true, "INSERT INTO shared_local.settings (name, value) VALUES (@n, 'from local')",
                ("n", $@"{Environment.MachineName}\MeltaVex\{_product}\Local"));

            ISettingsStoreFactory factory = new DatabaseSettingsStoreFactory();
            Settings.ISettingsStore Store(Settings.StoreType type) => factory.GetStore(type, Settings.CompanyName, _product, new Version(1, 0), null, null);
            var site = Store(Settings.StoreType.Site);
            site.SetLong("Big", 5000000000L);
            Assert.Equal(5000000000L, site.GetLong("Big", 0));
            using (var context = new MainSettingsContext()) // EF Core's async path (needs stubs/System.Threading.Tasks.Extensions on Mono)
                Assert.Equal("5000000000", Assert.Single(context.Settings.Where(s => s.Name == $@"All\MeltaVex\{_product}\Big").ToListAsync().GetAwaiter().GetResult()).Value);

            Assert.Equal("from registry", site.GetString("Old", "none"));
            Assert.True(registry.Exists("Old"));
            Assert.Equal("from registry", site.GetString("Old", "none"));
            Assert.False(registry.Exists("Old"));

            Assert.Equal("from local", Store(Settings.StoreType.Machine).GetString("Local", "none"));
            Assert.Equal("from local", ConfigurationDb.Scalar(false, "SELECT value::text FROM shared.settings WHERE name = @n", ("n", $@"{Environment.MachineName}\MeltaVex\{_product}\Local")));

            Assert.IsType<Settings.RegistrySettings>(Store(Settings.StoreType.Ubiquitous));
            site.DeleteSetting("Big");
            Assert.False(site.Exists("Big"));
        }
    }
}
