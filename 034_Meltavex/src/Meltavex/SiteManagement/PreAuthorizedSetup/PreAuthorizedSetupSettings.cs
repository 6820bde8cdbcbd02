using Meltavex.Common.Configuration;
using Meltavex.Common.Installation;
using Meltavex.Instrumentation;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml.Serialization;

namespace Meltavex.SiteManagement.PreAuthorizedSetup
{
    /// <summary>
    /// Settings shared by the setup steps. Most properties read or write HKLM\Software\Meltavex on
    /// every access, so writing needs administrator rights.
    /// </summary>
    public static class PreAuthorizedSetupSettings
    {
        public const string ZipResourceName = "InstallationManager.zip";
        public const string DefaultSiteCode = "NR-Undefined";
        public const char ActivationKeyDelimiter = ',';

        /// <summary>
        /// This is the minimum amount of free space (as number of bytes) we want before we allow this install to run.
        /// </summary>
        public const long DefaultMinFreeSpaceBytes = 37580963840;
        /// <summary>
        /// This is the minimum amount of free space (as number of bytes) we want before we allow this install to run
        /// when using the COVID version of the PACS
        /// </summary>
        public const long CovidMinFreeSpaceBytes = 2147483648;

        private static string _productInstallPath;

        public static InstallationLUT InstallationInfo { get; set; }
        public static string SiteCode
        {
            // Returns DefaultSiteCode when the value is absent.
            get => MeltavexKey.GetValue("Site Code", DefaultSiteCode).ToString();
            set => MeltavexKey.SetValue("Site Code", value);
        }
        public static string Address
        {
            // Null when no address has been stored.
            get => TelbevexKey.GetValue("Address Hint")?.ToString();
            set => TelbevexKey.SetValue("Address Hint", value);
        }
        public static int Port
        {
            get
            {
                object portValue = TelbevexKey.GetValue("Port Hint");
                if (int.TryParse(portValue?.ToString(), out var result))
                {
                    return result;
                }
                // A missing or non-numeric value throws, and Data carries the raw registry value.
                throw new ArgumentException("Port") { Data = { ["Port Hint"] = portValue } };
            }
            set => TelbevexKey.SetValue("Port Hint", value);
        }
        /// <summary>
        /// An empty list yields an empty string, not null, because Split always returns at least
        /// one element.
        /// </summary>
        public static string LastValidActivationKey => ActivationKeys.Split(ActivationKeyDelimiter).LastOrDefault();
        public static string ActivationKeys
        {
            get => TelbevexKey.GetValue("Activation Keys", string.Empty).ToString();
            set => TelbevexKey.SetValue("Activation Keys", value);
        }
        public static string DefaultPrinterName
        {
            get => DefaultPrinterKey.GetValue("Name")?.ToString();
            set => DefaultPrinterKey.SetValue("Name", value);
        }
        public static int PrinterNumberOfCopies
        {
            get
            {
                // TryParse leaves 0 when the value is missing or not a number, so 0 also stands
                // for unset.
                int.TryParse(DefaultPrinterKey.GetValue("Number of Copies")?.ToString(), out var numCopiesValue);
                return numCopiesValue;
            }
            set => DefaultPrinterKey.SetValue("Number of Copies", value);
        }

        public static string SiteManagementInstallPath
        {
            get
            {
                if (_productInstallPath == null)
                {
                    _productInstallPath = SiteManagementKey.GetValue("InstallPath", string.Empty).ToString();
                    // Routes the stored value through the setter. On first read, an empty or
                    // unrooted path is replaced by the default and written back.
                    SiteManagementInstallPath = _productInstallPath;
                }

                try
                {
                    // This runs on every read. A directory that already exists is left as it is.
                    Directory.CreateDirectory(_productInstallPath);
                }
                catch (Exception ex)
                {
                    throw new Exception("Unable to create the required directories. Please contact MeltaVex support.", ex);
                }

                return _productInstallPath;
            }

            set
            {
                var tempPath = value;
                if (string.IsNullOrWhiteSpace(tempPath) || !Path.IsPathRooted(tempPath))
                {
                    // For example, with D:\ selected and Program Files on C:\, this gives
                    // D:\Meltavex\Site Management.
                    tempPath = Path.Combine(GetMeltavexProductInstallPath(), "Site Management");
                }

                Logging.Default.Verbose($"Setting install path to '{tempPath}'");
                SiteManagementKey.SetValue("InstallPath", tempPath);
                _productInstallPath = tempPath;
            }
        }

        public static string InstallationManagerInstallPath
        {
            get
            {
                // For example, D:\Meltavex\Site Management\InstallationManager, created on each
                // read.
                var productInstallPath = Path.Combine( SiteManagementInstallPath, "InstallationManager");
                try
                {
                    Directory.CreateDirectory(productInstallPath);
                }
                catch (Exception ex)
                {
                    throw new Exception("Unable to create the required directories. Please contact MeltaVex support.", ex);
                }

                return productInstallPath;
            }
        }

        public static Microsoft.Win32.RegistryKey MeltavexKey
        {
            get
            {
                try
                {
                    var subKeyName = @"Software\Meltavex";
                    // CreateSubKey opens the key if it exists and creates it otherwise, so callers
                    // never see it missing. Each access opens a new handle.
                    return Microsoft.Win32.Registry.LocalMachine.CreateSubKey(subKeyName, Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);
                }
                catch (SecurityException ex)
                {
                    throw new Exception("You don't have the required permissions for registry access to install Installation Manager.", ex);
                }
                catch (UnauthorizedAccessException ex)
                {
                    throw new Exception("You don't have the required permissions for registry access to install Installation Manager.", ex);
                }
            }
        }

        public static Microsoft.Win32.RegistryKey DefaultPrinterKey => MeltavexKey.CreateSubKey("Default Printer");
        public static Microsoft.Win32.RegistryKey TelbevexKey => MeltavexKey.CreateSubKey("TELBEVEX");
        public static Microsoft.Win32.RegistryKey SiteManagementKey
        {
            get
            {
                try
                {
                    // One subkey per major version: product version 5.2 stores under Site
                    // Management\5.x, so each major version keeps its own install path.
                    return MeltavexKey.CreateSubKey($@"Site Management\{Settings.FileVersionInfo.ProductMajorPart}.x");
                }
                catch (SecurityException ex)
                {
                    throw new Exception("You don't have the required permissions for registry access to install Installation Manager.", ex);
                }
                catch (UnauthorizedAccessException ex)
                {
                    throw new Exception("You don't have the required permissions for registry access to install Installation Manager.", ex);
                }
            }
        }

        public static InstallationLUT ExtractInstallationInfo(string preAuthorizedKey)
        {
            var installationInfo = new InstallationLUT();

            var activationKeyBegin = "---BEGIN ACTIVATION KEY---";
            var activationKeyEnd = "---END ACTIVATION KEY---";
            // Start points just past the last BEGIN marker, and stop is one character before the
            // first END marker. The text between them must be non-empty.
            var activationKeyStart = preAuthorizedKey.LastIndexOf(activationKeyBegin, StringComparison.CurrentCulture) + activationKeyBegin.Length;
            var activationKeyStop = preAuthorizedKey.IndexOf(activationKeyEnd, StringComparison.CurrentCulture) - 1;
            if (activationKeyStart < 0 || activationKeyStop < 0 || activationKeyStart >= activationKeyStop)
            {
                throw new Exception($"Invalid activation key format.{Environment.NewLine}{Environment.NewLine}Expecting: {Environment.NewLine}{activationKeyBegin}{Environment.NewLine}{activationKeyEnd}");
            }

            try
            {
                // Convert.FromBase64String ignores whitespace, so line breaks around the payload
                // are accepted.
                var base64Key = preAuthorizedKey.Substring(activationKeyStart, activationKeyStop - activationKeyStart);
                var decodedKeyValue = Encoding.UTF8.GetString(Convert.FromBase64String(base64Key));

                // The signature reader gets the decoded XML before it is deserialized. Each pass
                // uses its own stream, so each starts at position zero.
                using (var sm = new MemoryStream(Encoding.UTF8.GetBytes(decodedKeyValue)))
                {
                    Meltavex.Utilities.Cryptography.SignedXmlReader.ReadSignedXml("<RSAKeyValue><Modulus>tDu6PfUrhEDginJVE9m5+D6Y/8tjtf8igp/+lTNFhleLzSSZ0Nuzz3DaPWyxFnql7nQoeU2EOAgM5UhmSMrvB+vNllh1lMP1HAQyay18o8TAI4nuogf4hHoEmc1On+uvWlgTi2XTJe5NaiVU/8EfEPB0O9ZsZSSw8sViO7mt8/8=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>", sm);
                }

                // We don't ever expect anyone to hand write one of these key files. So this should be
                // relatively detectable since if someone tries that it should fail to deserialize.
                using (var sm = new MemoryStream(Encoding.UTF8.GetBytes(decodedKeyValue)))
                {
                    var serializer = new XmlSerializer(installationInfo.GetType());
                    installationInfo = (InstallationLUT)serializer.Deserialize(sm);
                }

                return installationInfo;
            }
            catch (Exception ex)
            {
                // Decoding, signature and deserialization failures all surface as "Invalid
                // activation key." with the inner message appended.
                throw new Exception($"Invalid activation key.{Environment.NewLine}{Environment.NewLine}{ex.Message}", ex);
            }
        }

        public static void UpdateProductInstallPath(string productName)
        {
            // A blank product name writes nothing.
            if (string.IsNullOrWhiteSpace(productName))
            {
                return;
            }

            // Uses the same major-version subkey layout as SiteManagementKey.
            var productKey = MeltavexKey.CreateSubKey($@"{productName}\{Settings.FileVersionInfo.ProductMajorPart}.x");
            var productInstallPath = Path.Combine(GetMeltavexProductInstallPath(), productName);
            Logging.Default.Verbose("Setting install path to '" + productInstallPath + "'");
            productKey.SetValue("InstallPath", productInstallPath);
        }

        public static string GetMeltavexProductInstallPath()
        {
            // SelectedDrive must already be set, because DriveInfo throws on null or on a value
            // that is not a drive.
            var targetDrive = new DriveInfo(StaticClasses.Steps.SelectedDrive);
            //Get OS drive in-case it's not the C Drive.
            var programFilesRegion = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var productInstallPath = Path.Combine(programFilesRegion, "Meltavex");

            //If the root directory of the selected drive is not the root of the PF directory then
            //we assume this isn't the OS drive. Even if the selected drive happens to be also the OS drive this
            //will work in this case since the comparison is to the full path.
            if (targetDrive.RootDirectory.FullName != Directory.GetDirectoryRoot(programFilesRegion))
            {
                // For example, with Program Files on C:\, selecting D:\ gives D:\Meltavex, while
                // selecting C:\ keeps C:\Program Files\Meltavex.
                productInstallPath = Path.Combine(targetDrive.RootDirectory.FullName, "Meltavex");
            }

            return productInstallPath;
        }

        /// <summary>
        /// This is a static field, not a constant, so it stays ten seconds unless reassigned.
        /// </summary>
        public static TimeSpan UpdateInstallationStatusInterval = TimeSpan.FromSeconds(10);
    }
}
