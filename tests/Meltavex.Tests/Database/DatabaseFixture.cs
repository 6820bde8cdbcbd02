using System;
using System.IO;
using System.Linq;
using Meltavex.Common.Configuration;
using Meltavex.Database.Management.PostgreSql;
using Meltavex.DatabaseInstallation.Npgsql;
using Microsoft.Win32;
using Npgsql;
using Xunit;

namespace Meltavex.Tests.Database
{
    /// <summary>
    /// The machine as the 008 code reads it: the Main (5432) and Local (5433) clusters of .ci/env.sh, each with a scratch
    /// database holding the site schema (made by the installer); the services' ImagePath values in the (private) Mono registry
    /// pointing at data folders with a product-format pg_hba.conf and a postgresql.conf; the PostgreSQL settings naming
    /// version 15 and Debian's binary root; backup folders in the "Database Backups - Main|Local" settings.
    /// </summary>
    public sealed class DatabaseFixture : IDisposable
    {
        // Names carry the process id as letters (a data path holding "12" reads as a legacy install), so a second run of
        // these tests elsewhere on the machine keeps its own database and folders.
        public static readonly string Run = new string(System.Diagnostics.Process.GetCurrentProcess().Id.ToString().Select(c => (char)('a' + c - '0')).ToArray());
        public static readonly string DbName = "meltavex_dbtests_" + Run;
        public static readonly string Password = Environment.GetEnvironmentVariable("MELTAVEX_PG_PASSWORD") ?? "meltavex";
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "meltavex-dbtests-" + Run);
        private const string ServicesKey = @"System\CurrentControlSet\Services";
        private readonly string _pgPassword = Environment.GetEnvironmentVariable("PGPASSWORD");

        public const string ProductHba =
@"# Meltavex host access file
#TYPE		DATABASE	USER		ADDRESS			METHOD		OPTIONS
hostnossl	all		all		samehost		scram-sha-256
hostnossl	all		all		::1/128			scram-sha-256
#
#hostssl	all		all		samenet			scram-sha-256	clientcert=verify-full
#hostnossl	all		all		samenet			scram-sha-256
#hostssl	all		all		FE80::/10		scram-sha-256	clientcert=verify-full
#hostnossl	all		all		FE80::/10		scram-sha-256
#
hostnossl	replication	all		samehost		scram-sha-256
hostnossl	replication	all		::1/128			scram-sha-256
#hostssl	replication	all		samenet			scram-sha-256	clientcert=verify-full
#hostnossl	replication	all		samenet			scram-sha-256
#hostssl	replication	all		FE80::/10		scram-sha-256	clientcert=verify-full
#hostnossl	replication	all		FE80::/10		scram-sha-256
#";

        public const string PostgresqlConf =
@"# PostgreSQL configuration file
listen_addresses = 'localhost'		# what IP address(es) to listen on;
shared_buffers = 128MB			# min 128kB
#archive_mode = off		# enables archiving; off, on, or always
#archive_command = ''		# command to use to archive a WAL file
#archive_timeout = 0		# force a WAL file switch after this";

        public DatabaseFixture()
        {
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            foreach (var cluster in new[] { "Main", "Local" })
            {
                Directory.CreateDirectory(DataDir(cluster));
                Directory.CreateDirectory(Path.Combine(Root, cluster, "toArchive"));
                File.WriteAllText(Path.Combine(DataDir(cluster), "pg_hba.conf"), ProductHba + "\n");
                File.WriteAllText(Path.Combine(DataDir(cluster), "postgresql.conf"), PostgresqlConf + "\n");
                using (var key = Registry.LocalMachine.CreateSubKey($@"{ServicesKey}\PostgreSQL 15 {cluster}"))
                {
                    key.SetValue("ImagePath", $"\"/usr/lib/postgresql/15/bin/pg_ctl.exe\" runservice -N \"PostgreSQL 15 {cluster}\" -D \"{DataDir(cluster)}\" -w");
                }
                new Settings("Database Management").Ubiquitous.SetString($"Database Backups - {cluster}", BackupDir(cluster));
            }
            var db = new ProductSettings("Database").Ubiquitous;
            db.SetString("Current PostgreSQL Version", "15");
            db.SetString("PostgreSQL Binary Root", "/usr/lib/postgresql");
            db.SetBool("Enable PointInTime Recovery", false);
            // pg_dumpall/pg_dump run as the lower-case OS user (a superuser of both clusters, .ci/env.sh); libpq reads PGPASSWORD.
            Environment.SetEnvironmentVariable("PGPASSWORD", Password);

            foreach (var port in new[] { 5432, 5433 })
            {
                Admin(port, $"DROP DATABASE IF EXISTS {DbName} WITH (FORCE)");
                Admin(port, $"CREATE DATABASE {DbName}");
                new TestInstaller(ConnectionString(port), new Version(1, 0)).Update();
            }
            PgDatabase.MainConnectionString = ConnectionString(5432);
        }

        public static string DataDir(string cluster) => Path.Combine(Root, cluster, "data");
        public static string BackupDir(string cluster) => Path.Combine(Root, "backups", cluster);

        public static string ConnectionString(int port, string database = null) =>
            $"Host=127.0.0.1;Port={port};Username=postgres;Password={Password};Database={database ?? DbName}";

        public static void Admin(int port, string sql) => Execute(ConnectionString(port, "postgres"), sql);

        public static void Execute(string connectionString, string sql)
        {
            using (var connection = new NpgsqlConnection(connectionString))
            {
                connection.Open();
                using (var command = new NpgsqlCommand(sql, connection)) command.ExecuteNonQuery();
            }
        }

        public static object Scalar(string connectionString, string sql)
        {
            using (var connection = new NpgsqlConnection(connectionString))
            {
                connection.Open();
                using (var command = new NpgsqlCommand(sql, connection)) return command.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            NpgsqlConnection.ClearAllPools();
            foreach (var port in new[] { 5432, 5433 }) Admin(port, $"DROP DATABASE IF EXISTS {DbName} WITH (FORCE)");
            bool servicesEmpty;
            using (var services = Registry.LocalMachine.OpenSubKey(ServicesKey, true))
            {
                foreach (var cluster in new[] { "Main", "Local" })
                {
                    using (var key = services?.OpenSubKey($"PostgreSQL 15 {cluster}"))
                    {
                        if (key?.GetValue("ImagePath")?.ToString().Contains(Root) != true) continue;
                    }
                    services.DeleteSubKeyTree($"PostgreSQL 15 {cluster}", false);
                }
                servicesEmpty = services?.SubKeyCount == 0;
            }
            if (servicesEmpty) Registry.LocalMachine.DeleteSubKeyTree(@"System\CurrentControlSet", false);
            // The backup folders, and the defaults the code writes back when it reads a missing value.
            var management = new Settings("Database Management").Ubiquitous;
            foreach (var name in new[] { "Database Backups - Main", "Database Backups - Local" })
            {
                if (management.Exists(name) && management.GetString(name, "").StartsWith(Root)) management.DeleteSetting(name);
            }
            foreach (var name in new[] { "Backup Timeout (min)", "Vacuum Analyze Timeout (min)", "Moved Main Backup Folder", "Moved Local Backup Folder" })
            {
                management.DeleteSetting(name);
            }
            var db = new ProductSettings("Database").Ubiquitous;
            foreach (var name in new[] { "Current PostgreSQL Version", "PostgreSQL Binary Root", "Enable PointInTime Recovery" }) db.DeleteSetting(name);
            Environment.SetEnvironmentVariable("PGPASSWORD", _pgPassword);
            Directory.Delete(Root, true);
        }
    }

    [CollectionDefinition("Database")]
    public class DatabaseCollection : ICollectionFixture<DatabaseFixture> { }

    /// <summary>A product installer as the product installers derive it: schema "dbtests", version 2 adds a column and an index.</summary>
    public class TestInstaller : NpgsqlDatabaseInstaller
    {
        private readonly string _connectionString;
        private readonly Version _version;

        public TestInstaller(string connectionString, Version version, bool deferIndexes = false)
        {
            _connectionString = connectionString;
            _version = version;
            if (deferIndexes) CreateIndexNowMaxAllowedRows = -2;
        }

        protected override string SchemaName => "dbtests";
        protected override string ConnectionString => _connectionString;
        protected override Version Version => _version;
        protected override bool IsMain => true;
        protected override string ProductName => "Site Management";

        protected override void UpdateTables()
        {
            var settings = new NpgsqlTableDefinition("dbtests", "settings");
            settings.AddColumn("setting_id", "serial", true);
            settings.AddColumn("name", "citext", false, null, false);
            settings.AddColumn("value", "citext", false, null, true);
            CreateOrUpdateTableDefinition(settings);

            var items = new NpgsqlTableDefinition("dbtests", "items");
            items.AddColumn("item_id", "serial", true);
            items.AddColumn("title", "citext", false, null, true);
            if (_version.Major >= 2) items.AddColumn("note", "citext", false, null, true);
            CreateOrUpdateTableDefinition(items);
            if (_version.Major >= 2) CreateIndex(new IndexSqlHelper("dbtests", false, "items", "note"));
        }

        protected override void UpdateTriggers() { }
        protected override void UpdateViews() { }
        protected override void UpdateFunctions() { }
        protected override void UpdateData() { }
    }

    public class TestPostInstall : NpgsqlDatabasePostInstallProcessor
    {
        private readonly string _connectionString;
        public TestPostInstall(string connectionString) { _connectionString = connectionString; }
        protected override string SchemaName => "dbtests";
        protected override string ConnectionString => _connectionString;
    }
}
