using System;
using Meltavex.Data;
using Meltavex.Data.Npgsql;
using Microsoft.Win32;
using Npgsql;

namespace Meltavex.Tests.Configuration
{
    /// <summary>
    /// The databases as the 005 contexts reach them: DbHelper.DefaultConnectionStringSource (main "meltavex" on 5432, the local
    /// "meltavex" on 5433, both with the schema .ci/env.sh applied), and clean-up of what a test leaves in them or the registry.
    /// The upstream store of the distribution tests has the same main database and its own local one, "meltavex_upstream" on 5433.
    /// </summary>
    internal static class ConfigurationDb
    {
        public static readonly string Password = Environment.GetEnvironmentVariable("MELTAVEX_PG_PASSWORD") ?? "meltavex";

        private static readonly IConnectionStringSource Servers = new NpgsqlFixedConnectionStringSource("127.0.0.1", "postgres", Password);

        public static readonly IConnectionStringSource UpstreamServers = new Upstream();

        private class Upstream : IConnectionStringSource
        {
            public string GetConnectionString(bool local) => local
                ? new NpgsqlConnectionStringBuilder(Servers.GetConnectionString(true)) { Database = "meltavex_upstream" }.ConnectionString
                : Servers.GetConnectionString(false);
        }

        public static void UseTestServers() => DbHelper.DefaultConnectionStringSource = Servers;

        public static object Scalar(bool local, string sql, params (string Name, object Value)[] parameters) => Scalar(Servers, local, sql, parameters);

        public static object Scalar(IConnectionStringSource servers, bool local, string sql, params (string Name, object Value)[] parameters)
        {
            using (var connection = new NpgsqlConnection(servers.GetConnectionString(local)))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                connection.Open();
                foreach (var p in parameters) command.Parameters.AddWithValue(p.Name, p.Value);
                return command.ExecuteScalar();
            }
        }

        /// <summary>Removes the product's key (every version) under HKLM\Software\MeltaVex.</summary>
        public static void DeleteRegistryProduct(string product)
        {
            Registry.LocalMachine.OpenSubKey(@"Software\MeltaVex", true)?.DeleteSubKeyTree(product, false); // not closed: on Mono, closing one handle of a key closes all (CompanySettings keeps one)
        }
    }
}
