using System;
using System.Data;
using Meltavex.Common.Configuration;
using Meltavex.Data;
using Meltavex.Data.Npgsql;
using Npgsql;
using Xunit;

namespace Meltavex.Tests.Configuration
{
    public class ConnectionStringTests : IDisposable
    {
        private static readonly string[] Names = { "Connection String", "Isolated Connection String" };
        private readonly Settings.ISettingsStore _product = ProductSettings.Current.Ubiquitous;
        private readonly string[] _saved;
        private readonly string _connectionString =
            $"Host=127.0.0.1;Port={TenantHelper.GetDefaultPortForService("Database", "Main")};Database=meltavex;Unicode=True;User Id=postgres;Password={ConfigurationDb.Password}";

        public ConnectionStringTests() => _saved = Array.ConvertAll(Names, n => _product.Exists(n) ? _product.GetString(n, null) : null);

        /// <summary>Puts the product's connection settings back and drops the cached strings (the setter clears ProductSettings' cache).</summary>
        public void Dispose()
        {
            ProductSettings.Current.ConnectionString = _connectionString;
            for (int i = 0; i < Names.Length; i++)
            {
                if (_saved[i] == null) _product.DeleteSetting(Names[i]);
                else _product.SetString(Names[i], _saved[i]);
            }
            DbHelper.DefaultConnectionStringSource = null;
        }

        // On an isolated server (the default) the process-wide source is built from the product's connection string
        // setting, a Devart-style string as the product stores it: the main database at its port, the local one at port + 1.
        [Fact]
        public void DefaultSource_FromProductSettings_ReachesMainAndLocal()
        {
            ProductSettings.Current.ConnectionString = _connectionString;
            _product.DeleteSetting("Isolated Connection String");
            DbHelper.DefaultConnectionStringSource = null;

            var source = DbHelper.DefaultConnectionStringSource;
            Assert.IsType<IsolatedConnectionStringSource>(source);
            Assert.Equal("5432", DbHelper.DefaultHelper.ExecuteScalar(source.GetConnectionString(false), CommandType.Text, "SELECT current_setting('port')"));
            Assert.Equal("5433", NpgsqlHelper.ExecuteScalar(source.GetConnectionString(true), CommandType.Text,
                "SELECT current_setting('port') WHERE to_regclass('shared_local.settings') IS NOT NULL"));
            Assert.Equal(5433, TenantHelper.GetDefaultPortForService("Database", "Local"));

            // The main and the isolated string are cached apart: reading one first does not answer the other.
            _product.SetString("Isolated Connection String", "Host=127.0.0.1;Port=5999;Database=meltavex;User Id=postgres");
            var settings = new ProductSettings(Settings.ProductName);
            Assert.Contains("5432", settings.ConnectionString);
            Assert.Contains("5999", settings.IsolatedConnectionString);
        }

        // The fixed source translates Devart keys, keeps the caller's options, puts the local database at port + 1 and asks
        // for SSL only from hosts that are not this machine.
        [Theory]
        [InlineData("127.0.0.1", SslMode.Disable)]
        [InlineData("192.0.2.10", SslMode.Prefer)]
        public void FixedSource_TranslatesOptionsAndChoosesSsl(string host, SslMode ssl)
        {
            var source = new NpgsqlFixedConnectionStringSource(host, 6000, "Unicode=True;User Id=someone;Password=secret;Max Pool Size=7;Transaction Scope Local=True");
            var main = new NpgsqlConnectionStringBuilder(source.GetConnectionString(false));
            var local = new NpgsqlConnectionStringBuilder(source.GetConnectionString(true));
            Assert.Equal((host, 6000, "someone", 7, "meltavex", ssl), (main.Host, main.Port, main.Username, main.MaxPoolSize, main.Database, main.SslMode));
            Assert.Equal(6001, local.Port);
        }
    }
}
