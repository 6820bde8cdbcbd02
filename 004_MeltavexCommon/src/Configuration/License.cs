/*
 * Describes a product license loaded from a signed file through SecureFileLoader, and checks it
 * against this machine and the current time. License extends FeatureSet with product details,
 * optional features, limits for each role and typed client settings. RoleLicense holds a role's
 * counts, and LicenseSetting validates and normalizes a setting's text value according to its
 * type. The current license is cached in a static field: Current loads it from licensePath on
 * first use, and both Apply overloads replace it. licensePath prefers a file in the product
 * install folder and otherwise looks beside the entry assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace Meltavex.Common.Configuration
{
    /// <summary>
    /// An abstraction that describes a license for products.
    /// This file contains a number of features that a product may
    /// process to enable / disable certain aspects of functions of
    /// the product itself.
    /// </summary>
    [Serializable]
    public class License : FeatureSet // Inherit from FeatureSet to get common features
    {
        public string MachineSID;
        public string SecurityProductName;
        public string Product;
        public string Package;
        public string Edition;
        public bool Evaluation;
        /// <summary>
        /// The default is DateTime.MinValue in sortable "s" form, so Validate rejects any license
        /// whose Expiration was never set.
        /// </summary>
        public string Expiration = string.Format("{0:s}", DateTime.MinValue);
        public OptionalFeature[] OptionalFeatures;

        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "Used under special circumstances.")]
        private static License _currentLicense = null;

        /// <summary>
        /// Read by LicenseFileName each time it is used, so changing this later moves licensePath
        /// for every following call.
        /// </summary>
        public static string LicenseName = Settings.ProductName;

        /// <summary>
        /// Runs once, before the type is first used; if the machine identifier call throws, the
        /// type cannot be initialized.
        /// </summary>
        static License()
        {
            LocalMachineSID = Meltavex.Services.Security.MachineIdentifier.CurrentMachineSid();
        }

        [XmlIgnore]
        public string DisplayName
        {
            get
            {
                // The placeholders are reordered, so Product "X", Package "Std" and Edition "Pro"
                // display as "X Pro Std".
                return string.Format("{0} {2} {1}", Product, Package, Edition);
            }
        }

        public static string LocalMachineSID
        {
            get;
            private set;
        }


        /// <summary>
        /// Keyed by RoleName, so a role can appear only once.
        /// </summary>
        Dictionary<string, RoleLicense> _roleLicenses = new Dictionary<string, RoleLicense>();
        /// <summary>
        /// The getter returns a new array each time. The setter replaces every entry; of two
        /// licenses with the same RoleName the later one wins, and a null array throws.
        /// </summary>
        public RoleLicense[] RoleLicenses
        {
            get
            {
                RoleLicense[] licenses = new RoleLicense[_roleLicenses.Count];
                int i = 0;
                foreach (RoleLicense l in _roleLicenses.Values)
                {
                    licenses[i] = l;
                    i++;
                }
                return licenses;
            }
            set
            {
                _roleLicenses.Clear();
                foreach (RoleLicense l in value)
                {
                    _roleLicenses[l.RoleName] = l;
                }
            }
        }

        /// <summary>
        /// Returns null for an unknown role; a null roleName throws from the dictionary lookup.
        /// </summary>
        public RoleLicense GetRoleLicense(string roleName)
        {
            if (_roleLicenses.ContainsKey(roleName))
            {
                return _roleLicenses[roleName];
            }
            return null;
        }

        /// <summary>
        /// LicenseSetting are key:value pairs used on the client for passing client side settings as part of the LicenseFile.
        /// </summary>
        public LicenseSetting[] LicenseSettings { get; set; }

        /// <summary>
        /// The machine check comes first and only for non-evaluation licenses. A blank MachineSID
        /// skips it, and the SIDs are compared case-insensitively. Expiration is then parsed with
        /// DateTime.Parse and compared with local time, and the message chosen depends on
        /// Evaluation.
        /// </summary>
        public void Validate()
        {
            if (!Evaluation)
            {
                // only validate machine license if not an evaluation
                if (!string.IsNullOrEmpty(MachineSID)
                    && !string.Equals(MachineSID, LocalMachineSID, StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new ApplicationException("The currently installed license is not valid for the machine.");
                }
            }

            if (DateTime.Parse(Expiration) < DateTime.Now)
            {
                if (Evaluation)
                {
                    throw new ApplicationException("The evaluation period has expired. Please contact customer support to obtain a license.");
                }
                else
                {
                    throw new ApplicationException("The license for this product has expired. Please contact customer support to extend the license.");
                }
            }
        }

        [SuppressMessage("Microsoft.Naming", "CA1700:DoNotNameEnumValuesReserved")]
        [Serializable]
        public class OptionalFeature
        {
            public string Name;
            public bool Enabled;
        }

        #region Serialization
        public static string LicenseFileName
        {
            get
            {
                return string.Format("{0}.License.{1}", LicenseName, SecureFileLoader.DefaultFileExtension);
            }
        }

        /// <summary>
        /// The bytes are written to licensePath, then read back, checked and loaded with the
        /// SecureFiles-dependent option. On any failure the cached license is left unchanged.
        /// </summary>
        public static void Apply(byte[] newLicense)
        {
            try
            {
                SetCurrentLicense(SecureFileLoader.Load<License>(newLicense, licensePath));
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Unable to apply new license. Some features may not be available.", ex);
            }
        }


        /// <summary>
        /// The parameter hides the licensePath property. The license is loaded from the given file,
        /// which is not copied to the default location.
        /// </summary>
        public static void Apply(string licensePath)
        {
            try
            {
                SetCurrentLicense(SecureFileLoader.Load<License>(licensePath));
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Unable to apply new license. Some features may not be available.", ex);
            }
        }

        /// <summary>
        /// Set the current license value to the one supplied.
        /// </summary>
        /// <param name="value"></param>
        private static void SetCurrentLicense(License value)
        {
            _currentLicense = value;
        }

        /// <summary>
        /// Returns the current license, loading it from the license file on first use.
        /// </summary>
        /// <value></value>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "Exception is thrown up to the caller")]
        public static License Current
        {
            // Loaded once and cached until Apply replaces it. A failed load caches nothing, so the
            // next read tries again.
            get
            {
                if (_currentLicense == null)
                {
                    try
                    {
                        _currentLicense = SecureFileLoader.Load<License>(licensePath);
                    }
                    catch (Exception ex)
                    {
                        throw new ApplicationException("Unable to load license.", ex);
                    }
                }

                return _currentLicense;
            }
        }

        /// <summary>
        /// Because licensePath falls back to the local folder when the install copy is missing,
        /// this then reports whether the local file exists.
        /// </summary>
        public static bool Exists
        {
            get
            {
                return File.Exists(licensePath);
            }
        }

        /// <summary>
        /// Only the install copy is checked for existence. The local path is returned whether or
        /// not a file is there, so callers reading it may still hit a missing file.
        /// </summary>
        private static string licensePath
        {
            get
            {
                string installDir = ProductSettings.InstallPath;
                string licenseName = LicenseFileName;
                string installLicensePath = Path.Combine(installDir, licenseName);
                if (File.Exists(installLicensePath))
                {
                    return installLicensePath;
                }
                else
                {
                    // GetEntryAssembly is null when the process was not started from a managed
                    // executable; the executing assembly's folder is used instead.
                    string localDir = Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).Location); // Use tools path or service path
                    string localLicensePath = Path.Combine(localDir, licenseName);
                    return localLicensePath;
                }
            }
        }

        public static void ValidateContent(string fileName)
        {
            SecureFileLoader.Load<License>(fileName, SecureFileLoader.LoadOptions.DeObfuscate);
        }

        #endregion
    }


    /// <summary>
    /// An abstraction that describes the licensing settings that apply
    /// to a specific primary role.
    /// </summary>
    [Serializable]
    public class RoleLicense
    {
        public string RoleName;
        public int? SimultaneousLicenses;
        public int? HardLimit;
        public RoleLicense()
        {
        }

        /// <summary>
        /// Role names must match exactly, case included. Both limits are copied even when they are
        /// null.
        /// </summary>
        public void UpdateValues(RoleLicense newValues)
        {
            if (RoleName != newValues.RoleName)
            {
                throw new NotSupportedException("The role license cannot be updated because the role names do not match.");
            }

            HardLimit = newValues.HardLimit;
            SimultaneousLicenses = newValues.SimultaneousLicenses;
        }
    }

    /// <summary>
    /// Additional license settings, used on the client for passing side specific settings. 
    /// </summary>
    [Serializable]
    public class LicenseSetting
    {
        public enum SettingTypes
        {
            Text,
            Number,
            Boolean,
            DateTime
        }

        /// <summary>
        /// The only format the DateTime branch of the Value setter accepts.
        /// </summary>
        public readonly static string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fffo";

        public string Name;
        public string DisplayText;
        public SettingTypes SettingType;

        //Number limits, value may be set to be larger than Min value and smaller than Max value.
        public object MaxValue;
        /// <summary>
        /// For Number settings each bound must be a boxed double, long, int, float or short. For
        /// DateTime each must be a DateTime or the text "now". Any other type throws
        /// InvalidCastException when Value is set.
        /// </summary>
        public object MinValue;
        public string UnitDescription;

        //Client migth need this setting retreived without error,
        public object DefaultValue;
        public bool IsNullable;

        private string _value;
        /// <summary>
        /// Simple text values are not changed, for everything else some validation is performed.
        /// </summary>
        public string Value
        {
            get
            {
                return _value;
            }
            // A null value skips every check and is stored as null; Text values are stored
            // unchanged.
            set
            {
                if (value != null)
                {
                    if (SettingType == SettingTypes.Number)
                    {
                        // Parsed with the current culture, then stored in normalized form: "07.50"
                        // becomes 7.5 and is saved as "7.5".
                        double newVal = double.Parse(value);
                        // Bounds are inclusive: a value equal to MaxValue or MinValue is accepted.
                        if (MaxValue != null && getDoubleValue(MaxValue) < newVal)
                        {
                            throw new NotSupportedException("The value specified is larger than allowed.");
                        }

                        if (MinValue != null && getDoubleValue(MinValue) > newVal)
                        {
                            throw new NotSupportedException("The value specified is smaller than allowed.");
                        }

                        value = newVal.ToString();
                    }

                    if (SettingType == SettingTypes.Boolean)
                    {
                        // Normalizes the spelling, so "TRUE" is stored as "True"; text such as
                        // "yes" throws FormatException.
                        value = bool.Parse(value).ToString();
                    }

                    if (SettingType == SettingTypes.DateTime)
                    {
                        DateTime newVal = DateTime.ParseExact(value, LicenseSetting.DateTimeFormat, CultureInfo.InvariantCulture);

                        if (MaxValue != null)
                        {
                            // "now" is evaluated when the value is set, so the allowed range moves
                            // with the clock.
                            DateTime maxVal = DateTime.Now;
                            if (!MaxValue.ToString().Equals("now", StringComparison.CurrentCultureIgnoreCase))
                            {
                                maxVal = (DateTime)MaxValue;
                            }

                            if (maxVal < newVal)
                            {
                                throw new NotSupportedException("The value specified is newer than allowed.");
                            }

                        }
                        if (MinValue != null)
                        {
                            DateTime minVal = DateTime.Now;
                            if (!MinValue.ToString().Equals("now", StringComparison.CurrentCultureIgnoreCase))
                            {
                                minVal = (DateTime)MinValue;
                            }

                            if (minVal > newVal)
                            {
                                throw new NotSupportedException("The value specified is older than allowed.");
                            }
                        }
                    }
                }

                // Assignment comes last, so a value that fails any check leaves the previous value
                // in place.
                _value = value;
            }
        }

        /// <summary>
        /// Matches the exact runtime type only, so a boxed decimal, byte or string bound throws
        /// InvalidCastException.
        /// </summary>
        private static double getDoubleValue(Object val)
        {
            Type t = val.GetType();

            if (t == typeof(double))
            {
                return ((double)val);
            }
            else if (t == typeof(long))
            {
                return ((double)(long)val);
            }
            else if (t == typeof(int))
            {
                return ((double)(int)val);
            }
            else if (t == typeof(float))
            {
                return ((double)(float)val);
            }
            else if (t == typeof(short))
            {
                return ((double)(short)val);
            }
            else
            {
                throw new InvalidCastException();
            }
        }
    }
}
