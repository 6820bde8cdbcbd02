using System.Collections.Generic;
using System.Linq;

namespace Meltavex.PostgreSql.InstallationSupport.HbaConfigFileManagement
{
	public partial class HbaConfigurationMigrator
	{
		/// <summary>
		/// Starts from the updated install's file and gives every user that has active rows of its
		/// own in the original file the same access there: the same-host and samenet methods that
		/// admitted the user, replication when the user had it, and its foreign network rows. Rows
		/// are placed the way ModernHbaConfigurationManager places them, so the updated file must be
		/// in the product's format.
		/// </summary>
		private static string[] GetModernToModernMergedContent(PgSqlVersion originalVersion, string[] originalContent, PgSqlVersion updatedVersion, string[] updatedContent)
		{
			var content = updatedContent;

			var activeEntries = ModernHbaConfigurationManager.GetEntries(originalContent)
				.Where(e => e.ParsedSuccessfully && !e.IsEntireRowComment)
				.ToArray();

			foreach (var userName in activeEntries.Select(e => e.UserName).Where(u => u != "all").Distinct())
			{
				var rows = activeEntries.Where(e => e.UserName == userName).ToArray();

				// The first row that admits the user, its own or an "all" row, is the one the server
				// used.
				var localEntry = activeEntries.FirstOrDefault(e => e.IsSameHostEntry && e.Database == "all" && (e.UserName == userName || e.UserName == "all"));
				var networkEntry = activeEntries.FirstOrDefault(e => e.IsSameNetEntry && e.Database == "all" && (e.UserName == userName || e.UserName == "all"));

				if (localEntry == null && networkEntry == null)
				{
					continue;
				}

				var localMethod = (localEntry ?? networkEntry).AuthenticationMethod;
				var networkMethod = (networkEntry ?? localEntry).AuthenticationMethod;
				var includeReplication = rows.Any(e => e.ForReplication && (e.IsSameHostEntry || e.IsSameNetEntry));

				var foreignEntries = new List<HbaConfigurationEntry>();

				foreach (var row in rows.Where(e => !e.IsSameHostEntry && !e.IsSameNetEntry && e.Address != SslEnabledHbaConfigurationEntry.IPv4Loopback))
				{
					if (foreignEntries.Any(f => f.Address == row.Address && f.Database == row.Database && f.AuthenticationMethod == row.AuthenticationMethod.ToString()))
					{
						continue;
					}

					foreignEntries.Add(new HbaConfigurationEntry(userName, row.Address, false)
					{
						Database = row.Database,
						PgAuthenticationMethod = row.AuthenticationMethod
					});
				}

				content = ModernHbaConfigurationManager.GetChangesForSetUserAccess(content, userName, includeReplication, networkMethod, localMethod, foreignEntries.ToArray()) ?? content;
			}

			return content;
		}
	}
}
