/*
 * Answers status and recovery questions for any Npgsql source by querying through NpgsqlHelper
 * with the main, non-local connection string; IsInRecovery fetches a fresh status on every call.
 */
using Meltavex.Data;

namespace Meltavex.Data.Npgsql
{
	public abstract class NpgsqlConnectionStringSourceBase : ConnectionStringSourceBase
	{
		protected override DbStatus GetDbStatus()
		{
			string connectionString = GetConnectionString(false);
			return ((IDbHelper)new NpgsqlHelper()).GetDbStatus(connectionString);
		}

		protected override bool IsInRecovery()
		{
			var dbStatus = GetDbStatus();
			return dbStatus.IsInRecovery;
		}
	}
}
