/*
 * Describes one PostgreSQL install rooted at a directory. The root must contain bin\postgres.exe,
 * which is run with --version to learn the exact version. The directory's own name becomes the
 * feature version text, which is used for display, hashing and equality.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Meltavex.PostgreSql.InstallationSupport
{
	public class InstalledVersion
	{
		public readonly string VersionRootLocation;
		public readonly string BinDirectory;
		public readonly string FeatureVersionText;
		public readonly PgSqlVersion FullVersion;

		public InstalledVersion(string locationRoot)
		{
			var locationDir = new DirectoryInfo(locationRoot);
			VersionRootLocation = locationDir.FullName;
			BinDirectory = Path.Combine(VersionRootLocation, "bin");

			var binDir = new DirectoryInfo(BinDirectory);
			var exeFile = new FileInfo(Path.Combine(binDir.FullName,
													VersionManager.PostgreSqlExeName));

			if (!exeFile.Exists)
			{
				throw new FileNotFoundException("The PostgreSQL executable could not be found.");
			}

			var info = new ProcessStartInfo();
			info.FileName = exeFile.FullName;
			info.Arguments = "--version";
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.CreateNoWindow = true;

			using (var process = Process.Start(info))
			{
				if (process == null)
				{
					throw new Exception("Could not start the PostgreSQL executable.");
				}

				// Output is read to the end before parsing. The usual form "postgres (PostgreSQL)
				// 17.2" splits on spaces into three words, and the third, "17.2", becomes
				// FullVersion.
				var result = process.StandardOutput.ReadToEnd().Trim();

				if (string.IsNullOrEmpty(result))
				{
					throw new Exception("Could not get the version from the PostgreSQL executable.");
				}

				FullVersion = new PgSqlVersion(result.Split(' ')[2]);
			}

			// For a root ending in \17 this is "17", whatever full version the executable reports.
			FeatureVersionText = locationDir.Name;
		}

		public override string ToString()
		{
			return FeatureVersionText;
		}

		public override int GetHashCode()
		{
			return FeatureVersionText.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			// Compares ordinally against any object's ToString, so an install in a folder named 17
			// equals the string "17" too.
			return FeatureVersionText.Equals(obj.ToString());
		}
	}
}
