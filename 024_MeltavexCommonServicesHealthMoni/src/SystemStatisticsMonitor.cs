using Meltavex.Instrumentation;
using System;
using System.Collections.Generic;
using System.Management;
using Microsoft.Win32;
using System.Net;
using System.IO;
using System.Security.Cryptography;

namespace Meltavex.Common.Services.HealthMonitor.Monitors.Standard
{
	/// <summary>
	/// A standard monitor used to collect and report information about the underlying machine and operating system.
	/// </summary>
	public class SystemStatisticsMonitor : IntervalBasedMonitor<SystemStatisticsMonitor.SystemStatisticsMonitorConfiguration>
	{
		#region Properties - Private Variables

		/// <summary>
		/// The next time the storage statistics should be checked and published.
		/// </summary>
		private DateTime _nextStoragePublishUtc = DateTime.UtcNow;

		#endregion

		#region Properties

		/// <summary>
		/// A friendly string name of this monitor that can be used to easily identify the monitor.
		/// </summary>
		/// <remarks>
		/// This value should never be <c>null</c>. If it is, <see cref="FriendlyName"/> will be used instead.
		/// </remarks>
		public override string FriendlyName { get { return "System statistics monitor"; } }

		/// <summary>
		/// A friendly string name of this monitor's configuration that can be used to easily identify the monitor.
		/// </summary>
		/// <remarks>
		/// This value is used primarily when generating documentation compatible with the Standard Monitor Config Verifier.
		/// </remarks>
		protected override string ConfigurationTypeName { get { return "System Statistics Monitor"; } }

		#endregion

		#region Constructors

		/// <summary>
		/// Creates a new <see cref="SystemStatisticsMonitor"/>. 
		/// </summary>
		public SystemStatisticsMonitor() : base(true)
		{

		}

		#endregion

		#region Methods - Public

		/// <summary>
		/// Forces the monitor to process.
		/// </summary>
		/// <remarks>
		/// In most circumstances, this method, or an overridden method, should never be called directly.
		/// 
		/// You may find yourself writing unit tests where this is necessary. 
		/// In these cases, this method should not be called to carry any side effects that would occur. Use other public methods.
		/// </remarks>
		public void Go()
		{
			// This bypasses the interval timer but still advances the storage schedule when
			// storage is due.
			Process();
		}

		/// <summary>
		/// Machine and security statistics publish on every interval. Storage publishes only when
		/// due. The storage timestamp starts at the construction time, so the first pass always
		/// includes storage.
		/// </summary>
		protected override void Process()
		{
			ReportMachineStatistics();

			ReportSecurityStatistics();

			// Only refresh machine storage details every 15 hours
			if (DateTime.UtcNow < _nextStoragePublishUtc)
				return;

			ReportStorageStatistics();

			// The next due time is set only after storage reporting returns. If it throws, the
			// time is not advanced and storage is tried again on the next pass.
			_nextStoragePublishUtc = DateTime.UtcNow + TimeSpan.FromHours(15);
		}

		/// <summary>
		/// Reports general details and machine information. This may include CPU usage, memory usage, IP addresses, CLR version, etc.
		/// </summary>
		public void ReportMachineStatistics()
		{
			Statistic machineStats = GetMachineStatistics();

			Logging.Default.Statistic(machineStats);
		}

		/// <summary>
		/// Builds a <see cref="Statistic"/> that includes general details and machine information. This may include CPU usage, memory usage, IP addresses, CLR version, etc.
		/// </summary>
		/// <returns>A <see cref="Statistic"/> containing details about the underlying machine.</returns>
		public static Statistic GetMachineStatistics()
		{
			var machineStat = new Statistic("System.Machine", true);

			machineStat.Product = null;

			// Collect information for this machine
			AddWmiProperties("Win32_OperatingSystem", ["Status", "BootDevice", "Caption", "CodeSet", "CurrentTimeZone", "SystemDirectory", "WindowsDirectory"], (name, value) => { machineStat.AddProperty(new Statistic.StatisticProperty(name, value)); });

			// CIM datetimes carry fractional seconds and an offset after the last '.', which the
			// converter applies, giving local time. A malformed value makes the converter
			// throw. AddWmiProperties then logs it and skips the rest of that table's properties.
			AddWmiProperties("Win32_OperatingSystem", ["InstallDate", "LastBootUpTime"], (name, value) => { machineStat.AddProperty(new Statistic.StatisticProperty(name, DateTime.SpecifyKind(ManagementDateTimeConverter.ToDateTime(value), DateTimeKind.Local))); });

			// Win32_OperatingSystem reports these in kilobytes, while TotalPhysicalMemory is in
			// bytes. The suffix scales whatever unit the source uses.
			AddWmiProperties("Win32_OperatingSystem", ["FreePhysicalMemory", "FreeVirtualMemory"], (name, value) => { machineStat.AddProperty(new Statistic.StatisticProperty(name, FormatNumberTo4DigitsMaxWithUnitChar(long.Parse(value)))); });

			AddWmiProperties("Win32_ComputerSystem", ["DNSHostName", "Domain", "Manufacturer", "Model", "PartOfDomain", "SystemType"], (name, value) => { machineStat.AddProperty(new Statistic.StatisticProperty(name, value)); });

			AddWmiProperties("Win32_ComputerSystem", ["TotalPhysicalMemory"], (name, value) => { machineStat.AddProperty(new Statistic.StatisticProperty(name, FormatNumberTo4DigitsMaxWithUnitChar(long.Parse(value)))); });

			AddWmiProperties("Win32_BIOS", ["SerialNumber"], (name, value) => { machineStat.AddProperty(new Statistic.StatisticProperty(name, value)); });

			AddWmiProperties("Win32_DisplayConfiguration", ["Caption", "DriverVersion"], (name, value) => { machineStat.AddProperty(new Statistic.StatisticProperty($"Display {name}", value)); });

			// Check environment information - Processor Count
			machineStat.AddProperty(new Statistic.StatisticProperty("Processor Count", (long)Environment.ProcessorCount));

			// Check environment information - OS Version
			machineStat.AddProperty(new Statistic.StatisticProperty("OS Version", Environment.OSVersion.VersionString));

			// Check environment information - CLR Version
			machineStat.AddProperty(new Statistic.StatisticProperty("CLR version", Environment.Version.ToString()));

			// Add local IP address information
			try
			{
				// Addresses are numbered from 1. Any failure here drops all address properties,
				// but the remaining sections still run.
				var addresses = Dns.GetHostAddresses(string.Empty);
				for (var i = 0; i < addresses.Length; i++)
					machineStat.AddProperty(new Statistic.StatisticProperty($"IP Address [{i + 1}]", addresses[i].ToString()));
			}
			catch (Exception ex)
			{
				Logging.Default.Error("Unable to obtain local IP address information for statistical purposes.", ex);
			}

			// Add .Net Framework version
			try
			{
				// This returns null when no "Version" value is found. A malformed version string
				// throws, which is logged here.
				Version dotNetFrameworkVersion = DotNetFrameworkVersion();
				if (dotNetFrameworkVersion != null)
					machineStat.AddProperty(new Statistic.StatisticProperty(".Net Framework Version", dotNetFrameworkVersion.ToString()));
			}
			catch (Exception ex)
			{
				Logging.Default.Error("Error determining .Net Framework version information for statistical purposes.", ex);
			}

			// Add .Net 5 and Greater version
			try
			{
				// If one lookup throws, the lookups after it in this block are skipped, and so are
				// all three properties.
				Version dotNetRuntimeVersion = EnvironmentHelper.DotNetVersion("Microsoft.NETCore.App");
				Version dotNetWDFVersion = EnvironmentHelper.DotNetVersion("Microsoft.WindowsDesktop.App");
				Version dotNetASPAppVersion = EnvironmentHelper.DotNetVersion("Microsoft.AspNetCore.App");

				if (dotNetRuntimeVersion != null)
					machineStat.AddProperty(new Statistic.StatisticProperty(".Net - Runtime Version", dotNetRuntimeVersion.ToString()));

				if (dotNetWDFVersion != null)
					machineStat.AddProperty(new Statistic.StatisticProperty(".Net - Windows Desktop Runtime Version", dotNetWDFVersion.ToString()));

				if (dotNetASPAppVersion != null)
					machineStat.AddProperty(new Statistic.StatisticProperty(".Net - Aspnet Runtime Version", dotNetASPAppVersion.ToString()));
			}
			catch (Exception ex)
			{
				Logging.Default.Error("Error determining .Net Runtime versions information for statistical purposes.", ex);
			}
			return machineStat;
		}

		/// <summary>
		/// Reports on all drives on the machine. This may include free space, total drive space, etc.
		/// </summary>
		public void ReportStorageStatistics()
		{
			Statistic storageStatistics = GetStorageStatistics();

			Logging.Default.Statistic(storageStatistics);
		}

		/// <summary>
		/// Builds a <see cref="Statistic"/> on all drives on the machine. This may include free space, total drive space, etc.
		/// </summary>
		/// <returns>A <see cref="Statistic"/> containing details about storage on the machine.</returns>
		public static Statistic GetStorageStatistics()
		{
			var storageStat = new Statistic("System.Machine.Storage", true);

			// Collect information for each logical drive
			string[] drives = Environment.GetLogicalDrives();
			// Drives that are not ready are skipped silently. A failure on one drive is logged and
			// does not stop the others.
			foreach (var drive in drives)
			{
				try
				{
					var d = new DriveInfo(drive);
					if (!d.IsReady)
						continue;

					AddDriveProperties(storageStat, d.Name, d.DriveFormat, d.DriveType, d.RootDirectory.FullName, d.VolumeLabel, d.AvailableFreeSpace, d.TotalSize);
				}
				catch (Exception ex)
				{
					Logging.Default.Error($"Unable to obtain drive information ({drive}) for statistical purposes.", ex);
				}
			}

			// Look for Volumes mounted to the drive. This may not be supported in all environments
			try
			{
				// Only ManagementException is caught below. Any other exception from a volume
				// escapes to the caller.
				var searcher = new ManagementObjectSearcher("Select * from Win32_Volume");
				foreach (ManagementObject d in searcher.Get())
				{
					string strDriveName = d["Name"].ToString();
					// IndexOf returns -1 or a smaller index, so this condition always holds. The
					// result is the text up to and including the first backslash, e.g.
					// "C:\Mounts\Data\" gives "C:\". A name without a backslash gives an empty
					// string.
					string strDriveLetter = strDriveName.IndexOf("\\") < strDriveName.Length
						? strDriveName.Substring(0, strDriveName.IndexOf("\\") + 1)
						: strDriveName;
					// WMI returns DriveType as a number, and Enum.Parse accepts the numeric
					// string.
					var enumDriveType = (DriveType)Enum.Parse(typeof(DriveType), d["DriveType"].ToString());

					// Ignore volumes that are not mounted/available as a separate drive
					if (strDriveName.Equals(d["DeviceID"]) || enumDriveType == DriveType.CDRom || strDriveName.Equals(strDriveLetter))
						continue;

					AddDriveProperties(storageStat, strDriveName, d["FileSystem"]?.ToString(), enumDriveType, strDriveLetter, d["Label"]?.ToString(), Convert.ToInt64(d["FreeSpace"]), Convert.ToInt64(d["Capacity"]));
				}
			}
			catch (ManagementException ex)
			{
				Logging.Default.Error("Could not read any mounted volume data.", ex);
			}

			return storageStat;
		}

		/// <summary>
		/// Reports on the environment itself, including security values like key sizes.
		/// </summary>
		public void ReportSecurityStatistics()
		{
			// Failures are caught here so that storage reporting in Process still runs.
			try
			{
				Statistic securityStats = GetSecurityStatistics();

				Logging.Default.Statistic(securityStats);
			}
			catch (Exception ex)
			{
				Logging.Default.Warning("Unable to publish security statistics.", ex);
			}
		}

		public static Statistic GetSecurityStatistics()
		{
			var s = new Statistic("System.Machine.Security", true);

			// A single legal range is reported without an index. Several ranges are indexed from
			// 0, unlike IP addresses, which start at 1.
			var asym = new RSACryptoServiceProvider();
			if (asym.LegalKeySizes.Length == 1)
				s.AddProperty(new Statistic.StatisticProperty("RSA - Max Key Size", (long)asym.LegalKeySizes[0].MaxSize));
			else
			{
				for (int i = 0; i < asym.LegalKeySizes.Length; i++)
				{
					KeySizes keySize = asym.LegalKeySizes[i];

					s.AddProperty(new Statistic.StatisticProperty($"RSA - Max Key Size [{i}]", (long)keySize.MaxSize));
				}
			}

			// The same naming rule applies as for RSA.
			var sym = Aes.Create();
			if (sym.LegalKeySizes.Length == 1)
				s.AddProperty(new Statistic.StatisticProperty("AES - Max Key Size", (long)sym.LegalKeySizes[0].MaxSize));
			else
			{
				for (int i = 0; i < sym.LegalKeySizes.Length; i++)
				{
					KeySizes keySize = sym.LegalKeySizes[i];

					s.AddProperty(new Statistic.StatisticProperty($"AES - Max Key Size [{i}]", (long)keySize.MaxSize));
				}
			}

			return s;
		}

		/// <summary>
		/// Gets the latest version number for the Microsoft .NET Framework that is installed on the machine.
		/// </summary>
		/// <returns>A <see cref="Version"/> that represents the latest version number for the Microsoft .NET Framework installed on this machine. This will return <c>null</c> if nothing appears to be installed.</returns>
		public static Version DotNetFrameworkVersion()
		{
			Version version = null;
			RegistryKey installed_versions = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Net Framework Setup\\NDP", false);
			// The highest "Version" value across all child keys wins, whatever the order of
			// enumeration. Without the NDP key nothing is installed and null is returned.
			foreach (var sub_key_name in installed_versions?.GetSubKeyNames() ?? new string[0])
			{
				var temp_key = installed_versions.OpenSubKey(sub_key_name, false);

				string[] temp_key_value_names = temp_key.GetValueNames();
				Version match_version = null;
				foreach (var value_name in temp_key_value_names)
				{
					if (value_name.Equals("Version", StringComparison.InvariantCultureIgnoreCase))
					{
						var ver = temp_key.GetValue(value_name, null);
						if (ver != null)
						{
							match_version = new Version(ver.ToString());
							if ((version == null) || (match_version > version))
								version = match_version;
							// Only the first non-null "Version" value in a key is used.
							break;
						}
					}
				}

				// All needed information was not in this key, let's dig deeper
				if (match_version == null)
				{
					// This searches one level deeper only when the key itself had no version.
					// Every grandchild key is checked and compared against the running maximum.
					foreach (var sub_sub_name in temp_key.GetSubKeyNames())
					{
						var sub_sub_key = temp_key.OpenSubKey(sub_sub_name);
						string[] names_in_key = sub_sub_key.GetValueNames();
						foreach (var value_name in names_in_key)
						{
							if (value_name.Equals("Version", StringComparison.InvariantCultureIgnoreCase))
							{
								var ver2 = sub_sub_key.GetValue(value_name, null);
								if (ver2 != null)
								{
									match_version = new Version(ver2.ToString());
									if (version == null || match_version > version)
										version = match_version;
									break;
								}
							}
						}
					}
				}
			}

			return version;
		}

		#endregion

		#region Methods - Private

		/// <summary>
		/// Adds all common drive details to a <see cref="Statistic"/> in a consistent and DRY manner.
		/// </summary>
		/// <param name="stat">The <see cref="Statistic"/> to add properties to. The properties will be namespaced by the <paramref name="driveName"/>.</param>
		/// <param name="driveName">The name of the drive. The <paramref name="stat"/>'s properties will be namespaced by this value.</param>
		/// <param name="driveFormat">The drive format of the drive that will be set to the drive's name in the namespace "drive format".</param>
		/// <param name="driveType">The drive's type that will be set to the drive's name in the namespace "drive type".</param>
		/// <param name="rootDirectory">The drive's root directory that will be set to the drive's name in the namespace "root directory".</param>
		/// <param name="volumeLabel">The drive's volume label that will be set to the drive's name in the namespace "volume label".</param>
		/// <param name="freeSpace">The amount of free space on the drive that will be set to the drive's name in the namespace "available free space".</param>
		/// <param name="totalSize">The total space on the drive that will be set to the drive's name in the namespace "total size".</param>
		private static void AddDriveProperties(Statistic stat, string driveName, string driveFormat, DriveType driveType, string rootDirectory, string volumeLabel, long freeSpace, long totalSize)
		{
			// Property names look like "C:\ - DriveType", keyed by drive or volume name.
			var namespaceFormat = "{0} - {1}";

			// Add this drive to the statistic container
			stat.AddProperty(new Statistic.StatisticProperty(string.Format(namespaceFormat, driveName, "DriveFormat"), driveFormat));
			stat.AddProperty(new Statistic.StatisticProperty(string.Format(namespaceFormat, driveName, "DriveType"), driveType.ToString()));
			stat.AddProperty(new Statistic.StatisticProperty(string.Format(namespaceFormat, driveName, "RootDirectory"), rootDirectory));
			stat.AddProperty(new Statistic.StatisticProperty(string.Format(namespaceFormat, driveName, "VolumeLabel"), volumeLabel));
			stat.AddProperty(new Statistic.StatisticProperty(string.Format(namespaceFormat, driveName, "AvailableFreeSpace"), FormatNumberTo4DigitsMaxWithUnitChar(freeSpace)));
			stat.AddProperty(new Statistic.StatisticProperty(string.Format(namespaceFormat, driveName, "TotalSize"), FormatNumberTo4DigitsMaxWithUnitChar(totalSize)));
		}

		/// <summary>
		/// Formats the input integer <paramref name="number"/> to a abbrivated text value to be rendered in UIs.
		/// </summary>
		/// <param name="number">The integer to be formatted.</param>
		/// <returns>A neatly formatted string.</returns>
		public static string FormatNumberTo4DigitsMaxWithUnitChar(long number)
		{
			// Thresholds are decimal but divisors are binary. For example, 9999 prints as "9999",
			// 20000 prints as "19.5K" (20000/1024 ≈ 19.53), and 12,000,000 prints as "11.4M". Zero
			// and negative values print unchanged.
			if (number < 10000) return string.Format("{0}", number);
			else if (number < 10000000) return string.Format("{0:#.#}K", number / 1024.0);
			else if (number < 10000000000) return string.Format("{0:#.#}M", number / 1048576.0);
			else if (number < 100000000000000) return string.Format("{0:#.#}G", number / 1073741824.0);
			else return string.Format("{0:#.#}T", number / 1099511627776.0);
		}

		/// <summary>
		/// Adds all WMI properties of a specific WMI table to the <paramref name="valueHandler"/> (given the WMI property is specified in this method's code).
		/// </summary>
		/// <param name="tableToQuery">The name of the table to query.</param>
		/// <param name="itemsToReport">A collection of property names that the <paramref name="valueHandler"/> should handle the value of.</param>
		/// <param name="valueHandler">A callback that stores the names and value of WMI items (specified by <paramref name="itemsToReport"/>).</param>
		private static void AddWmiProperties(string tableToQuery, List<string> itemsToReport, Action<string, string> valueHandler)
		{
			try
			{
				// Every property of every instance is fetched and filtered here. A table with
				// several instances, such as multiple displays, adds the same property name more
				// than once.
				var searcher = new ManagementObjectSearcher("SELECT * FROM " + tableToQuery);
				var moc = searcher.Get();
				foreach (ManagementObject o in moc)
				{
					foreach (var prop in o.Properties)
					{
						// Null, empty and whitespace-only values are skipped, so a requested
						// property may be missing from the statistic.
						if (prop == null || prop.Value == null)
							continue;

						if (!itemsToReport.Contains(prop.Name))
							continue;

						string strVal = prop.Value.ToString().Trim();
						if (string.IsNullOrEmpty(strVal))
							continue;

						valueHandler.Invoke(prop.Name, strVal);
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure, including a parse error in the handler, ends this table's remaining
				// instances and properties. Other tables are still queried.
				Logging.Default.Error($"Unable to retrieve statistics from the following table: {tableToQuery}.", ex);
			}
		}

		#endregion

		/// <summary>
		/// Represents a configuration to for the <see cref="SystemStatisticsMonitor"/>.
		/// </summary>
		public class SystemStatisticsMonitorConfiguration : IntervalBasedMonitorConfiguration
		{
			/// <summary>
			/// Creates a configuration for the <see cref="SystemStatisticsMonitor"/> using the default values.
			/// </summary>
			/// <remarks>
			/// The following default values are initialized:
			/// <list type="bullet">
			///		<item><see cref="MonitorConfiguration.Enabled"/>:= <c>false</c></item>
			/// </list>
			/// </remarks>
			public SystemStatisticsMonitorConfiguration()
			{
				// By default, we aren't enabled
				Enabled = false;
			}
		}
	}
}
