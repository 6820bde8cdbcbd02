using System;
using System.Data;
using Meltavex.Common.Configuration;
using Meltavex.Configuration;
using Npgsql;
using Xunit;
using ToolConfiguration = Meltavex.Common.Configuration.ToolConfiguration;

namespace Meltavex.Tests.Configuration
{
    public class ToolConfigurationTests : IDisposable
    {
        private readonly string _product = "Cfg Tests " + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly IToolConfigurationStore _store = new ToolConfigurationStore();

        public ToolConfigurationTests()
        {
            ConfigurationDb.UseTestServers();
            ConfigurationDb.Scalar(false, "INSERT INTO shared.products (product_name, short_name) VALUES (@p, 'CT')", ("p", _product));
        }

        public void Dispose() => ConfigurationDb.Scalar(false, "DELETE FROM shared.products WHERE product_name = @p", ("p", _product));

        private ToolConfiguration Tool(string name, string location, bool writeToFile) =>
            new ToolConfiguration(name, "a viewer", 0, 1, _product, "{0}", "a=b", "/tmp/x", "xml", location, writeToFile, false);

        // A product's tool configurations are added, replaced by name, read and removed.
        [Fact]
        public void ToolConfigurations_AreAddedReadReplacedAndRemoved()
        {
            _store.UpdateToolConfigurations(Tool("Viewer", "/opt/a", true), _product);
            _store.UpdateToolConfigurations(Tool("Report", "/opt/r", false), _product);
            _store.UpdateToolConfigurations(Tool("Viewer", "/opt/b", false), _product);

            Assert.Equal(2, _store.GetToolConfigurations(_product).Length);
            var viewer = Assert.Single(_store.GetToolConfigurationsByName(_product, "Viewer"));
            Assert.Equal(("/opt/b", false, 0, 1, "a=b"), (viewer.Location, viewer.WriteToFile, viewer.ToolType, viewer.PermissionType, viewer.AppMappings));

            _store.RemoveToolConfiguration(_product, "Viewer");
            Assert.Equal("Report", Assert.Single(_store.GetToolConfigurations(_product)).DisplayName);
        }

        // Rules: a tool needs a display name, and belongs to a product the site knows.
        [Fact]
        public void ToolConfigurations_WithoutNameOrKnownProduct_AreRefused()
        {
            Assert.Throws<InvalidConstraintException>(() => _store.UpdateToolConfigurations(Tool("", "/opt/a", true), _product));
            var unknown = new ToolConfiguration("Viewer", null, 1, 1, _product + " none", null, null, null, null, null, false, false);
            Assert.Equal("23503", Assert.Throws<PostgresException>(() => _store.UpdateToolConfigurations(unknown, unknown.ProductName)).SqlState);
        }
    }
}
