/*
 * Defines the XML form of an install package manifest and reads and writes it with XmlSerializer.
 * PackageManifest is the root: its static Deserialize and Serialize overloads move whole manifests
 * between files or streams, and its properties hold nested lists of files, settings, indicators,
 * prerequisites, dependencies and web sites, each described by a small class below. In the
 * polymorphic lists, the XML element name picks the concrete subclass, and OneOf elements nest
 * indicators or prerequisites recursively. Many getters return empty strings, a new empty object
 * or DateTime.MinValue for unset values, and bool defaults from field initializers or constructors
 * apply whenever an attribute is absent. ToStatusReport builds a slim copy for reporting, and Zero
 * clears most content in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.IO;

namespace Meltavex.Common.Installation
{
    /// <summary>
    /// Root element of a package manifest. It adds package content and install options to the
    /// install status fields it inherits from Manifest, and every public read/write property here
    /// becomes an XML attribute or element named by its attribute.
    /// </summary>
    [Serializable()]
    public class PackageManifest : Manifest
    {
        private Prerequisites _prerequisites;
        /// <summary>
        /// Unlike the other lists, this one starts null, so SystemRequirements returns null until
        /// it is set or deserialized from a SystemRequirements element.
        /// </summary>
        private List<SystemRequirement> _systemRequirements;
        private List<string> _editions = new List<string>();
        private List<Indicator> _indicators = new List<Indicator>();
        private List<ManifestSetting> _settings = new List<ManifestSetting>();
        private List<InstallFile> _preInstallFiles = new List<InstallFile>();
        private List<InstallFile> _files = new List<InstallFile>();
        private List<WebSite> _webSites = new List<WebSite>();
        private string _name;
        private string _installPath;
        private bool _uninstall;
        /// <summary>
        /// Nullable so that "never set" can be told apart from a real time internally, although the
        /// public property only ever exposes a plain DateTime.
        /// </summary>
        private DateTime? _installTimeUTC;
        private string _connectionString;
        /// <summary>
        /// Both dependency lists are readonly and exposed only as array copies, so their contents
        /// change through the matching property setter and never through a returned reference.
        /// </summary>
        private readonly List<Dependency> _preInstallDependencies = new List<Dependency>();
        private readonly List<Dependency> _installationDependencies = new List<Dependency>();

        /// <summary>
        /// Opens the file read-only and disposes it after parsing. A missing file throws from
        /// File.OpenRead, and malformed XML throws InvalidOperationException from the serializer.
        /// </summary>
        public static PackageManifest Deserialize(string filePath)
        {
            using (var fs = File.OpenRead(filePath))
            {
                var xs = new XmlSerializer(typeof(PackageManifest));
                return (PackageManifest)xs.Deserialize(fs);
            }
        }

        /// <summary>
        /// Reads from the stream's current position and leaves the stream open, so the caller keeps
        /// ownership and must dispose it.
        /// </summary>
        public static PackageManifest Deserialize(Stream stream)
        {
            var xs = new XmlSerializer(typeof(PackageManifest));
            return (PackageManifest)xs.Deserialize(stream);
        }

        /// <summary>
        /// FileMode.Create truncates an existing file, so an exception part way through
        /// serialization can leave a partial or empty manifest on disk.
        /// </summary>
        public static void Serialize(string filePath, PackageManifest pm)
        {
            using (var fs = new FileStream(filePath, FileMode.Create))
            {
                var xs = new XmlSerializer(typeof(PackageManifest));
                xs.Serialize(fs, pm);
            }
        }

        public static Stream Serialize(PackageManifest pm)
        {
            // The stream is returned to the caller without being disposed, rewound for reading.
            var ms = new MemoryStream(); 
            var xs = new XmlSerializer(typeof(PackageManifest));
            xs.Serialize(ms, pm);
            // Without this reset, reading the returned stream, for example with
            // Deserialize(Stream), would start at the end and find no XML.
            ms.Position = 0;
            return ms;
        }

        public string ConnectionString
        {
            get { return _connectionString; }
            set { _connectionString = value; }
        }

        /// <summary>
        /// The object initializer can set private and inherited fields of the new instance directly
        /// because it runs inside the class. Only the two inherited status fields, the name and the
        /// uninstall flag are copied. Every other list keeps its field initializer, so it
        /// serializes empty, and SystemRequirements stays null.
        /// </summary>
        public PackageManifest ToStatusReport()
        {
            var re = new PackageManifest
            {
                _installStatus = _installStatus,
                _installStatusChangedUTC = _installStatusChangedUTC,
                _name = _name,
                _uninstall = _uninstall,
            };

            // Because the property getter maps null to DateTime.MinValue, a serialized status
            // report still carries an installTime element holding MinValue.
            re._installTimeUTC = null;
            return re;
        }

        /// <summary>
        /// Clears the content lists and the install path in place. After this call, Indicators,
        /// WebSites, Settings, Files and Editions return null, so callers that iterate them must
        /// check for null. Prerequisites still yields an empty object through its getter.
        /// PreInstallFiles, SystemRequirements, both dependency lists, the name and the connection
        /// string keep their values. XmlSerializer omits null members, so a zeroed manifest
        /// serializes without those elements.
        /// </summary>
        public void Zero()
        {
            _indicators = null;
            _prerequisites = null;
            _webSites = null;
            _settings = null;
            _files = null;
            _editions = null;
            _installPath = null;
        }

        /// <summary>
        /// Serialized as an Editions wrapper that holds one Edition element per string.
        /// </summary>
        [XmlArray("Editions")]
        [XmlArrayItem("Edition")]
        public List<string> Editions
        {
            get
            {
                return _editions;
            }
            set
            {
                _editions = value;
            }
        }

        /// <summary>
        /// Declared as a non-nullable DateTime, so serialization always writes installTime, using
        /// DateTime.MinValue when no time was set. Deserializing installTime stores that value,
        /// even MinValue, as a real time.
        /// </summary>
        [XmlElement("installTime")]
        public DateTime InstallTimeUTC
        {
            get { return _installTimeUTC ?? DateTime.MinValue; }
            set { _installTimeUTC = value; }
        }

        /// <summary>
        /// Inside the Indicators wrapper, the child element name decides the concrete type: File
        /// becomes FileIndicator, Registry becomes RegistryIndicator, and OneOf becomes
        /// OneOfIndicator.
        /// </summary>
        [XmlArray("Indicators")]
        [XmlArrayItem("File", typeof(FileIndicator))]
        [XmlArrayItem("Registry", typeof(RegistryIndicator))]
        [XmlArrayItem("OneOf", typeof(OneOfIndicator))]
        public List<Indicator> Indicators
        {
            get
            {
                return _indicators;
            }
            set
            {
                _indicators = value;
            }
        }

        [XmlElement("Prerequisites")]
        public Prerequisites Prerequisites
        {
            // When no prerequisites were set, this returns a new empty Prerequisites each time and
            // does not store it in the field, so changes made to that returned object are not kept
            // on the manifest.
            get
            {
                return _prerequisites ?? new Prerequisites();
            }
            set
            {
                _prerequisites = value;
            }
        }

        [XmlArray("SystemRequirements")]
        [XmlArrayItem("SystemRequirement")]
        public List<SystemRequirement> SystemRequirements
        {
            get
            {
                return _systemRequirements;
            }
            set
            {
                _systemRequirements = value;
            }
        }

        /// <summary>
        /// Settings is polymorphic in the same way as Indicators: a Registry child becomes
        /// RegistrySetting and a Database child becomes DatabaseSetting.
        /// </summary>
        [XmlArray("Settings")]
        [XmlArrayItem("Registry", typeof(RegistrySetting))]
        [XmlArrayItem("Database", typeof(DatabaseSetting))]
        public List<ManifestSetting> Settings
        {
            get
            {
                return _settings;
            }
            set
            {
                _settings = value;
            }
        }

        [XmlArray("PreInstallFiles")]
        [XmlArrayItem("File")]
        public List<InstallFile> PreInstallFiles
        {
            get
            {
                return _preInstallFiles;
            }
            set
            {
                _preInstallFiles = value;
            }
        }

        [XmlArray("PreInstallDependencies")]
        [XmlArrayItem("Dependency")]
        public Dependency[] PreInstallDependencies
        {
            // Returns a new array on each read, so editing its elements in place changes the
            // shared Dependency objects, while replacing array slots has no effect on the
            // manifest.
            get { return _preInstallDependencies.ToArray(); }
            set
            {
                // The old contents are cleared first, so assigning null or an empty array leaves
                // no dependencies rather than keeping the previous ones.
                _preInstallDependencies.Clear();
                if (value == null || value.Length == 0)
                    return;
                _preInstallDependencies.AddRange(value);
            }
        }

        [XmlArray("Files")]
        [XmlArrayItem("File")]
        public List<InstallFile> Files
        {
            get
            {
                return _files;
            }
            set
            {
                _files = value;
            }
        }

        [XmlArray("InstallationDependencies")]
        [XmlArrayItem("Dependency")]
        public Dependency[] InstallationDependencies
        {
            get { return _installationDependencies.ToArray(); }
            set
            {
                _installationDependencies.Clear();
                if (value == null || value.Length == 0)
                    return;
                _installationDependencies.AddRange(value);
            }
        }

        /// <summary>
        /// XmlElement on a list writes each site as a repeated WebSite element directly under the
        /// manifest root, with no wrapper element.
        /// </summary>
        [XmlElement("WebSite")]
        public List<WebSite> WebSites
        {
            get
            {
                return _webSites;
            }
            set
            {
                _webSites = value;
            }
        }

        [XmlAttribute("name")]
        public string Name
        {
            get
            {
                // XmlSerializer calls this getter during Serialize, so a manifest without a name
                // cannot be serialized, and any code that reads Name before it is set gets this
                // exception.
                if (_name == null)
                    throw new Exception("Package name was not specified.  Name is a required field.");
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        /// <summary>
        /// The Obsolete flag is false, so using this property only produces a compiler warning. The
        /// attribute is still read and written.
        /// </summary>
        [XmlAttribute("installPath"), Obsolete("Install paths should be determined by product and package", false)]
        public string InstallPath
        {
            get
            {
                return _installPath;
            }
            set
            {
                _installPath = value;
            }
        }

        [XmlAttribute("uninstall")]
        public bool Uninstall
        {
            get { return _uninstall; }
            set { _uninstall = value; }
        }
    }

    /// <summary>
    /// Prerequisite elements appear directly inside this element without a wrapper. OneOf holds
    /// another Prerequisites, so groups can nest to any depth.
    /// </summary>
    [Serializable()]
    public class Prerequisites
    {
        private List<Prerequisite> _prerequisite = new List<Prerequisite>();
        private Prerequisites _oneOf;

        [XmlElement(ElementName = "Prerequisite")]
        public List<Prerequisite> Prerequisite
        {
            get
            {
                return _prerequisite;
            }
            set
            {
                _prerequisite = value;
            }
        }

        /// <summary>
        /// This property has no XML attribute, so it maps to a child element named OneOf. A null
        /// value writes nothing.
        /// </summary>
        public Prerequisites OneOf
        {
            get { return _oneOf; }
            set { _oneOf = value; }
        }
    }

    /// <summary>
    /// A simpler prerequisite list with its own item type. Repeated Prerequisite elements sit
    /// directly inside it.
    /// </summary>
    [Serializable()]
    public class Prerequisites2
    {
        private List<Prerequisite2> _prerequisites = new List<Prerequisite2>();

        [XmlElement("Prerequisite")]
        public List<Prerequisite2> Prerequisites
        {
            get { return _prerequisites; }
            set { _prerequisites = value; }
        }
    }

    [Serializable()]
    public class Prerequisite2
    {
        private string _argument;
        private string _value;

        [XmlAttribute(AttributeName = "argument")]
        public string Argument
        {
            get { return _argument; }
            set { _argument = value; }
        }

        /// <summary>
        /// The name attribute is stored in the field _value. There is no separate value attribute
        /// in this class.
        /// </summary>
        [XmlAttribute(AttributeName = "name")]
        public string Name
        {
            get { return _value; }
            set { _value = value; }
        }
    }

    /// <summary>
    /// Minimum requirements are kept as raw attribute strings. This class does no parsing or
    /// comparing.
    /// </summary>
    [Serializable()]
    public class Prerequisite
    {
        private bool _failOnError;
        private string _minimumIISVersion;
        private string _minimumMemory;
        private string _minimumScreenColors;
        private string _minimumScreenRez;
        private string _minimumWindowsVersion;
        private string _productManifest;
        private string _version;

        /// <summary>
        /// XmlSerializer builds instances through this parameterless constructor, so a Prerequisite
        /// element without a failOnError attribute keeps the default of true.
        /// </summary>
        public Prerequisite()
        {
            _failOnError = true;
        }

        [XmlAttribute(AttributeName = "failOnError")]
        public bool FailOnError
        {
            get { return _failOnError; }
            set { _failOnError = value; }
        }

        [XmlAttribute(AttributeName = "minimumIISVersion")]
        public string MinimumIISVersion
        {
            get { return _minimumIISVersion; }
            set { _minimumIISVersion = value; }
        }

        [XmlAttribute(AttributeName = "minimumMemory")]
        public string MinimumMemory
        {
            get { return _minimumMemory; }
            set { _minimumMemory = value; }
        }

        [XmlAttribute(AttributeName = "minimumScreenColors")]
        public string MinimumScreenColors
        {
            get { return _minimumScreenColors; }
            set { _minimumScreenColors = value; }
        }

        [XmlAttribute(AttributeName = "minimumScreenRez")]
        public string MinimumScreenRez
        {
            get { return _minimumScreenRez; }
            set { _minimumScreenRez = value; }
        }

        [XmlAttribute(AttributeName = "minimumWindowsVersion")]
        public string MinimumWindowsVersion
        {
            get { return _minimumWindowsVersion; }
            set { _minimumWindowsVersion = value; }
        }

        [XmlAttribute(AttributeName = "productManifest")]
        public string ProductManifest
        {
            // Null is reported as an empty string, so callers can test for an empty value without
            // a null check. Serialization then writes productManifest="" instead of omitting the
            // attribute.
            get { return _productManifest ?? ""; }
            set { _productManifest = value; }
        }

        [XmlAttribute(AttributeName = "version")]
        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }
    }

    /// <summary>
    /// A name/value pair of strings. The requirementName attribute is backed by the field _name.
    /// </summary>
    [Serializable()]
    public class SystemRequirement
    {
        private string _name;
        private string _value;

        [XmlAttribute(AttributeName = "requirementName")]
        public string RequirementName
        {
            get { return _name; }
            set { _name = value; }
        }
        [XmlAttribute(AttributeName = "value")]
        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }
    }

    [Serializable()]
    public class SiteSetting
    {
        private string _name;
        private string _value;
        /// <summary>
        /// When the overwrite attribute is absent, it defaults to true.
        /// </summary>
        private bool _overwrite = true;

        [XmlAttribute(AttributeName = "name")]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [XmlAttribute(AttributeName = "value")]
        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        [XmlAttribute(AttributeName = "overwrite")]
        public bool Overwrite
        {
            get { return _overwrite; }
            set { _overwrite = value; }
        }
    }

    /// <summary>
    /// One web site or virtual directory entry. The site's own Settings wrapper holds Setting
    /// elements.
    /// </summary>
    [Serializable()]
    public class WebSite
    {
        private string _name;
        private string _webRoot;
        private string _dotNetVersion;
        private uint _port;
        private bool _ssl;
        private bool _anonymousAccess;
        private bool _windowsAuthentication;
        private string _defaultPage;
        private bool _webFile;
        /// <summary>
        /// When the virtualDirectory attribute is absent, the entry counts as a virtual directory.
        /// Other bool flags default to false.
        /// </summary>
        private bool _virtualDirectory = true;
        private List<SiteSetting> _settings = new List<SiteSetting>();

        [XmlAttribute("name")]
        public string Name
        {
            // Name, WebRoot and DotNetVersion turn null into an empty string, while DefaultPage
            // can still return null.
            get { return _name ?? ""; }
            set { _name = value; }
        }

        [XmlAttribute("webFile")]
        public bool WebFile
        {
            get { return _webFile; }
            set { _webFile = value; }
        }

        [XmlAttribute("virtualDirectory")]
        public bool VirtualDirectory
        {
            get { return _virtualDirectory; }
            set { _virtualDirectory = value; }
        }

        [XmlArray("Settings")]
        [XmlArrayItem("Setting")]
        public List<SiteSetting> Settings
        {
            get { return _settings; }
            set { _settings = value; }
        }

        [XmlAttribute("webRoot")]
        public string WebRoot
        {
            get { return _webRoot ?? ""; }
            set { _webRoot = value; }
        }

        [XmlAttribute("dotNetVersion")]
        public string DotNetVersion
        {
            get { return _dotNetVersion ?? ""; }
            set { _dotNetVersion = value; }
        }

        /// <summary>
        /// Unsigned, so a negative port in the XML fails deserialization. An absent port leaves 0.
        /// </summary>
        [XmlAttribute("port")]
        public uint Port
        {
            get { return _port; }
            set { _port = value; }
        }

        [XmlAttribute("ssl")]
        public bool SSL
        {
            get { return _ssl; }
            set { _ssl = value; }
        }

        [XmlAttribute("anonymousAccess")]
        public bool AnonymousAccess
        {
            get { return _anonymousAccess; }
            set { _anonymousAccess = value; }
        }

        [XmlAttribute("windowsAuthentication")]
        public bool WindowsAuthentication
        {
            get { return _windowsAuthentication; }
            set { _windowsAuthentication = value; }
        }

        [XmlAttribute("defaultPage")]
        public string DefaultPage
        {
            get { return _defaultPage; }
            set { _defaultPage = value; }
        }
    }

    /// <summary>
    /// Abstract base for the element types allowed in PackageManifest.Settings. Its protected
    /// constructor means only subclasses are ever created.
    /// </summary>
    [Serializable()]
    public abstract class ManifestSetting
    {
        protected ManifestSetting()
        {
            
        }
    }
    
    [Serializable()]
    public class RegistrySetting : ManifestSetting
    {
        // Note: the default values of the bool members set the current defaults for install packages

        private bool _delete = false;       // Delete is a special command. A registry item will not be created when this command is present
        /// <summary>
        /// When the overwrite attribute is absent, it defaults to true. Type, value and path remain
        /// null when not given.
        /// </summary>
        private bool _overwrite = true;
        private string _type;
        private string _value;
        private bool _doNotUninstall;
        private string _path;
        
        public RegistrySetting()
        {
        }

        [XmlAttribute("doNotUninstall")]
        public bool DoNotUninstall
        {
            get { return _doNotUninstall; }
            set { _doNotUninstall = value; }
        }

        [XmlAttribute("delete")]
        public bool Delete
        {
            get { return _delete; }
            set { _delete = value; }
        }

        [XmlAttribute("overwrite")]
        public bool Overwrite
        {
            get { return _overwrite; }
            set { _overwrite= value; }
        }
        
        [XmlAttribute("type")]
        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }

        [XmlAttribute("value")]
        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }
        
        [XmlAttribute("path")]
        public string Path
        {
            get { return _path;}
            set { _path = value;}
        }
    }

    /// <summary>
    /// A single database cell to set, named by database, table, column and value.
    /// </summary>
    [Serializable()]
    public class DatabaseSetting : ManifestSetting
    {
        private string _table;
        private string _db;
        private string _name;       // containing value to set: Column name
        private string _value;      // value: Cell content

        [XmlAttribute("table")]
        public string Table
        {
            // Each getter in this class maps null to an empty string. After a round trip, missing
            // attributes are therefore written back as empty attributes such as table="".
            get { return _table ?? ""; }
            set { _table = value; }
        }

        [XmlAttribute("db")]
        public string DB
        {
            get { return _db ?? ""; }
            set { _db = value; }
        }

        [XmlAttribute("name")]
        public string Name
        {
            get { return _name ?? ""; }
            set { _name = value; }
        }

        [XmlAttribute("value")]
        public string Value
        {
            get { return _value ?? ""; }
            set { _value = value; }
        }
    }

    // This class exists so as to allow indicators to determine install status, so that upgrades are possible.
    [Serializable()]
    public abstract class Indicator
    {
        protected Indicator()
        {
        }
    }

    /// <summary>
    /// Names a registry path and an expected value, both stored as given and possibly null.
    /// </summary>
    [Serializable()]
    public class RegistryIndicator : Indicator
    {
        private string _path;
        private string _value;

        [XmlAttribute("path")]
        public string Path
        {
            get
            {
                return _path;
            }
            set
            {
                _path = value;
            }
        }
        [XmlAttribute("value")]
        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }
    }

    /// <summary>
    /// Describes a file whose presence, and optionally its version, signals an install. Its string
    /// getters return an empty string instead of null.
    /// </summary>
    [Serializable()]
    public class FileIndicator : Indicator
    {
        private string _name;
        private string _locationHint;
        private bool _searchSubfolders;
        private string _version;
        private bool _exactVersion;

        [XmlAttribute("name")]
        public string Name
        {
            get
            {
                return _name ?? "";         // prevent NPE while allowing previous flexibility 
            }
            set
            {
                _name = value;
            }
        }

        [XmlAttribute("locationHint")]
        public string LocationHint
        {
            get
            {
                return _locationHint ?? "";     // prevent NPE while allowing for previous flexibility
            }
            set
            {
                _locationHint = value;
            }
        }

        /// <summary>
        /// Unlike the other attributes, this name is capitalized. XML attribute names are
        /// case-sensitive, so manifests must spell it SearchSubfolders.
        /// </summary>
        [XmlAttribute("SearchSubfolders")]
        public bool SearchSubfolders
        {
            get
            {
                return _searchSubfolders;
            }
            set
            {
                _searchSubfolders = value;
            }
        }

        [XmlAttribute("version")]
        public string Version
        {
            get
            {
                return _version ?? "";      // prevent NPE while allowing for previous flexibility
            }
            set
            {
                _version = value;
            }
        }

        /// <summary>
        /// Defaults to false when the attribute is absent.
        /// </summary>
        [XmlAttribute("exactVersion")]
        public bool ExactVersion
        {
            get
            {
                return _exactVersion;
            }
            set
            {
                _exactVersion = value;
            }
        }
    }

    /// <summary>
    /// Groups indicators so that they can be evaluated as one choice, and it can contain further
    /// OneOf groups recursively.
    /// </summary>
    [Serializable()]
    public class OneOfIndicator : Indicator
    {
        private List<Indicator> _indicators = new List<Indicator>();

        /// <summary>
        /// With XmlElement instead of XmlArray, the child indicators appear directly inside the
        /// OneOf element with no wrapper. As in PackageManifest.Indicators, the element name File,
        /// Registry or OneOf picks the subclass.
        /// </summary>
        [XmlElement("Indicators")]
        [XmlElement("File", typeof(FileIndicator))]
        [XmlElement("Registry", typeof(RegistryIndicator))]
        [XmlElement("OneOf", typeof(OneOfIndicator))]
        public List<Indicator> Indicators
        {
            get
            {
                return _indicators;
            }
            set
            {
                _indicators = value;
            }
        }
    }

    [Serializable()]
    public class Verifier
    {
    }

    /// <summary>
    /// A standalone wrapper that holds repeated File elements as InstallFile items.
    /// </summary>
    [Serializable()]
    public class Files
    {
        private List<InstallFile> _file = new List<InstallFile>();

        [XmlElement("File")]
        public List<InstallFile> File
        {
            get
            {
                return _file;
            }
            set
            {
                _file = value;
            }
        }
    }
    /// <summary>
    /// One file to install, run, register, merge or delete. Most options are XML attributes, while
    /// shortcuts and associations are repeated child elements.
    /// </summary>
    [Serializable()]
    public class InstallFile
    {
        private string _name;
        private bool _delete;
        private string _installPath;
        private string _sourcePath;
        private string _version;
        private string _params;
        private string _hash;
        private List<FileShortcut> _shortcut = new List<FileShortcut>();
        private List<FileAssociation> _association = new List<FileAssociation>();
        private bool _managedInstall;
        private bool _nrInstall;
        /// <summary>
        /// failOnError and overwrite default to true. Every other bool here defaults to false when
        /// its attribute is absent.
        /// </summary>
        private bool _failOnError = true;
        private bool _merge;
        private bool _run;
        private bool _overwrite = true;
        private string _backupTo;
        private bool _register;
        private bool _service;
        private bool _doNotUninstall;
        private bool _generated;
        private bool _forCache;
        private string _platform;
        private bool _alwaysProcess;
        private string _runAs;
        private bool _postInstall;
        private bool _verifyHash;
        private bool _installed;

        /// <summary>
        /// Each Shortcut child element becomes one FileShortcut, and each Association child element
        /// becomes one FileAssociation.
        /// </summary>
        [XmlElement("Shortcut")]
        public List<FileShortcut> Shortcut
        {
            get
            {
                return _shortcut;
            }
            set
            {
                _shortcut = value;
            }
        }

        [XmlElement("Association")]
        public List<FileAssociation> Association
        {
            get
            {
                return _association;
            }
            set
            {
                _association = value;
            }
        }

        [XmlAttribute("name")]
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        [XmlAttribute("hash")]
        public string Hash
        {
            get
            {
                return _hash;
            }
            set
            {
                _hash = value;
            }
        }

        // Note: the default values of the bool members set the current defaults for install packages

        [XmlAttribute("doNotUninstall")]
        public bool DoNotUninstall
        {
            get { return _doNotUninstall; }
            set { _doNotUninstall = value; }
        }

        [XmlAttribute("delete")]
        public bool Delete
        {
            get { return _delete; }
            set { _delete = value; }
        }

        [XmlAttribute("installPath")]
        public string InstallPath
        {
            get
            {
                return _installPath;
            }
            set
            {
                _installPath = value;
            }
        }

        /// <summary>
        /// Any compiled use of this property is an error because of the Obsolete flag. Both
        /// accessors also throw at runtime, and XmlIgnore keeps the serializer from touching them.
        /// </summary>
        [XmlIgnore, Obsolete("Use Info.FullName or Info.Directory instead.", true)]
        public string FullPath
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Runtime-only file references: XmlIgnore keeps them out of the manifest XML, and
        /// NonSerialized keeps them out of binary serialization.
        /// </summary>
        [XmlIgnore]
        [NonSerialized]
        public FileInfo IntermediateFile;

        [XmlIgnore]
        [NonSerialized]
        public FileInfo Info;

        /// <summary>
        /// The XML attribute is dotNetInstaller, not managedInstall.
        /// </summary>
        [XmlAttribute("dotNetInstaller")]
        public bool ManagedInstall
        {
            get
            {
                return _managedInstall;
            }
            set
            {
                _managedInstall = value;
            }
        }

        /// <summary>
        /// The XML name differs from the property name. Manifests use meltavexInstaller.
        /// </summary>
        [XmlAttribute("meltavexInstaller")]
        public bool NRInstall
        {
            get
            {
                return _nrInstall;
            }
            set
            {
                _nrInstall = value;
            }
        }

        [XmlAttribute("failOnError")]
        public bool FailOnError
        {
            get
            {
                return _failOnError;
            }
            set
            {
                _failOnError = value;
            }
        }

        [XmlAttribute("merge")]
        public bool Merge
        {
            get { return _merge; }
            set { _merge = value; }
        }

        [XmlAttribute("run")]
        public bool Run
        {
            get { return _run; }
            set { _run = value; }
        }

        [XmlAttribute("overwrite")]
        public bool Overwrite
        {
            get { return _overwrite; }
            set { _overwrite = value; }
        }

        [XmlAttribute("backupTo")]
        public string BackupTo
        {
            get { return _backupTo; }
            set { _backupTo = value; }
        }

        /// <summary>
        /// The verbatim identifier has the name params, which the unnamed XmlAttribute uses as the
        /// attribute name.
        /// </summary>
        [XmlAttribute]
        public string @params
        {
            get { return _params; }
            set { _params = value; }
        }

        [XmlAttribute("register")]
        public bool Register
        {
            get { return _register; }
            set { _register = value; }
        }

        [XmlAttribute("sourcePath")]
        public string SourcePath
        {
            get
            {
                return _sourcePath;
            }
            set
            {
                _sourcePath = value;
            }
        }

        [XmlAttribute("version")]
        public string Version
        {
            get
            {
                return _version;
            }
            set
            {
                _version = value;
            }
        }

        [XmlAttribute("service")]
        public bool Service
        {
            get { return _service; }
            set { _service = value; }
        }

        [XmlAttribute("generated")]
        public bool Generated
        {
            get
            {
                return _generated;
            }
            set
            {
                _generated = value;
            }
        }

        /// <summary>
        /// Not written to or read from the XML, so it always deserializes as false. Its backing
        /// field is not NonSerialized, so binary serialization still carries it.
        /// </summary>
        [XmlIgnore]
        public bool Installed
        {
            get
            {
                return _installed;
            }
            set
            {
                _installed = value;
            }
        }

        [XmlAttribute("forCache")]
        public bool ForCache
        {
            get { return _forCache; }
            set { _forCache = value; }
        }

        [XmlAttribute("platform")]
        public string Platform
        {
            get { return _platform; }
            set { _platform = value; }
        }

        [XmlAttribute("alwaysProcess")]
        public bool AlwaysProcess
        {
            get { return _alwaysProcess; }
            set { _alwaysProcess = value; }
        }

        [XmlAttribute("runAs")]
        public string RunAs
        {
            get { return _runAs; }
            set { _runAs = value; }
        }
        
        [XmlAttribute("postInstall")]
        public bool PostInstall
        {
            get { return _postInstall; }
            set { _postInstall = value; }
        }

        /// <summary>
        /// Only a flag. Hash holds the string, and this class does no checking.
        /// </summary>
        [XmlAttribute("verifyHash")]
        public bool VerifyHash
        {
            get { return _verifyHash; }
            set { _verifyHash = value; }
        }
    }

    /// <summary>
    /// A shortcut to create for its parent InstallFile. Desktop and allusers default to false.
    /// </summary>
    [Serializable()]
    public class FileShortcut
    {
        private string _name;
        private bool _desktop;
        private bool _allusers;
        private string _params;
        private string _description;

        [XmlAttribute("name")]
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        [XmlAttribute(AttributeName = "description")]
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        [XmlAttribute("desktop")]
        public bool Desktop
        {
            get
            {
                return _desktop;
            }
            set
            {
                _desktop = value;
            }
        }

        [XmlAttribute("allusers")]
        public bool AllUsers
        {
            get
            {
                return _allusers;
            }
            set
            {
                _allusers = value;
            }
        }

        /// <summary>
        /// As in InstallFile, this maps to an XML attribute named params.
        /// </summary>
        [XmlAttribute]
        public string @params
        {
            get { return _params; }
            set { _params = value; }
        }
    }

    /// <summary>
    /// A file association for its parent InstallFile, holding a name, a description and params, all
    /// of them nullable strings.
    /// </summary>
    [Serializable()]
    public class FileAssociation
    {
        private string _name;
        private string _params;
        private string _description;

        [XmlAttribute("name")]
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        [XmlAttribute(AttributeName = "description")]
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        [XmlAttribute]
        public string @params
        {
            get { return _params; }
            set { _params = value; }
        }
    }
}
