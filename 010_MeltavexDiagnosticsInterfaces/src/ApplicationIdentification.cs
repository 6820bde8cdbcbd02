using System;
using System.Runtime.Serialization;

namespace Meltavex.Diagnostics.Interfaces
{
    /// <summary>
    /// Describes the identity of a laucnhable codebase.
    /// </summary>
    [DataContract]
    [Serializable]
    public class ApplicationIdentification
    {
        /// <summary>
        /// Gets or sets the name of the Meltavex company.
        /// </summary>
        [DataMember]
        public string CompanyName { get; set; }

        /// <summary>
        /// Gets or sets the version of the diagnostics reporter.
        /// </summary>
        [DataMember]
        public Version DiagnosticsVersion { get; set; }

        /// <summary>
        /// Gets or sets the name of the Meltavex product.
        /// </summary>
        [DataMember]
        public string ProductName { get; set; }

        /// <summary>
        /// Gets or sets the name of the product package.
        /// </summary>
        [DataMember]
        public string ProductPackage { get; set; }

        /// <summary>
        /// Gets or sets the edition of the product.
        /// </summary>
        [DataMember]
        public string ProductEdition { get; set; }

        /// <summary>
        /// Gets or sets the version of the app.
        /// </summary>
        [DataMember]
        public string ProductVersion { get; set; }

        /// <summary>
        /// Gets or sets the copyright of the product.
        /// </summary>
        [DataMember]
        public string ProductCopyright { get; set; }

        /// <summary>
        /// Gets or sets the name of the app.
        /// </summary>
        [DataMember]
        public string ApplicationName { get; set; }

        /// <summary>
        /// Gets or sets the identification of the authenticating system.
        /// </summary>
        [DataMember]
        public Guid AuthenticatingSystem { get; set; }

        /// <summary>
        /// Gets a display name for the product.
        /// </summary>
        [DataMember]
        public string ProductDisplayName
        {
            // Edition is placed between name and package. For example, name "X", package "Y" and
            // edition "Z" give "X Z Y". A null part leaves a doubled or trailing space.
            get{ return string.Format("{0} {2} {1}", ProductName, ProductPackage, ProductEdition); }
            private set { }
        }
    }
}
