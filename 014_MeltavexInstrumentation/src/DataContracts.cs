/*
 * Defines serializable descriptions of the running application and of named statistics.
 * ApplicationIdentification gathers identity text from settings and the current license. Statistic
 * is a named, timestamped measurement whose typed properties are stored as strings through
 * StatisticValueEncoder and decoded again on read. Stat carries the same identifying fields with a
 * single property name and encoded value. Statistic can optionally refuse a second property under
 * a name it already holds.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Meltavex.Common.Configuration;
using Meltavex.Security;

namespace Meltavex.Instrumentation
{
    [DataContract, Serializable]
    public class ApplicationIdentification
    {
        public string CompanyName;
        public string ProductName;
        public string ProductPackage;
        public string ProductEdition;
        public string ProductVersion;
        public string ProductCopyright;
        public string ApplicationName;
        public Guid AuthenticatingSystem;
        public int MachineID;
        public string CustomerName;

        public string ProductDisplayName
        {
            get
            {
                // Orders the parts as name, edition, package: ProductName "X", ProductEdition
                // "Pro" and ProductPackage "Suite" give "X Pro Suite"; null parts format as empty
                // text, leaving doubled or trailing spaces.
                return string.Format("{0} {2} {1}", ProductName, ProductPackage, ProductEdition);
            }
        }

        public ApplicationIdentification() { }
        /// <summary>
        /// Fills identity from settings and the current license; package and edition stay null when
        /// no license exists, and AuthenticatingSystem, MachineID and CustomerName keep their
        /// defaults.
        /// </summary>
        public ApplicationIdentification(bool initializeDiscoverableProperties)
        {
            CompanyName = Settings.FileVersionInfo.CompanyName;
            ProductName = Settings.ProductName;
            ProductPackage = License.Exists ? License.Current.Package : null;
            ProductEdition = License.Exists ? License.Current.Edition : null;
            ProductVersion = Settings.FileVersionInfo.ProductVersion;
            ProductCopyright = Settings.FileVersionInfo.LegalCopyright;
            ApplicationName = ApplicationSettings.ApplicationName;
        }
    }

    [DataContract, Serializable]
    public class Statistic
    {
        [DataMember]
        public virtual long StatisticsID { get; set; }

        [DataMember]
        public virtual string MachineName { get; set; }

        [DataMember]
        public virtual string MachineID { get; set; }

        [DataMember]
        public virtual string Product { get; set; }

        [DataMember]
        public virtual string Name { get; set; }

        [DataMember]
        public virtual bool IsCurrent { get; set; }

        [DataMember]
        public virtual DateTime Created { get; set; }

        [DataMember]
        public virtual DateTime Updated { get; set; }

        [DataContract, Serializable]
        public class StatisticProperty
        {
            /// <summary>
            /// Each constructor routes through the matching SetValue overload, so the value is kept
            /// only in its encoded form.
            /// </summary>
            public StatisticProperty(string name, string value)
            {
                Name = name;
                SetValue(value);
            }

            public StatisticProperty(string name, DateTime value)
            {
                Name = name;
                SetValue(value);
            }

            public StatisticProperty(string name, double value)
            {
                Name = name;
                SetValue(value);
            }

            public StatisticProperty(string name, long value)
            {
                Name = name;
                SetValue(value);
            }

            [DataMember]
            public virtual string Name { get; set; }
            [DataMember]
            public virtual string EncodedValue { get; set; }

            public void SetValue(string value)
            {
                EncodedValue = StatisticValueEncoder.EncodeValue(value);
            }

            public void SetValue(DateTime value)
            {
                EncodedValue = StatisticValueEncoder.EncodeValue(value);
            }

            public void SetValue(double value)
            {
                EncodedValue = StatisticValueEncoder.EncodeValue(value);
            }

            public void SetValue(long value)
            {
                EncodedValue = StatisticValueEncoder.EncodeValue(value);
            }

            /// <summary>
            /// Decodes on every call, returning a DateTime, double, long or string, or the stored
            /// text unchanged when it is not in the encoded form.
            /// </summary>
            public object GetValue()
            {
                return StatisticValueEncoder.DecodeValue(EncodedValue);
            }
        }

        /// <summary>
        /// Serialized with the statistic even though it is private and readonly; GetProperties
        /// hands out this same list rather than a copy.
        /// </summary>
        [DataMember]
        private readonly List<StatisticProperty> _properties = new List<StatisticProperty>();

        private const string StringFormat = "{0} {1} ({2})";

        /// <summary>
        /// Renders each property as name=value followed by "; ", so properties a=1 and b=x give
        /// "a=1; b=x; " with a trailing separator, and no properties give an empty string.
        /// </summary>
        private string PropertiesString
        {
            get
            {
                var propsAsString = new System.Text.StringBuilder();
                foreach (var property in GetProperties())
                {
                    propsAsString.Append(string.Format("{0}={1}; ", property.Name, property.GetValue().ToString()));

                }
                return propsAsString.ToString();
            }
        }

        public Statistic()
        {
            IsCurrent = true;
            // Both timestamps come from one local-time reading, so a new statistic starts with
            // Created equal to Updated.
            Created = Updated = DateTime.Now;
        }

        /// <summary>
        /// With throwIfDuplicate, adding a property whose name is already present throws
        /// ArgumentException instead of adding a second value under that name.
        /// </summary>
        public Statistic(string name, bool initializeDiscoverableProperties = true, bool throwIfDuplicate = false)
            : this()
        {
            Name = name;
            // Kept only in memory: the field is NonSerialized and not a DataMember, so a
            // deserialized statistic accepts duplicate names.
            _throwIfDuplicate = throwIfDuplicate;
            if (initializeDiscoverableProperties)
            {
                MachineName = System.Environment.MachineName;
                MachineID = Win32.GetLocalMachineSID();
                Product = Settings.ProductName;
            }
        }

        /// <summary>
        /// Writes Updated as month/day/two-digit year and hours:minutes:seconds:hundredths, then
        /// the name, then the property list in parentheses.
        /// </summary>
        public override string ToString()
        {
            return string.Format(StringFormat,
                Updated.ToString("MM/dd/yy HH:mm:ss:ff"),
                Name,
                PropertiesString);
        }

        public IEnumerable<StatisticProperty> GetProperties()
        {
            return _properties;
        }

        [NonSerialized]
        private bool _throwIfDuplicate;

        public void AddProperty(StatisticProperty prop)
        {
            // Names are compared with ==, so the check is case-sensitive: "Count" and "count" can
            // coexist even with throwIfDuplicate set.
            if (_throwIfDuplicate && _properties.Exists(p => p.Name == prop.Name))
                throw new ArgumentException(string.Format("The statistic '{0}' already has a property named '{1}'.", Name, prop.Name), "prop");
            _properties.Add(prop);
        }

        public void AddProperties(IEnumerable<StatisticProperty> props)
        {
            // In checking mode each item goes through AddProperty, so a duplicate throws after the
            // earlier items of props have already been added; duplicates within props itself are
            // caught as well.
            if (_throwIfDuplicate)
            {
                foreach (var prop in props)
                    AddProperty(prop);
                return;
            }
            // Without checking, props is appended as-is, duplicates included.
            _properties.AddRange(props);
        }
    }

    /// <summary>
    /// A data structure which exists just to marshall statistics between.
    /// </summary>
    [DataContract, Serializable]
    public class Stat
    {
        [DataMember]
        public virtual long StatisticsID { get; set; }

        [DataMember]
        public virtual string MachineName { get; set; }

        [DataMember]
        public virtual string MachineID { get; set; }

        [DataMember]
        public virtual string Product { get; set; }

        [DataMember]
        public virtual string Name { get; set; }

        /// <summary>
        /// Where Statistic holds a list of properties, a Stat holds one property name with its
        /// encoded value alongside the same identifying fields.
        /// </summary>
        [DataMember]
        public virtual string PropertyName { get; set; }

        [DataMember]
        public virtual string EncodedPropertyValue { get; set; }

        [DataMember]
        public virtual bool IsCurrent { get; set; }

        [DataMember]
        public virtual DateTime Created { get; set; }

        [DataMember]
        public virtual DateTime Updated { get; set; }
    }
}
