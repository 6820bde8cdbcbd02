/*
 * Holds a product's install description: its packages, registry and database settings and XML
 * attributes such as name and version. The static methods read and write it with XmlSerializer to
 * a file or stream. InstallStatusChangedUTC combines its own timestamp with those of its packages,
 * and ToStatusReport builds a reduced copy for reporting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Meltavex.Common.Installation;

namespace Meltavex.Common.Installation
{
    [Serializable]
    public class ProductManifest : Manifest
    {
        private List<PackageManifest> _packageManifests = new List<PackageManifest>();
        private List<ManifestSetting> _settings = new List<ManifestSetting>();
        private string _installPath = "";
        private string _name;
        private bool _uninstall;
        private string _version;
        private DateTime? _installTimeUTC = null;
        private bool _ensureServiceUserExists;
        private string _minimumTelbevexVersion;

        /// <summary>
        /// Reads a serialized ProductManifest XmlDocument from a file
        /// </summary>
        public static ProductManifest Deserialize(string filePath)
        {
            // The using block closes the file even when deserialization throws on malformed XML.
            using (FileStream fileStream = File.OpenRead(filePath))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(ProductManifest));
                return (ProductManifest) serializer.Deserialize(fileStream);
            }
        }

        /// <summary>
        /// Reads a serialized ProductManifest XmlDocument from a stream
        /// </summary>
        public static ProductManifest Deserialize(Stream stream)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ProductManifest));
            return (ProductManifest) serializer.Deserialize(stream);
        }

        /// <summary>
        /// Serializes this.ProductManifest to a file
        /// </summary>
        public static void Serialize(string filePath, ProductManifest pm)
        {
            // FileMode.Create truncates an existing file, so the old manifest is fully replaced
            // rather than partly overwritten.
            using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(ProductManifest));
                serializer.Serialize(fileStream, pm);
            }
        }

        public static void Serialize(string filePath, ProductManifest pm, bool packageNamesOnly)
        {
            // Zero is called on the packages of pm itself, so the caller's object stays changed
            // after the file is written.
            if (packageNamesOnly)
            {
                foreach (PackageManifest m in pm.PackageManifests)
                {
                    m.Zero();
                }
            }
            using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(ProductManifest));
                serializer.Serialize(fileStream, pm);
            }
        }

        public static Stream Serialize(ProductManifest pm)
        {
            // The caller owns and must dispose the returned stream.
            MemoryStream stream = new MemoryStream();

            XmlSerializer serializer = new XmlSerializer(typeof(ProductManifest));
            serializer.Serialize(stream, pm);
            // Serializing leaves the position at the end, so it is reset to 0 to let the caller
            // read the XML from the start.
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Each item's element name, Registry or Database, selects the ManifestSetting subclass
        /// used when reading and writing.
        /// </summary>
        [XmlArray("Settings")]
        [XmlArrayItem("Registry", typeof (RegistrySetting))]
        [XmlArrayItem("Database", typeof (DatabaseSetting))]
        public List<ManifestSetting> Settings
        {
            get { return _settings; }
            set { _settings = value; }
        }

        public override DateTime InstallStatusChangedUTC
        {
            get
            {
                // The getter also writes the stored timestamp, raising it to the newest package
                // timestamp under the shared lock, so it never moves backwards; e.g. stored 10:00
                // with packages at 09:00 and 11:00 becomes 11:00 and stays there.
                lock (_statusLock)
                {
                    foreach (PackageManifest pm in _packageManifests)
                    {
                        if (pm.InstallStatusChangedUTC > _installStatusChangedUTC)
                            _installStatusChangedUTC = pm.InstallStatusChangedUTC;
                    }
                    return _installStatusChangedUTC;
                }
            }
        }

        [XmlElement("installTime")]
        public DateTime InstallTimeUTC
        {
            get {
                var installTimeUTC = _installTimeUTC;
                // An unset time reads as DateTime.MinValue, which is what a status report from
                // ToStatusReport returns.
                return installTimeUTC == null ? DateTime.MinValue : installTimeUTC.GetValueOrDefault();
            }
            set
            {
                _installTimeUTC = value;
            }
        }

        [XmlElement("PackageManifest")]
        public List<PackageManifest> PackageManifests
        {
            get { return _packageManifests; }
            set { _packageManifests = value; }
        }

        /// <summary>
        /// The install path for the product. This is now obsolete, as the install path should
        /// be determined from the product name.
        /// </summary>
#pragma warning disable 1591

        [XmlAttribute("installPath")]
        [Obsolete("Install paths should be determined by product name", false)]
        public string InstallPath
        {
            get { return _installPath; }
            set { _installPath = value; }
        }

        [XmlAttribute("name")]
        public string Name
        {
            get
            {
                // The name is required, so reading it throws when the XML had no name attribute;
                // ToStatusReport copies the field directly and so does not throw.
                if (_name == null)
                    throw new Exception("Product \"name\" was not specified.  Name is required a required attribute.");
                return _name;
            }
            set { _name = value; }
        }

        [XmlAttribute("uninstall")]
        public bool Uninstall
        {
            get { return _uninstall; }
            set { _uninstall = value; }
        }

        [XmlAttribute("ensureServiceUserExists")]
        public bool EnsureServiceUserExists
        {
            get { return _ensureServiceUserExists; }
            set { _ensureServiceUserExists = value; }

        }

        [XmlAttribute("version")]
        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }

        [XmlElement("minimumTelbevexVersion")]
        public string MinimumTelbevexVersion
        {
            get { return _minimumTelbevexVersion; }
            set { _minimumTelbevexVersion = value; }
        }

        /// <summary>
        /// Nullable, so a manifest that never set it can be told apart from an explicit false.
        /// </summary>
        public bool? IsIsolated { get; set; }

#pragma warning restore 1591

        /// <summary>
        /// Builds a reduced copy for status reporting. Settings, MinimumTelbevexVersion and IsIsolated
        /// keep their defaults, and each package is replaced by its own status report.
        /// </summary>
        public ProductManifest ToStatusReport()
        {
            var pm = new ProductManifest();
            pm.InstallStatus = this._installStatus;
            // Fields are copied directly instead of through properties, so the copy does not run
            // the package roll-up in InstallStatusChangedUTC or the throw in Name.
            pm._installStatusChangedUTC = this._installStatusChangedUTC;
            pm._version = this._version;
            pm._name = this._name;
            pm._installPath = this._installPath;
            pm._uninstall = this._uninstall;
            pm._ensureServiceUserExists = this._ensureServiceUserExists;
            foreach (PackageManifest m in _packageManifests)
            {
                // Each package adds its own reduced report rather than a reference to the
                // original, so the report shares no package objects with this manifest.
                pm._packageManifests.Add(m.ToStatusReport());
            }
            pm._installTimeUTC = null;
            return pm;
        }
    }
}
