/*
 * Moves the settings of an older PostgreSQL pg_hba.conf into the file of a newer install. The
 * constructor checks that both files exist and that the versions are in order. Migrate then reads
 * both files, merges them through GetModernToModernMergedContent and writes the result over the
 * updated file.
 */
using System;
using System.IO;

namespace Meltavex.PostgreSql.InstallationSupport.HbaConfigFileManagement
{
	public partial class HbaConfigurationMigrator
	{
		public PgSqlVersion OriginalVersion { get; }
		public PgSqlVersion UpdatedVersion { get; }
		public string OriginalFile { get; }
		public string UpdatedFile { get; }

		public HbaConfigurationMigrator(PgSqlVersion originalVersion, PgSqlVersion updatedVersion, string originalFile, string updatedFile)
		{
			if (!File.Exists(originalFile))
			{
				throw new FileNotFoundException(originalFile);
			}

			if (!File.Exists(updatedFile))
			{
				throw new FileNotFoundException(updatedFile);
			}

			// Equal versions are allowed; only an original newer than the updated one is refused.
			// If either version is null, the > operator returns false, so nothing is thrown.
			if (originalVersion > updatedVersion)
			{
				throw new NotSupportedException();
			}

			OriginalVersion = originalVersion;
			UpdatedVersion = updatedVersion;
			OriginalFile = originalFile;
			UpdatedFile = updatedFile;
		}

		public void Migrate()
		{
			var originalContent = File.ReadAllLines(OriginalFile);
			var updatedContent = File.ReadAllLines(UpdatedFile);
			string[] outContent = null;

			outContent = GetModernToModernMergedContent(OriginalVersion, originalContent, UpdatedVersion, updatedContent);

			// The updated file is overwritten in place, while the original file is only read.
			File.WriteAllLines(UpdatedFile, outContent);
		}
	}
}
