using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Security;
using System.Xml.Serialization;

namespace Meltavex.Common.Configuration
{
    /// <summary>
    /// The FeatureSet shares feature authorization capabilities common for
    /// all products. Using these routines ensures that a single method
    /// may be used by all software to limit feature availability.
    /// </summary>
    [Serializable, DataContract]
    public class FeatureSet
    {
        /// <summary>
        /// Feature names are compared exactly and case-sensitively; duplicate names in the input
        /// collapse to a single entry.
        /// </summary>
        HashSet<string> _features = new HashSet<string>();

        [XmlArrayItem("Feature")]
        public string[] Features
        {
            get
            {
                string[] features = new string[_features.Count];
                _features.CopyTo(features, 0);
                return features;
            }
            set
            {
                _features.Clear();
                // Assigning null throws; an empty array leaves the set with no features.
                foreach (string f in value)
                {
                    _features.Add(f);
                }
            }
        }

        /// <summary>
        /// Check whether the current application is licensed for a given
        /// feature.
        /// </summary>
        /// <typeparam name="FeatureType">An enumerated type for the feature names</typeparam>
        /// <param name="feature">The feature to check against</param>
        /// <returns><b>true</b> if the application is licensed for the selected feature or <b>false</b> otherwise</returns>
        public bool IsAuthorized<FeatureType>(FeatureType feature)
        {
            // Compares by ToString, so for an enum value the licensed name must match the member
            // name exactly.
            return _features.Contains(feature.ToString());
        }

        /// <summary>
        /// Throw an exception if the current application is not licensed
        /// for a given feature.
        /// </summary>
        /// <typeparam name="FeatureType">An enumerated type for the feature names</typeparam>
        /// <param name="feature">The feature to authorize against</param>
        public void Authorize<FeatureType>(FeatureType feature)
        {
            if (!IsAuthorized<FeatureType>(feature))
            {
                throw new SecurityException(String.Format("You are not licensed to use this feature ({0}).", feature.ToString()));
            }
        }

        /// <summary>
        /// Revoke a particular feature authorization.
        /// </summary>
        /// <typeparam name="FeatureType">An enumerated type for the feature names</typeparam>
        /// <param name="feature">The feature to affect.</param>
        public void Revoke<FeatureType>(FeatureType feature)
        {
            // Only Revoke takes this lock; reads and the Features setter do not.
            lock (_features)
            {
                _features.Remove(feature.ToString());
            }
        }
    }

    [SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
    public static class ProductNames
    {
        public const string SiteManagement = "Site Management";
        public const string Database = "Database";
        public const string PACS = "NovaPACS";
        public const string RIS = "NovaRIS";
        public const string ObjectStore = "Object Store";
        public static string[] All()
        {
            // Returns a new array on each call, so callers may change it without affecting each
            // other.
            return new string[] { SiteManagement, Database, ObjectStore, PACS, RIS };
        }
        public static string GetMarketingName(string productName) => productName == "COVID-19 AI Client" ? "Meltavex AI COVID-19" : productName;
    }
}
