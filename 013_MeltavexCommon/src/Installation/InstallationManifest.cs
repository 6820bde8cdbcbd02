/*
 * Holds the XML-serializable record of an installation: its version, install time, product
 * manifests, registry and database settings, accounts and certificates. Static helpers turn it to
 * and from XML through XmlSerializer, using a file path or a stream. ToStatusReport builds a
 * smaller copy holding only status, version and per-product status. Status fields and their lock
 * come from the Manifest base class, and InstallStatusChangedUTC reads them under that lock.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using System;
using Meltavex.Common;

namespace Meltavex.Common.Installation
{
    [Serializable]
    public class InstallationManifest : Manifest
    {
        private string _version = null;
        private DateTime? _installTimeUTC = null;

        private List<ProductManifest> _productManifest = new List<ProductManifest>();
        private List<ManifestSetting> _settings = new List<ManifestSetting>();

        public InstallationManifest()
        {
        }

        public static InstallationManifest Deserialize(string filePath)
        {
            using (FileStream fs = File.OpenRead(filePath))
            {
                XmlSerializer ser = new XmlSerializer(typeof(InstallationManifest));
                return (InstallationManifest)ser.Deserialize(fs);
            }
        }

        /// <summary>
        /// Reads from the caller's current stream position and leaves the stream open; the caller
        /// still owns it.
        /// </summary>
        public static InstallationManifest Deserialize(Stream stream)
        {
            XmlSerializer ser = new XmlSerializer(typeof(InstallationManifest));
            return (InstallationManifest)ser.Deserialize(stream);
        }

        public static void Serialize(string filePath, InstallationManifest im)
        {
            // FileMode.Create replaces any existing file, so the whole manifest is rewritten each
            // time.
            using (FileStream fs = new FileStream(filePath, FileMode.Create))
            {
                XmlSerializer ser = new XmlSerializer(typeof(InstallationManifest));
                ser.Serialize(fs, im);
            }
        }

        public static Stream Serialize(InstallationManifest im)
        {
            var stream = new MemoryStream();
            XmlSerializer ser = new XmlSerializer(typeof(InstallationManifest));
            ser.Serialize(stream, im);
            // Rewinds to the start so the caller can read the XML at once; the caller must dispose
            // the returned MemoryStream.
            stream.Position = 0;
            return stream;
        }

        [Serializable]
        public class AccountInfo
        {
            public string Name { get; set; }
            public string Password { get; set; }
        }

        public AccountInfo[] Accounts;

        [Serializable]
        public class CertificateInfo
        {
            public StoreLocation TargetLocation { get; set; }

            public StoreName TargetName { get; set; }

            public byte[] RawCertificateData { get; set; }
        }

        /// <summary>
        /// The copy carries status, version and product status reports, but not settings, accounts
        /// or certificates; the lock keeps the status and change time consistent with each other
        /// while they are copied.
        /// </summary>
        public InstallationManifest ToStatusReport()
        {
            var copy = new InstallationManifest();
            lock (_statusLock)
            {
                copy.InstallStatus = this.InstallStatus;
                copy._installStatusChangedUTC = this._installStatusChangedUTC;
                copy._version = this._version;
                // Leaving the install time null makes InstallTimeUTC read as DateTime.MinValue on
                // the copy.
                copy._installTimeUTC = null;
                foreach (var productManifest in _productManifest)
                {
                    copy._productManifest.Add(productManifest.ToStatusReport());
                }
            }
            return copy;
        }

        public override DateTime InstallStatusChangedUTC
        {
            get
            {
                // While the install is not in a terminal state, the stored time moves forward to
                // the latest product change and is kept, so it never goes back. For example, with
                // a stored 10:00 and products at 10:05 and 10:02, it becomes 10:05.
                lock (_statusLock)
                {
                    if (_installStatus == InstallationStatus.Error ||
                        _installStatus == InstallationStatus.Installed)
                    {
                        // The installation is in a terminal state, 
                        // meaning this time should not change
                    }
                    else
                    {
                        foreach (var pm in _productManifest)
                        {
                            if (pm.InstallStatusChangedUTC > _installStatusChangedUTC)
                            {
                                _installStatusChangedUTC = pm.InstallStatusChangedUTC;
                            }
                        }
                    }
                }
                return _installStatusChangedUTC;
            }
        }

        /// <summary>
        /// XmlElement writes each product as a repeated ProductManifest element with no wrapping
        /// element.
        /// </summary>
        [XmlElement("ProductManifest")]
        public List<ProductManifest> ProductManifests
        {
            get { return _productManifest; }
            set { _productManifest = value; }
        }

        [XmlElement("installTime")]
        public DateTime InstallTimeUTC
        {
            // An unset time reads as DateTime.MinValue rather than throwing.
            get { return _installTimeUTC != null ? _installTimeUTC.GetValueOrDefault() : DateTime.MinValue; }
            set { _installTimeUTC = value; }
        }

        [XmlAttribute("version")]
        public string Version
        {
            get { return _version ?? "0.0.0.0"; }
            set { _version = value; }
        }

        /// <summary>
        /// Each item goes under Settings as a Registry or Database element according to its runtime
        /// type; each concrete type must be one of these two to serialize.
        /// </summary>
        [XmlArray("Settings")]
        [XmlArrayItem("Registry", typeof(RegistrySetting))]
        [XmlArrayItem("Database", typeof(DatabaseSetting))]
        public List<ManifestSetting> Settings
        {
            get { return _settings; }
            set { _settings = value; }
        }

        public CertificateInfo[] Certificates { get; set; }


    }
}
