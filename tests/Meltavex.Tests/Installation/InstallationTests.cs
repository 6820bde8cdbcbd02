using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Xml;
using Meltavex.Common.Configuration;
using Meltavex.Common.Installation;
using Xunit;

namespace Meltavex.Tests.Installation
{
    /// <summary> A plug-in of this test assembly, found and run by PlugInManager. </summary>
    public class RecordingPlugIn : PlugInBase
    {
        public static readonly List<string> Calls = new List<string>();

        protected override void Install(string productName, string productVersion, string packageName)
        {
            Calls.Add("install " + productName + " " + productVersion + " " + packageName);
            Notify(NotificationEventArgs.NotificationTypes.Verbose, "installed " + packageName);
        }

        protected override void UnInstall(string productName, string productVersion, string packageName) => Calls.Add("uninstall " + packageName);
    }

    public class InstallationTests
    {
        static InstallationManifest Manifest()
        {
            var package = new PackageManifest { Name = "Server", ConnectionString = "Host=db", Editions = { "Standard" } };
            package.Indicators.Add(new FileIndicator { Name = "Meltavex.exe", Version = "7.2" });
            package.Indicators.Add(new OneOfIndicator { Indicators = { new RegistryIndicator { Path = @"HKLM\Software\Meltavex", Value = "InstallPath" }, new FileIndicator { Name = "old.exe" } } });
            package.Settings.Add(new RegistrySetting { Path = @"HKLM\Software\Meltavex", Value = "1", Type = "DWord" });
            package.Settings.Add(new DatabaseSetting { DB = "meltavex", Table = "settings", Name = "Mode", Value = "5" });
            package.InstallationDependencies = new[] { new Dependency { Product = "TELBEVEX", Package = "Server", MinimumVersion = new Version(7, 1) } };
            package.InstallStatus = InstallationStatus.Installed;
            var product = new ProductManifest { Name = "Site Management", Version = "7.2.0.15", InstallTimeUTC = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc) };
            product.PackageManifests.Add(package);
            var manifest = new InstallationManifest { Version = "7.2" };
            manifest.ProductManifests.Add(product);
            return manifest;
        }

        static InstallationManifest RoundTrip(InstallationManifest manifest)
        {
            using (var stream = InstallationManifest.Serialize(manifest))
            {
                stream.Position = 0;
                return InstallationManifest.Deserialize(stream);
            }
        }

        // An installation manifest (product > package: indicators incl. nested OneOf, settings, dependencies) is written
        // and read back as XML; its status report keeps names and statuses and drops the package contents.
        [Fact]
        public void ManifestRoundTripsAsXmlAndReportsStatus()
        {
            var product = RoundTrip(Manifest()).ProductManifests.Single();
            var package = product.PackageManifests.Single();

            Assert.Equal(("Site Management", "7.2.0.15"), (product.Name, product.Version));
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), product.InstallTimeUTC);
            Assert.Equal(("Server", "Host=db", "Standard"), (package.Name, package.ConnectionString, package.Editions.Single()));
            Assert.Equal(InstallationStatus.Installed, package.InstallStatus);
            var oneOf = Assert.IsType<OneOfIndicator>(package.Indicators[1]);
            Assert.Equal("InstallPath", Assert.IsType<RegistryIndicator>(oneOf.Indicators[0]).Value);
            Assert.Equal("old.exe", Assert.IsType<FileIndicator>(oneOf.Indicators[1]).Name);
            Assert.Equal("5", Assert.IsType<DatabaseSetting>(package.Settings[1]).Value);
            Assert.Equal(new Version(7, 1), package.InstallationDependencies.Single().MinimumVersion);

            var report = RoundTrip(Manifest().ToStatusReport()).ProductManifests.Single();
            Assert.Equal(DateTime.MinValue, report.InstallTimeUTC);
            Assert.Equal(InstallationStatus.Installed, report.PackageManifests.Single().InstallStatus);
            Assert.Empty(report.PackageManifests.Single().Indicators);
        }

        // A product without a name cannot be written (the name is the required attribute), though it can be reported.
        [Fact]
        public void ProductWithoutANameIsNotWritten()
        {
            var manifest = new InstallationManifest();
            manifest.ProductManifests.Add(new ProductManifest { Version = "1.0" });

            var error = Assert.Throws<InvalidOperationException>(() => InstallationManifest.Serialize(manifest).Dispose());
            Assert.Contains("name", error.GetBaseException().Message);
            Assert.Single(manifest.ToStatusReport().ProductManifests);
        }

        // Plug-in install: the plug-ins of an assembly are found and run with their notifications passed on; an assembly
        // without any is refused.
        [Fact]
        public void PlugInsOfAnAssemblyInstall()
        {
            var representative = Settings.RepresentativeAssembly;
            try
            {
                var manager = new PlugInManager { PlugInAssembly = typeof(RecordingPlugIn).Assembly.Location };
                var messages = new List<string>();
                manager.Notify += (sender, e) => messages.Add(e.Message);
                RecordingPlugIn.Calls.Clear();

                manager.Install("Site Management", "7.2", "Server");

                Assert.Equal(new[] { "install Site Management 7.2 Server" }, RecordingPlugIn.Calls);
                Assert.Contains("installed Server", messages);
                Assert.Throws<NotSupportedException>(() => new PlugInManager { PlugInAssembly = typeof(Assert).Assembly.Location });
            }
            finally
            {
                if (representative != null)
                    Settings.RepresentativeAssembly = representative;
            }
        }

        // On Mono the machine identifier takes the registry SID (no Active Directory, no Windows user SID), is signed
        // with the machine's key and validates; one whose public key or a signed field was changed in transmission does not.
        [Fact]
        public void MachineIdentifierIsSignedAndAChangedKeyOrFieldFailsValidation()
        {
            var id = MachineIdentifier.GetIdentifier();
            Assert.StartsWith("S-1-5-21-", id.SecurityID);
            Assert.Equal(Environment.MachineName, id.ComputerName);
            id.ValidateIdentifier();

            var serializer = new DataContractSerializer(typeof(MachineIdentifier));
            var xml = new StringWriter();
            using (var writer = XmlWriter.Create(xml))
                serializer.WriteObject(writer, id);
            var document = new XmlDocument();
            document.LoadXml(xml.ToString());
            var renamed = (XmlDocument)document.Clone();
            renamed.GetElementsByTagName("_computerName")[0].InnerText = "OTHER-HOST";
            using (var other = new RSACryptoServiceProvider(1024))
                document.GetElementsByTagName("_publicKey")[0].InnerText = other.ToXmlString(false);
            foreach (var changed in new[] { document, renamed })
            {
                var altered = (MachineIdentifier)serializer.ReadObject(new XmlNodeReader(changed));
                Assert.Equal(id.SecurityID, altered.SecurityID);
                Assert.Equal("Could not validate identifier.", Assert.Throws<Exception>(() => altered.ValidateIdentifier()).Message);
            }
        }
    }
}
