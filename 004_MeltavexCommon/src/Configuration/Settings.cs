using System;
using Microsoft.Win32;
using System.Globalization;
using System.IO;
using System.Configuration;
using System.Xml;
using System.Xml.Serialization;
using System.Reflection;
using System.Diagnostics;
using System.Collections;

namespace Meltavex.Common.Configuration
{
	/// <summary>
	/// The base settings class.
	/// </summary>
	public class Settings
	{
        #region Privates

        private static FileVersionInfo _FileVersionInfo;

        private static Assembly _RepresentativeAssembly;

		/// <summary>
		/// The company component of the product's domain name in the registry.
		/// <para>(i.e. \\Software\\MeltaVex\\NovaPACS\\2.0\\InstallPath)</para>
		/// </summary>
		private string _company;
		/// <summary>
		/// The product component of the product's domain name in the registry.
		/// <para>(i.e. \\Software\\MeltaVex\\NovaPACS\\2.0\\InstallPath)</para>
		/// </summary>
		private string _product;
        /// <summary>
        /// the version of our product.
        /// </summary>
		private Version _version;
        private string _application;
        private string _edition;

		private static ISettingsStoreFactory _SettingsFactory = null;

		private ISettingsStore _machine = null;
		private ISettingsStore _user = null;
		private ISettingsStore _site = null;
		private ISettingsStore _ubiquitous = null;

        #endregion

        #region Statics
        static Settings()
        {
            // By default use the entry assembly, clients can override this.
            // Hosts such as InstallUtil fall back to the executing assembly.
            Assembly assembly = Assembly.GetEntryAssembly();
            // Under InstallUtil the entry assembly is the installer host, so the executing
            // assembly is used to find version info and settings.config.
            if (assembly == null || assembly.Location.EndsWith("InstallUtil.exe", StringComparison.InvariantCultureIgnoreCase))
                assembly = Assembly.GetExecutingAssembly();
            RepresentativeAssembly = assembly;

            // Try to load tenant from command line args
            try
            {
                // Runs before settings.config and tenant.dat are read; a tenant from the command
                // line takes precedence over tenant.dat.
                Tenant = GetTenantFromArgs(Environment.CommandLine);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Unable to determine a tenant due to the following error: " + ex.Message);
            }

            FileInfo executableInfo = new FileInfo(RepresentativeAssembly.Location);

            string settingsAssemblyName = null;
            string settingsTypeName = null;
            FileInfo settingsInfo = new FileInfo(Path.Combine(executableInfo.DirectoryName, "settings.config"));
            if (settingsInfo.Exists)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(SettingsConfiguration));
                using (FileStream stream = settingsInfo.OpenRead())
                using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                {
                    // Only FactoryAssembly and FactoryType are used here; ExecutablesToExclude is
                    // not read.
                    SettingsConfiguration settings = serializer.Deserialize(reader) as SettingsConfiguration;
                    if (settings != null)
                    {
                        // Special case for ourselves as we live in the assembly that makes all the references.
                        if (assembly.GetName().Name != executableInfo.Name)
                        {
                            settingsAssemblyName = settings.FactoryAssembly;
                            settingsTypeName = settings.FactoryType;
                        }
                    }
                }
            }

            // Without a factory assembly in settings.config, SettingsFactory lazily falls back to
            // DefaultSettingsStoreFactory.
            if (!string.IsNullOrEmpty(settingsAssemblyName))
            {
                try
                {
                    // If creation fails, or the type does not implement ISettingsStoreFactory, the
                    // factory stays null and the default factory is used on first access.
                    SettingsFactory = Activator.CreateInstance(settingsAssemblyName, settingsTypeName).Unwrap() as ISettingsStoreFactory;
                }
                catch (Exception ex)
                {
                    ex.Data["Assembly"] = settingsAssemblyName;
                    ex.Data["Type"] = settingsTypeName;
                }
            }

            // If no tenant was found in the command line args, try to load it from a file
            if (string.IsNullOrWhiteSpace(Tenant))
            {
                // tenant.dat sits beside the executable and is read as UTF-8 with surrounding
                // whitespace trimmed; empty content leaves the tenant unset.
                FileInfo tenantInfo = new FileInfo(Path.Combine(executableInfo.DirectoryName, "tenant.dat"));
                if (tenantInfo.Exists)
                {
                    try
                    {
                        string tenant = File.ReadAllText(tenantInfo.FullName, System.Text.Encoding.UTF8).Trim();
                        if (!string.IsNullOrWhiteSpace(tenant))
                        {
                            Tenant = tenant;
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(string.Format("There was a problem reading the {0} file. Error: {1}", tenantInfo.Name, ex.Message));
                    }
                }
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new instance of settings that uses the static properties.
        /// </summary>
        public Settings()
            : this(null)
        {
        }

        /// <summary>
        /// Creates a new instance of settings for the specified product.
        /// </summary>
        public Settings(string application)
            : this(application, null)
        {
        }

        /// <summary>
        /// Creates a new instance of settings for the specified product.
        /// </summary>
        public Settings(string application, string edition)
            : this(ProductName, application, edition)
        {
        }

        /// <summary>
        /// Creates a new instance of settings for the specified product.
        /// </summary>
        public Settings(string product, string application, string edition)
            : this(product, new Version(FileVersionInfo.ProductVersion), application, edition)
        {
        }

        /// <summary>
        /// Creates a new instance of settings for the specified version of the specified product.
        /// </summary>
        public Settings(string product, Version productVersion, string application, string edition)
            : this(CompanyName, product, productVersion, application, edition)
        {
        }

        public Settings(string company, string product, Version productVersion, string application, string edition)
        {
            // Only stores the key parts; the registry is not touched until a store property is
            // first read.
            Construct(company, product, productVersion, application, edition);
        }

        private void Construct(string company, string product, Version productVersion, string application, string edition)
        {
            this._version = productVersion;
            this._company = company;
            this._product = product;
            this._application = application;
            this._edition = edition;
        }
        #endregion

        #region Static Members

        public static Assembly RepresentativeAssembly
        {
            get
            {
                return _RepresentativeAssembly;
            }
            set
            {
                _RepresentativeAssembly = value;
                // Setting this also reloads FileVersionInfo, which supplies ProductName and the
                // default version for every constructor.
                _FileVersionInfo = FileVersionInfo.GetVersionInfo(_RepresentativeAssembly.Location);
            }
        }

        public static FileVersionInfo FileVersionInfo
        {
            get { return _FileVersionInfo; }
        }

        /// <summary>
        /// Gets the representative assembly's product version from its numeric parts (e.g. 7.2.0.15).
        /// </summary>
        public static Version ProductVersion
        {
            get { return FileVersionInfo.GetProductVersion(); }
        }

        /// <summary>
        /// Gets the company component of the registry path to this process's InstallPath registry key.
        /// <para>(i.e. \\Software\\MeltaVex\\NovaPACS\\2.0\\InstallPath)<para>
        /// </summary>
        public static string CompanyName
        {
            get { return "MeltaVex"; }
        }

        /// <summary>
        /// Gets the product component of the registry path to this process's InstallPath registry key.
        /// <para>(i.e. \\Software\\MeltaVex\\NovaPACS\\2.0\\InstallPath)</para>
        /// </summary>
        public static string ProductName
        {
            // "Unknown" keeps registry and folder paths valid when the assembly carries no product
            // name.
            get { return !string.IsNullOrEmpty(FileVersionInfo.ProductName) ? FileVersionInfo.ProductName : "Unknown"; }
        }

		/// <summary>
		/// Gets the full path to current user files that shouldn't be kept on a server with multiple users (i.e. downloads).
		/// </summary>
		public static string LocalUserFolder
		{
			get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), System.IO.Path.Combine(CompanyName, ProductName)); }
		}
		/// <summary>
		/// Gets the full path to current user files that should follow the user (i.e. user specific config values).
		/// </summary>
		public static string RoamingUserFolder
		{
			get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), System.IO.Path.Combine(CompanyName, ProductName)); }
		}

		/// <summary>
		/// Gets the full path to files shared with all users (i.e. ePacsAdmin can put shared protocol xml files in here).
		/// </summary>
		public static string AllUsersFolder
		{
			get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), System.IO.Path.Combine(CompanyName, ProductName)); }
		}

		/// <summary>
		/// Gets or sets the tenant for multi-tenant use.  This value may be set OUTSIDE of this class, but note that 
		/// it may get overwritten by service configuration.
		/// </summary>
		public static string Tenant { get; set; }

		/// <summary>
		/// Gets a value indicating whether the product is operating in multi-tenant mode.
		/// </summary>
		public static bool IsMultiTenant
		{
			// Any non-blank tenant inserts an extra registry key level, so settings are kept apart
			// per tenant.
			get { return !string.IsNullOrWhiteSpace(Tenant); }
		}

		public static ISettingsStoreFactory SettingsFactory
		{
			get
			{
				if (_SettingsFactory == null)
				{
					// Created on first use only when the static constructor loaded no factory from
					// settings.config.
					_SettingsFactory = new DefaultSettingsStoreFactory();
				}
				return _SettingsFactory;
			}
			private set
			{
				_SettingsFactory = value;
			}
		}
        #endregion

        #region Install Methods

        /// <summary>
        /// Performs setting installation, should be called by each application of this type that wants to init/install it's static settings.
        /// </summary>
        /// <param name="settingsClass"></param>
        public static void Install(Type settingsClass)
		{
            try
            {
                if (!settingsClass.IsClass)
                    throw new ArgumentException("A class type must be specified.", "settingsClass");

                InstallRequirement installRequirement = InstallRequirement.PreInstall;
                // Properties default to PreInstall unless the class attribute or a property
                // attribute says otherwise.
                if (settingsClass.IsDefined(typeof(SettingsClassAttribute), false))
                {
                    SettingsClassAttribute[] attributes = (SettingsClassAttribute[])settingsClass.GetCustomAttributes(typeof(SettingsClassAttribute), false);
                    if (attributes.Length > 0)
                        installRequirement = attributes[0].DefaultInstallRequirement;
                }

                MemberInfo[] memberInfos = settingsClass.FindMembers(MemberTypes.Property, BindingFlags.Static | BindingFlags.Public, null, null);
                foreach (PropertyInfo property in memberInfos)
                {
                    InstallRequirement installReqProp = installRequirement;

                    SettingsPropertyAttribute[] attributes = (SettingsPropertyAttribute[])property.GetCustomAttributes(typeof(SettingsPropertyAttribute), false);
                    // Default on a property means inherit the class-level requirement.
                    if (attributes.Length > 0 && attributes[0].InstallRequirement != InstallRequirement.Default)
                        installReqProp = attributes[0].InstallRequirement;

                    if (property.CanRead)
                    {
                        if (installReqProp == InstallRequirement.PreInstall)
                        {
                            try
                            {
                                // Reading a PreInstall property makes a registry store write its
                                // default value when the setting is missing, which installs the
                                // setting.
                                property.GetGetMethod().Invoke(null, null);
                            }
                            catch (Exception ex)
                            {
                                // A failure on one property is traced and the remaining properties
                                // are still installed.
                                Trace.WriteLine(ex.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ConfigurationErrorsException("An error occurred installing settings.", ex);
            }
		}

        /// <summary>
        /// Searches the types in the Assembly for config settings that need to be installed.
        /// </summary>
        /// <param name="assembly"></param>
        public static void Install(Assembly assembly)
        {
            try
            {
                // Only classes marked with SettingsClassAttribute are installed; other types are
                // skipped.
                Type[] types = assembly.GetTypes();
                foreach (Type type in types)
                {
                    //This type is a class
                    if (type.IsClass
                        //And has our attrribute
                        && type.IsDefined(typeof(SettingsClassAttribute), false))
                    {
                        Install(type);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ConfigurationErrorsException(
                    string.Format("Unable to install settings for {0}.", assembly.GetName()), ex);
            }
        }


        public class SettingsConfiguration
        {
            public string FactoryAssembly { get; set; }
            public string FactoryType { get; set; }
            public string[] ExecutablesToExclude { get; set; }
        }


        #endregion


        #region Utils


        internal static string GetTenantFromArgs(string args, string exePath = null)
        {
            if (string.IsNullOrWhiteSpace(args))
            {
                return null;
            }

            if (exePath == null)
            {
                // The executable path is cut off so text inside it cannot be taken as a tenant
                // argument.
                exePath = RepresentativeAssembly.Location;
            }
            if (args.Contains(exePath))
            {
                args = args.Substring(args.IndexOf(exePath) + exePath.Length);
            }

            // Matching ignores case, and the tenant is returned upper-cased; e.g. "app.exe
            // tenant=abc" gives "ABC".
            args = args.ToUpper();
            if (!args.Contains("TENANT="))
            {
                return null;
            }
            string tenant = args.Substring(args.IndexOf("TENANT=") + "TENANT=".Length);
            int index = tenant.IndexOfAny(new char[] { '"', ' ' });
            // Cut at the first quote or space; a delimiter at index 0 gives an empty tenant, so
            // null is returned.
            if (index >= 0)
            {
                tenant = tenant.Substring(0, index);
            }
            if (string.IsNullOrWhiteSpace(tenant))
            {
                return null;
            }
            return tenant;
        }

        #endregion


        #region Property Getters: ISettingsStore


        public ISettingsStore Machine
		{
			get {
				if (_machine == null)
				{
					// Each store is created once per Settings instance and then reused.
					_machine = SettingsFactory.GetStore(StoreType.Machine, _company, _product, _version, _application, _edition);
				}
				return _machine;
			}
		}
		public ISettingsStore User
		{
			get {
				if (_user == null)
				{
					_user = SettingsFactory.GetStore(StoreType.User, _company, _product, _version, _application, _edition);
				}
				return _user;
			}
		}
		public ISettingsStore Site
		{
			get {
				if (_site == null)
				{
					_site = SettingsFactory.GetStore(StoreType.Site, _company, _product, _version, _application, _edition);
				}
				return _site;
			}
		}
		public ISettingsStore Ubiquitous
		{
			get {
				if (_ubiquitous == null)
				{
					_ubiquitous = SettingsFactory.GetStore(StoreType.Ubiquitous, _company, _product, _version, _application, _edition);
				}
				return _ubiquitous;
			}
		}

        public enum StoreType
        {
            Machine,
            Site,
            Ubiquitous,
            User,
            All,
            Roaming
        }

        #endregion


        #region RegistrySettings Class

        public class RegistrySettings : ISettingsStore
        {
            RegistryKey _regKey = null;
            RegistrySettings _oldSettings;
            ISettingsStore _configSettings = null;
            bool _canWriteToRegistry = true;

            delegate RegistryKey KeyProvider(string keyName);

            public RegistrySettings(RegistryKey hive, string company, string product, string version, string application, string edition)
            {
                // If the company name is null we can't define a path in the registry so it won't work.
                if (string.IsNullOrEmpty(company))
                {
                    throw new ArgumentException("A company name must be specified when creating registry settings.");
                }

                // Initialize the key in the passed hive visible to the current user.
                // System managed applications use a different type of settings.
                // If the key doesn't exist it is created.
                string keyName = string.Format(@"Software\{0}", company);
                if (!string.IsNullOrWhiteSpace(Tenant))
                {
                    // With a tenant the path is Software\Company\Tenant\Product\Version..., so
                    // tenants do not share values.
                    keyName += string.Format(@"\{0}", Tenant);
                }
                try
                {
                    _regKey = hive.CreateSubKey(keyName);
                }
                catch (UnauthorizedAccessException)
                {
                    // Without write access the key is opened read-only; SetString then writes
                    // nothing and IsReadOnly reports true.
                    this._canWriteToRegistry = false;
                    try
                    {
                        _regKey = hive.OpenSubKey(keyName);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        this._regKey = null;
                    }
                }

                if (_regKey != null)
                {
                    KeyProvider keyProvider = subKeyName =>
                    {
                        if (this._regKey == null)
                            return null;

                        // Read-only opening gives null for missing subkeys, and every level after
                        // that stays null, so the store falls back to the config file.
                        return this._canWriteToRegistry
                            ? this._regKey.CreateSubKey(subKeyName)
                            : this._regKey.OpenSubKey(subKeyName);
                    };

                    RegistryKey tempKey = null;
                    if (!string.IsNullOrEmpty(product))
                    {
                        // tempKey keeps the product key so sibling version keys can be listed
                        // below.
                        this._regKey = tempKey = keyProvider(product);
                        if (!string.IsNullOrEmpty(version))
                        {
                            // Each level is entered only if the one above has a value; e.g. an
                            // edition without an application is ignored.
                            this._regKey = keyProvider(version);
                            if (!string.IsNullOrEmpty(application))
                            {
                                this._regKey = keyProvider(application);
                                if (!string.IsNullOrEmpty(edition))
                                {
                                    this._regKey = keyProvider(edition);
                                }
                            }
                        }
                    }

                    // Check for older versions of settings with the same product and edition.
                    if (tempKey != null)
                    {
                        // Version names are sorted as strings, so "10.x" comes before "9.x".
                        ArrayList versions = ArrayList.Adapter(tempKey.GetSubKeyNames());
                        versions.Sort();

                        int index = versions.IndexOf(version);
                        // Only the version right before this one is used, and it chains further
                        // back the same way; index 0 or a missing version gives no fallback.
                        if (index > 0)
                        {
                            string previousVersion = versions[index - 1] as string;
                            this._oldSettings = new RegistrySettings(hive, company, product, previousVersion, application, edition);
                        }
                    }
                }

                if (_regKey == null)
                {
                    // The config file is used only when the registry key cannot be opened at all.
                    this._configSettings = new ConfigFileSettings();
                }
            }

            /// <summary>
            /// Checks to see if the setting exists.
            /// </summary>
            /// <param name="name">The name of the setting to check for.</param>
            /// <returns><b>True</b> if the setting exists.</returns>
            public bool Exists(string name)
            {
                if (_regKey != null)
                {
                    return (_regKey.GetValue(name) != null);
                }

                return _configSettings.Exists(name);
            }

            /// <summary>
            /// Gets the string Value of the passed setting name or uses the passed default value instead if the setting does not exist.
            /// </summary>
            /// <param name="name"></param>
            /// <param name="defaultValue">Value that should be returned if the registry key does not exist.</param>
            /// <returns></returns>
            public String GetString(string name, string defaultValue)
            {
                return GetString(name, defaultValue, true);
            }

            /// <summary>
            /// Gets the string Value of the passed setting name or uses the passed default value instead if the setting does not exist.
            /// </summary>
            /// <param name="name"></param>
            /// <param name="defaultValue">Value that should be returned if the registry key does not exist.</param>
            /// <param name="allowEmptyString">Whether to allow the empty string to be returned or if it should replace it with the default</param>
            /// <returns></returns>
            private String GetString(string name, string defaultValue, Boolean allowEmptyString)
            {
                object value;
                if (_regKey != null)
                {
                    value = _regKey.GetValue(name);
                }
                else
                {
                    value = _configSettings.GetString(name, defaultValue);
                }

                // A missing value, or an empty one where typed getters disallow it, takes the
                // previous version's value if any, else the default, and that value is written
                // back.
                if (value == null || (!allowEmptyString && (value.ToString().Length == 0)))
                {
                    if ((_oldSettings != null) && _oldSettings.Exists(name))
                    {
                        defaultValue = _oldSettings.GetString(name, defaultValue);
                    }

                    SetString(name, defaultValue);
                    value = defaultValue;
                }

                return (value != null) ? value.ToString() : null;
            }

            /// <summary>
            /// Sets the string Value of the passed setting name.
            /// </summary>
            /// <param name="name">The name of the setting to set.</param>
            /// <param name="newValue">The value of the setting.</param>
            public void SetString(string name, string newValue)
            {
                if (this._canWriteToRegistry)
                {
                    // Runs only when the key was created writable; a null key with write access
                    // would throw here.
                    _regKey.SetValue(name, newValue);
                }
            }
            public Boolean GetBool(string name, Boolean defaultValue)
            {
                // Empty strings are treated as missing so that parsing does not fail; any other
                // unparsable text still throws FormatException.
                return Boolean.Parse(GetString(name, defaultValue.ToString(), false));
            }

            public void SetBool(string name, bool newValue)
            {
                SetString(name, newValue.ToString());
            }
            public int GetInt(string name, int defaultValue)
            {
                // Invariant culture keeps stored numbers readable the same way on any locale.
                return Int32.Parse(GetString(name, defaultValue.ToString(NumberFormatInfo.InvariantInfo), false), NumberFormatInfo.InvariantInfo);
            }
            public void SetInt(string name, int newValue)
            {
                SetString(name, newValue.ToString(NumberFormatInfo.InvariantInfo));
            }
            public long GetLong(string name, long defaultValue)
            {
                return Int64.Parse(GetString(name, defaultValue.ToString(NumberFormatInfo.InvariantInfo), false), NumberFormatInfo.InvariantInfo);
            }
            public void SetLong(string name, long newValue)
            {
                SetString(name, newValue.ToString(NumberFormatInfo.InvariantInfo));
            }
            public double GetDouble(string name, double defaultValue)
            {
                return Double.Parse(GetString(name, defaultValue.ToString(NumberFormatInfo.InvariantInfo), false), NumberFormatInfo.InvariantInfo);
            }
            public void SetDouble(string name, double newValue)
            {
                SetString(name, newValue.ToString(NumberFormatInfo.InvariantInfo));
            }

            public bool IsReadOnly
            {
                get { return !this._canWriteToRegistry; }
            }

            public void DeleteSetting(string name)
            {
                if (_regKey == null || this.IsReadOnly)
                {
                    return;
                }
                // These two keys never have values deleted, whatever the name passed.
                if (_regKey.Name.Equals(@"HKEY_LOCAL_MACHINE\Software\MeltaVex\NovaPACS\7.x\DICOM", StringComparison.CurrentCultureIgnoreCase))
                    return;
                if (_regKey.Name.Equals(@"HKEY_LOCAL_MACHINE\Software\MeltaVex\NovaPACS\7.x", StringComparison.CurrentCultureIgnoreCase))
                    return;
                try
                {
                    // A missing value does not throw because throwOnMissingValue is false.
                    _regKey.DeleteValue(name, false);
                }
                catch (Exception)
                {
                    Trace.WriteLine(string.Format("Error deleting the registry entry for {0}\\{1}", _regKey.Name, name));
                }
            }
        }

        #endregion


        #region ConfigFileSettings Class

        /// <summary>
        /// Read-only store over appSettings; every setter and delete does nothing.
        /// </summary>
        public class ConfigFileSettings : ISettingsStore
        {
            /// <summary>
            /// Gets the string value of the passed setting name or uses the passed default value instead if the setting does not exist.
            /// </summary>
            /// <param name="name">The name of the setting to get.</param>
            /// <param name="defaultValue">Value that should be returned if the file does not exist.</param>
            /// <returns></returns>
            public String GetString(string name, string defaultValue)
            {
                string value = System.Configuration.ConfigurationManager.AppSettings[name];
                if (value == null)
                {
                    // Unlike the registry store, the default is returned without being saved and
                    // an empty value is returned as it is.
                    return defaultValue;
                }

                return value;
            }

            /// <summary>
            /// Sets the string value of the passed setting name.
            /// </summary>
            /// <param name="name">The name of the setting to set.</param>
            /// <param name="newValue">The value of the setting.</param>
            public void SetString(string name, string newValue)
            {
            }

            /// <summary>
            /// Checks to see if the setting exists.
            /// </summary>
            /// <param name="name">The name of the setting to check for.</param>
            /// <returns><b>True</b> if the setting exists.</returns>
            public bool Exists(string name)
            {
                return (System.Configuration.ConfigurationManager.AppSettings[name] != null);
            }
            public bool GetBool(string name, bool defaultValue)
            {
                // An empty appSettings value reaches Parse and throws.
                return Boolean.Parse(GetString(name, defaultValue.ToString()));
            }

            public void SetBool(string name, bool newValue)
            {
                SetString(name, newValue.ToString());
            }
            public int GetInt(string name, int defaultValue)
            {
                return Int32.Parse(GetString(name, defaultValue.ToString(NumberFormatInfo.InvariantInfo)), NumberFormatInfo.InvariantInfo);
            }
            public void SetInt(string name, int newValue)
            {
                SetString(name, newValue.ToString(NumberFormatInfo.InvariantInfo));
            }
            public long GetLong(string name, long defaultValue)
            {
                return Int64.Parse(GetString(name, defaultValue.ToString(NumberFormatInfo.InvariantInfo)), NumberFormatInfo.InvariantInfo);
            }
            public void SetLong(string name, long newValue)
            {
                SetString(name, newValue.ToString(NumberFormatInfo.InvariantInfo));
            }
            public double GetDouble(string name, double defaultValue)
            {
                return Double.Parse(GetString(name, defaultValue.ToString(NumberFormatInfo.InvariantInfo)), NumberFormatInfo.InvariantInfo);
            }
            public void SetDouble(string name, double newValue)
            {
                SetString(name, newValue.ToString(NumberFormatInfo.InvariantInfo));
            }


            #region IReadOnly Members

            public bool IsReadOnly
            {
                get { return true; }
            }

            #endregion


            public void DeleteSetting(string name)
            {
                // do nothing
            }
        }
        #endregion

        #region Nested Classes/Enums
        /// <summary>
        /// When the Install method is called it should initialize any settings defined in this class.
        /// </summary>
        [AttributeUsage(AttributeTargets.Class)]
        public class SettingsClassAttribute : Attribute
        {
            /// <summary>
            /// Without an argument a class installs its settings up front.
            /// </summary>
            InstallRequirement _defaultInstallRequirement = InstallRequirement.PreInstall;

            public SettingsClassAttribute(InstallRequirement defaultInstallRequirement)
            {
                _defaultInstallRequirement = defaultInstallRequirement;
            }

            public SettingsClassAttribute() { }

            public InstallRequirement DefaultInstallRequirement
            {
                get { return _defaultInstallRequirement; }
            }
        }

        /// <summary>
        /// When the Install method is called it should initialized any properties in this class that are defined there.
        /// </summary>
        [AttributeUsage(AttributeTargets.Property)]
        public class SettingsPropertyAttribute : Attribute
        {
            InstallRequirement _installRequirement = InstallRequirement.Default;

            public SettingsPropertyAttribute(InstallRequirement installRequirement)
            {
                this._installRequirement = installRequirement;
            }

            public SettingsPropertyAttribute() { }

            public InstallRequirement InstallRequirement
            {
                get { return _installRequirement; }
            }
        }

        /// <summary>
        /// Used to determine when settings definitions should be installed.
        /// </summary>
        public enum InstallRequirement
        {
            /// <summary>
            /// Install the settings the first time they are called upon.
            /// </summary>
            FirstUse,
            /// <summary>
            /// Install the settings when the application is installed.
            /// </summary>
            PreInstall,
            /// <summary>
            /// Means inherit the class-level requirement; only property attributes use it.
            /// </summary>
            Default
        }

        public interface ISettingsStore
        {
            bool Exists(string name);

            string GetString(string name, string defaultValue);
            void SetString(string name, string newValue);

            bool GetBool(string name, bool defaultValue);
            void SetBool(string name, bool newValue);

            int GetInt(string name, int defaultValue);
            void SetInt(string name, int newValue);

            long GetLong(string name, long defaultValue);
            void SetLong(string name, long newValue);

            double GetDouble(string name, double defaultValue);
            void SetDouble(string name, double newValue);

            bool IsReadOnly { get; }

            void DeleteSetting(string name);
        }

        #endregion
    }
}
