/*
 * Fixes a main connection string at construction and derives the local one by adding one to its
 * port, so port 5432 gives 5433.
 */
using System;
using System.Data.Common;
using Npgsql;

namespace Meltavex.Data.Npgsql
{
	public class IsolatedConnectionStringSource : NpgsqlConnectionStringSourceBase
	{
		private readonly string _main;
		private readonly string _local;

		public IsolatedConnectionStringSource(string mainConnectionString)
		{
			// Cleaning keeps only the supported keywords, so any other key in the input is lost; a
			// missing user name then defaults to the lowercased OS account name.
			mainConnectionString = mainConnectionString.CleanConnectionStringOptions();
			var mainBuilder = new NpgsqlConnectionStringBuilder(mainConnectionString);
			if (string.IsNullOrEmpty(mainBuilder.Username))
			{
				mainBuilder.Username = Environment.UserName.ToLowerInvariant();
			}

			_main = mainBuilder.ConnectionString;

			mainBuilder.Port++;
			_local = mainBuilder.ConnectionString;
		}

		public override string GetConnectionString(bool local)
		{
			return !local ? _main : _local;
		}
	}
}
