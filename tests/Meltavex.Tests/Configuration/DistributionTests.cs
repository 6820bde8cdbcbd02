using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Meltavex.Common.Configuration;
using Meltavex.Common.Remoting;
using Meltavex.Configuration;
using Meltavex.Configuration.Data.Local;
using Npgsql;
using Xunit;
using ConnectPoint = Meltavex.Remote.Client.ConnectPoint;
using Config = Meltavex.Common.Configuration.Configuration;

namespace Meltavex.Tests.Configuration
{
    /// <summary>
    /// The site's configuration cache (ConfigurationStore over the local database) serving the ConfigurationManager client of this
    /// process. Definitions go in through the store; a configuration row goes in as the store's upstream sync saves it.
    /// </summary>
    public class DistributionTests : IDisposable
    {
        private readonly string _tag = "Cfg Tests " + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly IConfigurationStore _store = new ConfigurationStore();

        public DistributionTests() => ConfigurationDb.UseTestServers();

        public void Dispose()
        {
            ConfigurationDb.Scalar(true, "DELETE FROM shared_local.configuration_definitions WHERE definition_name::text LIKE @t || '%'", ("t", _tag));
            ConfigurationDb.Scalar(true, "DELETE FROM shared_local.configuration_retrieval WHERE configuration_type::text LIKE @t || '%' OR configuration_type = 'Connect Points'", ("t", _tag));
            ConfigurationDb.DeleteRegistryProduct(_tag);
        }

        /// <summary>Defines a type through the store and caches one configuration of it for this process's product and application.</summary>
        private Config Cache(string type, string contents, Dictionary<string, string> parameters)
        {
            _store.Save(new ConfigurationDefinition(_tag + " " + type, type, contents, "test definition", "tests"));
            var systemId = Guid.Parse((string)ConfigurationDb.Scalar(false, "SELECT value::text FROM shared.settings WHERE name = 'AuthenticationSystemID'"));
            var config = new Config(Guid.NewGuid(), new ConfigurationDefinition(_tag + " " + type, type, contents, null, null), systemId,
                Settings.ProductName, ApplicationSettings.ApplicationName, DateTime.UtcNow, null, null) { Parameters = parameters };
            using (var ctx = new LocalConfigurationContext())
                ctx.ConfigurationInsertOrUpdateAsync(config.ConfigurationUID, config.Definition.Name, type, config.Application, config.Product,
                    systemId, config.GetParameterData(), false, null, config.UpdatedUTC).GetAwaiter().GetResult();
            return config;
        }

        private class Processor : IConfigurationProcessor
        {
            public string ConfigurationType { get; set; }
            public readonly List<string> Values = new List<string>();
            public void Process(Config configuration) => Values.Add(configuration.GetValueAsString());
            public void RevertToDefault() { }
        }

        private class Tester : IConnectPointTester
        {
            public readonly List<int> Tested = new List<int>();
            public void Test(ConnectPoint connectPoint)
            {
                Tested.Add(connectPoint.Port);
                if (connectPoint.Port == 1) throw new ApplicationException("point 1 is down");
            }
        }

        // C3 + C5: one poll of ConfigurationManager delivers the cached configurations to their processors with receipts: a
        // value type (parameters resolved into the definition) and "Connect Points", which the ConnectPointManager applies;
        // its points are then tested in order, the failing one skipped, and the next one preferred.
        // Start works once per process: no other test, nor a host started in the test process (examples/SecurityHost's Start), may call it.
        [Fact]
        public void Manager_ReceivesConfigurationsWithReceipts_ConnectPointsPreferred()
        {
            var tester = new Tester();
            ConnectPointManager.SetProductConnectionTester(_tag, tester);
            var type = _tag + " Greeting";
            var greeting = Cache(type, "<Greeting><Text ParameterName=\"Text\">none</Text></Greeting>", new Dictionary<string, string> { { "Text", "hello" } });
            var points = ConnectPointManager.ConnectPointsToString(new[] { new ConnectPoint("127.0.0.1", 1), new ConnectPoint("127.0.0.1", 2) });
            var connectPoints = Cache("Connect Points", "<ConnectPoints/>", new Dictionary<string, string> { { _tag, points } });
            var processor = new Processor { ConfigurationType = type };
            var errors = new List<Exception>();
            EventHandler<ConfigurationManager.ConfigurationErrorArgs> onError = (sender, e) => errors.Add(e.Exception);
            ConfigurationManager.ConfigurationError += onError;
            ConfigurationManager.Add(processor);
            try
            {
                ConfigurationManager.Start(new ConfigurationStore(), true);

                Assert.True(errors.Count == 0, string.Join("\n", errors));
                Assert.Equal("<Greeting><Text ParameterName=\"Text\">hello</Text></Greeting>", Assert.Single(processor.Values));
                var receipts = ConfigurationManager.GetCurrentConfigurationReceipts().Where(r => r != null).Select(r => r.ConfigurationUID);
                Assert.Contains(greeting.ConfigurationUID, receipts);
                Assert.Contains(connectPoints.ConfigurationUID, receipts);
                Assert.Contains(type, _store.GetConfigurationTypes(null, Settings.ProductName, ApplicationSettings.ApplicationName));

                Assert.Equal(2, ConnectPointManager.GetPreferredConnectPoint(_tag).Port);
                Assert.Equal(new[] { 1, 2 }, tester.Tested);
            }
            finally
            {
                ConfigurationManager.Stop();
                ConfigurationManager.Remove(processor);
                ConfigurationManager.ConfigurationError -= onError;
            }
        }

        // C3: a caller that already holds the receipt of the current configuration is not sent it again.
        [Fact]
        public void Store_SkipsConfigurationTheCallerHoldsTheReceiptOf()
        {
            var type = _tag + " Receipt";
            var config = Cache(type, "<Value/>", new Dictionary<string, string>());
            ConfigurationFilter Filter(ConfigurationReceipt receipt)
            {
                var filter = new ConfigurationFilter { Product = Settings.ProductName, Application = ApplicationSettings.ApplicationName };
                filter.ConfigurationReceipts[type] = receipt;
                return filter;
            }

            var served = Assert.Single(_store.GetConfiguration(Filter(null)));
            Assert.Equal(config.ConfigurationUID, served.ConfigurationUID);
            Assert.Single(_store.GetConfiguration(Filter(new ConfigurationReceipt(served.UpdatedUTC.Value.AddDays(-1), config.ConfigurationUID))));
            Assert.Empty(_store.GetConfiguration(Filter(served.CreateReceipt())));
        }

        // C3 rules: a definition needs its name and type; a configuration cannot be cached without its definition (the store
        // relies on that failure to wake its definition sync); only this site's configurations may be saved upstream.
        [Fact]
        public void Store_RefusesIncompleteDefinitionsOrphansAndForeignConfigurations()
        {
            Assert.Throws<InvalidConstraintException>(() => _store.Save(new ConfigurationDefinition("", _tag, "<x/>", null, null)));
            using (var ctx = new LocalConfigurationContext())
            {
                var orphan = Assert.Throws<PostgresException>(() => ctx.ConfigurationInsertOrUpdateAsync(Guid.NewGuid(), _tag + " none", _tag,
                    "App", "Product", null, null, false, null, DateTime.UtcNow).GetAwaiter().GetResult());
                Assert.Equal("23503", orphan.SqlState);
            }
            Assert.Throws<NotSupportedException>(() => _store.Save(new Config()));
            Assert.Throws<NotSupportedException>(() => _store.Save(new Config { SystemID = Guid.NewGuid() }));
        }
    }
}
