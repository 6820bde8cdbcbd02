/*
 * Finds, installs and inspects PostgreSQL builds under a root directory, by default Program
 * Files\PostgreSQL, where each install sits in a folder named by its major version with
 * bin\postgres.exe inside. Binary zip archives under the install package root are parsed from
 * their file names, filtered by OS bitness and extracted into that layout. A pg_hba.conf.sample
 * shipped beside the assembly then replaces the one in share. Discovery builds an InstalledVersion
 * per folder, which launches postgres.exe, and the newest pgAdmin 4 installer is picked by file
 * name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Reflection;

namespace Meltavex.PostgreSql.InstallationSupport
{
    public class VersionManager
    {
		internal const string PostgreSqlExeName = "postgres.exe";

		private const string _X64Designator = "x64";
		public const string ZipExtension = ".zip";
        private static string _PostgreSqlRoot;
		/// <summary>
		/// Read only by GetAccessory, where it enables the search for an Install Packages folder
		/// above the assembly.
		/// </summary>
		public static bool DeveloperMode;

		private string _archiveSearchName;

		/// <summary>
		/// Resolved lazily and cached, and the directory is created the first time if it is
		/// missing. An empty or whitespace value set through OverRidePostgreSqlRoot falls back to
		/// this default on the next read.
		/// </summary>
		internal static string PostgreSqlRoot
		{
			get
			{
				if (string.IsNullOrWhiteSpace(_PostgreSqlRoot))
				{
					var programFiles = Environment.GetEnvironmentVariable("programfiles");

					if (string.IsNullOrWhiteSpace(programFiles))
					{
						throw new Exception("Program Files directory is not defined.");
					}

					_PostgreSqlRoot = Path.Combine(programFiles, "PostgreSQL");

					if (!Directory.Exists(_PostgreSqlRoot))
					{
						Directory.CreateDirectory(_PostgreSqlRoot);
					}
				}

				return _PostgreSqlRoot;
			}
		}

        /// <summary>
        /// Used as given: the path is not checked for existence and no directory is created.
        /// </summary>
        public static void OverRidePostgreSqlRoot(string postgreSqlRoot)
        {
            _PostgreSqlRoot = postgreSqlRoot;
        }

		/// <summary>
		/// Expects the bin directory itself. Its parent is what InstalledVersion receives, so the
		/// parent's name becomes FeatureVersionText.
		/// </summary>
		public static InstalledVersion GetInstalledVersionFromPath(string binLocation)
		{
			if (string.IsNullOrWhiteSpace(binLocation))
			{
				throw new FileNotFoundException("The PostgreSQL executable could not be found because no location was provided.");
			}

			var binLocationInfo = new DirectoryInfo(binLocation);

			if (binLocationInfo == null || !binLocationInfo.Exists)
			{
				throw new FileNotFoundException("The PostgreSQL location could not be found.");
			}

			var exeFile = new FileInfo(Path.Combine(binLocationInfo.FullName,
													PostgreSqlExeName));

			if (binLocationInfo.Parent == null || exeFile == null || !exeFile.Exists)
			{
				throw new FileNotFoundException("The PostgreSQL executable could not be found.");
			}

			return new InstalledVersion(binLocationInfo.Parent.FullName);
		}

		public class PostgreSqlArchive
		{
			public readonly bool Is64Bit;
			public readonly string FullPath;
			public readonly PgSqlVersion Version;

			public PostgreSqlArchive(string fullPath)
			{
				if (!File.Exists(fullPath))
				{
					throw new FileNotFoundException("Unable to find the PostgreSQL binary archive.",
													fullPath);
				}

				ParseFileName(fullPath, out Is64Bit, out Version);
				FullPath = fullPath;
			}

			/// <summary>
			/// Reads only the file name. Any "x64" marks the archive as 64-bit, and the second
			/// hyphen-separated piece is the version. So postgresql-17.2-1-windows-x64-binaries.zip
			/// gives 17.2 and 64-bit, and a name without a hyphen throws IndexOutOfRangeException.
			/// </summary>
			public static void ParseFileName(string fileName, out bool is64Bit, out PgSqlVersion version)
			{
				var file = new FileInfo(fileName);

				is64Bit = file.Name.Contains(_X64Designator);

				var versionString = file.Name.Split(new char[] { '-' });
				version = new PgSqlVersion(versionString[1]);
			}
		}

		public static InstalledVersion InstallFromArchive(string archiveFullName)
		{
			var is64Bit = false;
			PgSqlVersion pgVersion;

			PostgreSqlArchive.ParseFileName(archiveFullName, out is64Bit, out pgVersion);

			var featureVersion = pgVersion.FeatureVersion;
			// The folder is named by the major number alone, so a 17.2 archive goes to <root>\17,
			// and any later 17.x archive is refused below once that folder has postgres.exe.
			var rootDirectoryName = Path.Combine(PostgreSqlRoot, featureVersion);
			var binDirectoryName = Path.Combine(rootDirectoryName, "bin");
			var shareDirectoryName = Path.Combine(rootDirectoryName, "share");

			var exeName = Path.Combine(binDirectoryName, PostgreSqlExeName);

			if (File.Exists(exeName))
			{
				throw new NotSupportedException("Unable to install this archive because an install already exists in the target location");
			}

			var fileManager = new PostgreSqlFileManager();

			fileManager.ExtractPostgreSQLArchive(archiveFullName,
												 rootDirectoryName);

			// The sample is looked up beside the executing assembly, for example
			// pg_hba.conf.sample17 for a 17.x archive. This check runs after extraction, so a
			// missing sample leaves the extracted files in place, and the exception carries the
			// searched path in Data["FileLocation"].
			var versionedSampleConfigurationName = $"pg_hba.conf.sample{featureVersion}";
			var versionedSampleConfigurationPath = Path.Combine(Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName,
																versionedSampleConfigurationName);

			if (!File.Exists(versionedSampleConfigurationPath))
			{
				throw new FileNotFoundException("Could not find a version specific pg_hba.config.sample file.")
				{
					Data = 
					{
						["FileLocation"] = versionedSampleConfigurationPath
					}
				};
			}

			var versionSpecificConfigurationPath = Path.Combine(shareDirectoryName, "pg_hba.conf.sample");

			// v17.2 include an externalization of the pg_hba sample configuration that does not include the v10 method that we need to include in our installations.
			File.Copy(versionedSampleConfigurationPath, versionSpecificConfigurationPath, true);

			return new InstalledVersion(rootDirectoryName);
		}

		public static InstalledVersion[] FindInstalledPostgreSqlVersions()
		{
			var versions = new List<InstalledVersion>();

			var dir = new DirectoryInfo(PostgreSqlRoot);

			// Only top-level folders named like 9.6 or 17 that hold bin\postgres.exe are kept.
			// Each kept folder starts postgres.exe once, and any failure there reaches the caller.
			foreach (var directory in dir.GetDirectories("*", SearchOption.TopDirectoryOnly))
			{
				Version v;
				int maj;
				if (System.Version.TryParse(directory.Name, out v) || int.TryParse(directory.Name, out maj))
				{
					if (File.Exists(Path.Combine(directory.FullName, "bin", PostgreSqlExeName)))
					{
						versions.Add(new InstalledVersion(directory.FullName));
					}
				}
			}

			return versions.ToArray();
		}

		public static InstalledVersion GetLatestInstalledPostgreSqlVersion()
		{
			var versions = FindInstalledPostgreSqlVersions();

			if (versions == null || !versions.Any())
			{
				return null;
			}

			// Ordered by the versions the executables report, not by folder names.
			return versions.OrderBy(a => a.FullVersion).Last();
		}

		public static InstalledVersion GetInstalledFeatureVersion(PgSqlVersion featureVersion)
		{
			var versions = FindInstalledPostgreSqlVersions();

			if (versions == null || !versions.Any())
			{
				return null;
			}

			// Keeps installs with the requested major number and returns the highest, or null when
			// none match.
			return versions.Where(iv => iv.FullVersion.IsSameFeatureVersionAs(featureVersion)).OrderBy(a => a.FullVersion).LastOrDefault();
		}

		public static bool IsVersionInstalled(string archiveName, bool majorMinorOnly)
		{
			var is64Bit = false;
			PgSqlVersion requestedVersion;

			PostgreSqlArchive.ParseFileName(archiveName, out is64Bit, out requestedVersion);

			var installedVersions = FindInstalledPostgreSqlVersions();

			foreach (var installedVersion in installedVersions)
			{
				var requestedFeatureVersion = requestedVersion.FeatureVersion;

				// Matching compares the folder name as text with the major number, so a folder
				// named 17.0 never matches a 17.x request.
				if (installedVersion.FeatureVersionText == requestedFeatureVersion)
				{
					// A major match alone is enough here. Otherwise the full versions must be
					// equal under Version rules, where 17.2 and 17.2.0 differ.
					if (majorMinorOnly)
					{
						return true;
					}

					if(installedVersion.FullVersion == requestedVersion)
					{
						return true;
					}
				}
			}

			return false;
		}

		public static PostgreSqlArchive[] FindAvailableArchives()
		{
			var matches = new List<PostgreSqlArchive>();
			var location = PostgreSqlFileManager.GetInstallPackageRoot();

			var root = new DirectoryInfo(location);

			if (!root.Exists)
			{
				return new PostgreSqlArchive[0];
			}

			// Searches subfolders as well, for any name ending in binaries.zip.
			var all = root.GetFiles("*binaries.zip", SearchOption.AllDirectories);

			foreach (var archive in all)
			{
				// An archive whose name can't be parsed is written to Trace and skipped, so one
				// bad file doesn't fail the whole search.
				try
				{
					var a = new PostgreSqlArchive(archive.FullName);

					// if it's 64-bit but the OS is 32-bit, ignore it, if it's 32-bit but the OS is 64-bit, ignore it
					if (Environment.Is64BitOperatingSystem == a.Is64Bit)
					{
						matches.Add(a);
					}
				}
				catch (Exception)
				{
					Trace.WriteLine("Unable to process " + archive.FullName);
				}
			}

			return matches.OrderBy(v => v.Version).ToArray();
		}

		public static Version ExtractVersionFromPgAdmin4Installer(string fileName)
		{
			if (string.IsNullOrWhiteSpace(fileName))
			{
				throw new ArgumentNullException("fileName");
			}

			if (fileName.Contains(Path.DirectorySeparatorChar))
			{
				fileName = Path.GetFileName(fileName);
			}

			if (!fileName.StartsWith("pgadmin4-"))
			{
				throw new Exception("Unrecognized filename format for PG Admin 4");
			}

			// Takes the text between the first and last hyphens, so pgadmin4-8.12-x64.exe gives
			// 8.12. Version.Parse needs at least a major and a minor, so a bare 8 there throws.
			var startIndex = fileName.IndexOf('-') + 1;
			var endIndex = fileName.LastIndexOf('-');

			if (endIndex <= 0)
			{
				throw new Exception("Unrecognized filename format for PG Admin 4");
			}

			return Version.Parse(fileName.Substring(startIndex, endIndex - startIndex));
		}

		public static string FindLatestPgAdmin4Installer()
        {
			return FindLatestPgAdmin4Installer(GetPgAdmin4Installers());
        }

		internal static string FindLatestPgAdmin4Installer(string[] availableInstallers)
		{

			// Because the start is 1.0 and the comparison is strict, installers at or below 1.0
			// are never chosen, and on a tie the first listed wins. An unreadable name throws and
			// ends the search.
			Version currentLatest = new Version(1, 0);
			string currentLatestInstaller = null;
			foreach (string installer in availableInstallers)
			{
				var version = ExtractVersionFromPgAdmin4Installer(installer);

				if (version > currentLatest)
				{
					currentLatest = version;
					currentLatestInstaller = installer;
				}
			}

			if (currentLatestInstaller == null)
			{
				throw new FileNotFoundException("No PgAdmin4 installers could be found.");
			}

			return currentLatestInstaller;
		}

		private static string[] GetPgAdmin4Installers()
        {
			// Only the x64 folder of the install package root is searched, at its top level.
			return Directory.GetFiles(Path.Combine(PostgreSqlFileManager.GetInstallPackageRoot(), _X64Designator), "pgadmin4-*.exe", SearchOption.TopDirectoryOnly);	
		}
		public string ArchiveSearchName
		{
			get
			{
				// Built once per instance: "*" on a 32-bit OS and "*x64*" on a 64-bit one.
				if (string.IsNullOrWhiteSpace(_archiveSearchName))
				{
					_archiveSearchName = "*";

					if (Environment.Is64BitOperatingSystem)
					{
						_archiveSearchName += string.Format("{0}*", _X64Designator);
					}
				}

				return _archiveSearchName;
			}
		}

		[Obsolete]
		public string GetAccessory(string filename, bool just32BitFiles)
		{
			var exeLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

			if (exeLocation == null)
			{
				throw new NotSupportedException();
			}

			var testLocation = Path.Combine(exeLocation,
											"Server",
											_X64Designator);
			// A Server\x64 folder beside the assembly is used only for non-zip files on a 64-bit
			// OS without just32BitFiles; otherwise the assembly folder stays. Without that folder,
			// the x64 or x86 subfolder is chosen by bitness and the flag.
			if (Directory.Exists(testLocation))
			{
				if (!filename.EndsWith(ZipExtension) && Environment.Is64BitOperatingSystem && !just32BitFiles)
				{
					exeLocation = testLocation;
				}
			}
			else
			{
				if (Environment.Is64BitOperatingSystem && !just32BitFiles)
				{
					exeLocation = Path.Combine(exeLocation,
											   _X64Designator);
				}
				else
				{
					exeLocation = Path.Combine(exeLocation,
											   "x86");
				}
			}

			// A wildcard name returns the first file Directory.GetFiles lists in the chosen
			// folder, or throws FileNotFoundException when none match.
			if (filename.Contains("*"))
			{
				if (!Directory.Exists(exeLocation))
				{
					throw new DirectoryNotFoundException();
				}

				var matches = Directory.GetFiles(exeLocation,
												 filename);

				foreach (var match in matches)
				{
					return match;
				}

				throw new FileNotFoundException("Could not find the install package");
			}

			// A plain name is combined with the folder and returned whether or not the file exists
			// there.
			exeLocation = Path.Combine(exeLocation,
									   filename);

			// The check is on the bare filename, resolved against the current directory. The walk
			// starts at the assembly file and climbs through its parents, stopping before the
			// drive root, until it finds a folder named Utilities.
			if (DeveloperMode && !File.Exists(filename))
			{
				DirectoryInfo location = new DirectoryInfo(Assembly.GetExecutingAssembly().Location);
				string utilitiesPath = null;

				while (location != null && location.FullName != location.Root.FullName)
				{
					if (location.Name.Equals("Utilities", StringComparison.CurrentCultureIgnoreCase))
					{
						utilitiesPath = location.FullName;
						break;
					}

					location = location.Parent;
				}

				if (!string.IsNullOrWhiteSpace(utilitiesPath))
				{
					var installPackages = Path.Combine(utilitiesPath, @"PostgreSQL.Installer\Install Packages");
					var subFolder = (!Environment.Is64BitOperatingSystem || just32BitFiles) ? "x86" : _X64Designator;
					var fullTestPath = Path.Combine(installPackages, subFolder, filename);

					// The developer path replaces the result only when the file exists there.
					if (File.Exists(fullTestPath))
					{
						exeLocation = fullTestPath;
					}
				}
			}

			return exeLocation;
		}
	}
}
