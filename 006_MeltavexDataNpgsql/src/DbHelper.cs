using System.Data.Common;
using Meltavex.Common.Configuration;
using Meltavex.Data.Npgsql;

namespace Meltavex.Data
{
	/// <summary>
	/// The process-wide database helper and connection-string source.
	/// </summary>
	public static class DbHelper
	{
		private static IConnectionStringSource _defaultConnectionStringSource;

		public static IDbHelper DefaultHelper { get; } = new NpgsqlHelper();

		/// <summary>
		/// Unless set, built on first use from the product's settings: the isolated connection string on an
		/// isolated server, else the host and port of the product's connection string.
		/// </summary>
		public static IConnectionStringSource DefaultConnectionStringSource
		{
			get { return _defaultConnectionStringSource ?? (_defaultConnectionStringSource = CreateConnectionStringSource(ProductSettings.Current)); }
			set { _defaultConnectionStringSource = value; }
		}

		private static IConnectionStringSource CreateConnectionStringSource(ProductSettings settings)
		{
			if (settings.IsIsolated)
			{
				return new IsolatedConnectionStringSource(settings.IsolatedConnectionString);
			}

			string options = settings.ConnectionString.CleanConnectionStringOptions();
			var builder = new DbConnectionStringBuilder { ConnectionString = options };
			string host = builder.ContainsKey("Host") ? builder["Host"].ToString() : "127.0.0.1";
			ushort port = builder.ContainsKey("Port") ? ushort.Parse(builder["Port"].ToString()) : (ushort)TenantHelper.GetDefaultPortForService("Database", "Main");
			return new NpgsqlFixedConnectionStringSource(host, port, options);
		}
	}
}
