using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using Meltavex.Common.Configuration;
using Meltavex.Common.Remoting;
using Meltavex.Configuration;
using Meltavex.Configuration.Data.Local;
using Meltavex.Data;
using Meltavex.Remote.Client.Wcf;
using Meltavex.Remoting.Server.Wcf;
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
            ConfigurationDb.Scalar(true, "DELETE FROM shared_local.configuration_receipts WHERE configuration_type::text LIKE @t || '%' OR configuration_type = 'Connect Points'", ("t", _tag));
            foreach (var table in new[] { "configuration_definitions", "configuration_retrieval", "configuration_receipts" })
                ConfigurationDb.Scalar(ConfigurationDb.UpstreamServers, true, $"DELETE FROM shared_local.{table} WHERE configuration_type::text LIKE @t || '%'", ("t", _tag));
            ConfigurationDb.DeleteRegistryProduct(_tag);
            ConfigurationDb.DeleteRegistryProduct(LowerProduct);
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

        // One poll of ConfigurationManager delivers the cached configurations to their processors with receipts: a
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

        // A caller that already holds the receipt of the current configuration is not sent it again.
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

        // Rules: a definition needs its name and type; a configuration cannot be cached without its definition (the store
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

        /// <summary>The product of the lower store's application domain (its representative assembly is this one), whose registry
        /// hint points at the upstream store; the upstream store's domain (product "Meltavex", no hint) has no store above it.</summary>
        private static readonly string LowerProduct = typeof(DistributionTests).Assembly.GetName().Name;

        private class Lower : ConfigurationStore
        {
            public static IConfigurationStore Upstream => ConnectToRemoteStore();
        }

        /// <summary>One side of the upstream round trip, each in its own application domain (the stores keep their state in statics).</summary>
        public class Side : MarshalByRefObject
        {
            public void HostUpstream(int port)
            {
                DbHelper.DefaultConnectionStringSource = ConfigurationDb.UpstreamServers;
                RemotingServer.HostObjectForRemoteAccess<IConfigurationStore, ConfigurationStore>("ConfigurationStore");
                RemotingServer.HostObjectForRemoteAccess<IConfigurationStore2, ConfigurationStore>("ConfigurationStore");
                RemotingServer.StartHost(port, false, null);
            }

            public void StopUpstream() => RemotingServer.StopHost();

            /// <summary>Runs the lower store and its ConfigurationManager; returns the receipt scope, then what the processor received.</summary>
            public string[] RunLower(int port, string type, Guid configurationUID, Guid systemId)
            {
                ConfigurationDb.UseTestServers();
                Settings.RepresentativeAssembly = typeof(Side).Assembly;
                Remote.Client.RemotingHelper.Current.UseWcf();
                ConnectPointSettings.SetConnectPoint(Settings.ProductName, new ConnectPoint("127.0.0.1", port));
                ConnectPointManager.SetProductConnectionTester(Settings.ProductName, new Tester());
                var definition = new ConfigurationDefinition(type, type, "<Greeting><Text ParameterName=\"Text\">none</Text></Greeting>", "test definition", "tests");
                Lower.Upstream.Save(definition); // a store keeps the definitions it is given; this one goes up through its upstream connection

                IConfigurationStore lower = new Lower();
                var filter = new ConfigurationFilter { Product = Settings.ProductName, Application = ApplicationSettings.ApplicationName };
                filter.ConfigurationReceipts[type] = null;
                Assert.Null(Assert.Single(lower.GetConfiguration(filter))); // first request: starts the definition sync, makes the type synced
                var wait = DateTime.UtcNow.AddSeconds(30);
                while (lower.GetConfigurationDefinitions(new ConfigurationDefinitionFilter { DefinitionName = type }).Length == 0 && DateTime.UtcNow < wait)
                    Thread.Sleep(100);
                lower.Save(new Config(configurationUID, definition, systemId, Settings.ProductName, ApplicationSettings.ApplicationName, DateTime.UtcNow, null, null)
                    { Parameters = new Dictionary<string, string> { { "Text", "hello" } } });

                var processor = new Processor { ConfigurationType = type };
                ConfigurationManager.Add(processor);
                ConfigurationManager.Start(lower, true);
                ConfigurationManager.Stop();
                return new[] { Settings.ProductName + ApplicationSettings.ApplicationName }.Concat(processor.Values).ToArray();
            }
        }

        // Upstream: a definition and a configuration saved through a lower store reach the upstream store (this code's
        // ConfigurationStore, hosted with RemotingServer; with no store above it, it keeps the configuration); the lower store's
        // definition and configuration syncs bring them down, its ConfigurationManager applies the configuration, and the
        // acknowledgement is recorded upstream as the receipt of the lower product and application.
        [Fact]
        public void UpstreamStore_ReceivesSavesAnswersSyncsAndRecordsAcknowledgement()
        {
            int port = Remoting.WcfHost.FreePort();
            var type = _tag + " Upstream";
            var configurationUID = Guid.NewGuid();
            var systemId = Guid.Parse((string)ConfigurationDb.Scalar(false, "SELECT value::text FROM shared.settings WHERE name = 'AuthenticationSystemID'"));
            var upstreamDomain = AppDomain.CreateDomain("upstream", null, AppDomain.CurrentDomain.SetupInformation);
            var lowerDomain = AppDomain.CreateDomain("lower", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                var upstream = (Side)upstreamDomain.CreateInstanceAndUnwrap(typeof(Side).Assembly.FullName, typeof(Side).FullName);
                upstream.HostUpstream(port);
                try
                {
                    var lower = (Side)lowerDomain.CreateInstanceAndUnwrap(typeof(Side).Assembly.FullName, typeof(Side).FullName);
                    var result = lower.RunLower(port, type, configurationUID, systemId);

                    Assert.Equal("<Greeting><Text ParameterName=\"Text\">hello</Text></Greeting>", Assert.Single(result.Skip(1)));
                    Assert.True((bool)ConfigurationDb.Scalar(ConfigurationDb.UpstreamServers, true,
                        "SELECT is_edit_local FROM shared_local.configurations WHERE configuration_id = @id", ("id", configurationUID)));
                    Assert.Equal(configurationUID, ConfigurationDb.Scalar(ConfigurationDb.UpstreamServers, true,
                        "SELECT configuration_uid FROM shared_local.configuration_receipts WHERE configuration_type = @t AND scope = @s", ("t", type), ("s", result[0])));
                }
                finally
                {
                    upstream.StopUpstream();
                }
            }
            finally
            {
                AppDomain.Unload(lowerDomain);
                AppDomain.Unload(upstreamDomain);
            }
        }
    }
}
