/*
 * Treats a connection string as PostgreSQL when it contains "database=", ignoring case; null input
 * throws.
 */
using System;
using System.Net.Sockets;
using System.Data.Common;
using System.Data.SqlClient;

namespace Meltavex.Common.Configuration
{
	public class ConnectionStringHelper
    {
		public static bool IsPostgreSQL(string connectionString)
		{
			return connectionString.ToLower().Contains("database=");
		}
    }    
}
