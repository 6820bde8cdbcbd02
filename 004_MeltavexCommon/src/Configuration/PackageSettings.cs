using System;
using System.IO;
using System.Diagnostics;

namespace Meltavex.Common.Configuration
{
    /// <summary>
    /// Settings for a Meltavex Package.
    /// </summary>
    public class PackageSettings : Settings
    {
        /// <summary>
        /// Accesses the settings for the currently installed package.
        /// </summary>
        public static readonly PackageSettings Current = new PackageSettings();

        /// <summary>
        /// Empty when no license exists; PackageInstallPath then falls back to the product install
        /// path.
        /// </summary>
        private string _packageName;
        private ProductSettings _productSettings;

        /// <summary>
        /// Gets the full path to the Package's install folder.
        /// </summary>
        public static string InstallPath
        {
            get { return Current.PackageInstallPath; }
        }

        /// <summary>
        /// Creates a new instance of settings that uses the static properties providing a wrapper around this constructor.
        /// </summary>
        public PackageSettings()
            : this(License.Exists ? License.Current.Package : "")
        {
        }

        /// <summary>
        /// Creates a new instance of settings for the specified package.
        /// </summary>
        /// <param name="packageName">The package to access settings for.</param>
        public PackageSettings(string packageName)
            : this(ProductName, packageName, new Version(FileVersionInfo.ProductVersion))
        {
        }

        /// <summary>
        /// Creates a new instance of settings for the specified package in the specified product.
        /// </summary>
        /// <param name="productName">The product the package is defined for.</param>
        /// <param name="packageName">The package to access settings for.</param>
        /// <param name="version">The currently installed version.</param>
        public PackageSettings(string productName, string packageName, Version version)
        {
            // Package settings read the install path from the product's Ubiquitous store, so
            // product and version must match the installed product.
            this._productSettings = new ProductSettings(productName, version);
            this._packageName = packageName;
        }

        string _packageInstallPath = null;
        /// <summary>
        /// Gets the full path to the Package's install folder.
        /// </summary>
        public string PackageInstallPath
        {
            get
            {
                if (_packageInstallPath == null)
                {
                    // This result is not cached, so a later change to the product install path is
                    // still picked up.
                    if (string.IsNullOrEmpty(_packageName))
                    {
                        return _productSettings.ProductInstallPath;
                    }

                    string installDir = _packageName;

                    // "Web Server" maps to a "Web" folder only when "Web" exists and a folder
                    // named after the package does not, so a "Web Server" folder wins if both
                    // exist.
                    if (this._packageName.Equals("Web Server", StringComparison.InvariantCultureIgnoreCase)
                        && Directory.Exists(Path.Combine(this._productSettings.ProductInstallPath, "Web"))
                        && !Directory.Exists(Path.Combine(this._productSettings.ProductInstallPath, this._packageName)))
                        installDir = "Web";

                    var tmp = Path.Combine(_productSettings.ProductInstallPath, installDir);
                    // Cached for the life of this instance; later registry changes to InstallPath
                    // are not seen here.
                    _packageInstallPath = tmp;
                }

                return _packageInstallPath;
            }
        }
    }
}
