/*
 * Reports where and how this server runs: the machine name, the database host from the default
 * connection string, and its role as active, isolated or backup via ProductDataProvider. The
 * static methods do the work, and the explicit interface members forward to them.
 */
using System;
using Meltavex.Data;
using Meltavex.Instrumentation;
using Npgsql;
namespace Meltavex.Security
{
	public class ServerDiagnostics : ApplicationDiagnostics, IServerDiagnostics, IApplicationDiagnostics, IDiagnostics
	{
		public static string GetSqlInstanceInfo()
		{
			// Parses the connection string with Npgsql's builder and returns only its Host part.
			return new NpgsqlConnectionStringBuilder(DbHelper.DefaultConnectionStringSource.GetConnectionString(false)).Host;
		}

		public static string GetServerName()
		{
			return Environment.MachineName;
		}

		public static ServerMode GetServerMode()
		{
			// Active is checked first, so a server reporting both active and isolated is Active. A
			// server that is neither is treated as Backup.
			if (ProductDataProvider.Current.IsActiveServer())
			{
				return ServerMode.Active;
			}
			if (ProductDataProvider.Current.IsIsolated())
			{
				return ServerMode.Isolated;
			}
			return ServerMode.Backup;
		}

		public static bool IsPreferredBackupServer()
		{
			return ProductDataProvider.Current.IsPreferredBackupServer();
		}

		string IServerDiagnostics.GetServerName()
		{
			return GetServerName();
		}

		string IServerDiagnostics.GetSqlInstanceInfo()
		{
			return GetSqlInstanceInfo();
		}

		ServerMode IServerDiagnostics.GetServerMode()
		{
			return GetServerMode();
		}

		ApplicationIdentification IApplicationDiagnostics.Identification => new ApplicationIdentification(true);

		StatisticInfo[] IApplicationDiagnostics.GetCurrentStateInformation()
		{
			return ApplicationDiagnostics.GetCurrentState();
		}

		/// <summary>
		/// Runs no checks, so the call always succeeds.
		/// </summary>
		void IDiagnostics.Test()
		{
		}
	}
}
