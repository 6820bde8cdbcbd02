using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Meltavex.Common.Configuration;
using Meltavex.Database.Management;
using Meltavex.Database.Management.PostgreSql;
using Meltavex.PostgreSql.InstallationSupport;
using Meltavex.Security;
using Xunit;

namespace Meltavex.Tests.Database
{
    [Collection("Database")]
    public class ClusterTests
    {
        private static readonly string MainCs = DatabaseFixture.ConnectionString(5432);
        private static readonly string OsUser = Environment.UserName.ToLower();

        private static MaintenanceOperation[] History(PgDatabase db, string operation) =>
            db.GetOperationHistory(new OperationFilter { Operation = operation, Success = true });

        [Fact]
        public void Status_QueriesAnswer()
        {
            var db = new PgDatabase(true);
            Assert.False(db.IsInRecovery());
            Assert.InRange(db.GetServerUTC(), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
            Assert.Contains("PostgreSQL 15", db.GetPostgreSqlVerboseVersion());
            Assert.Contains("public", db.GetSchemaNames());
            Assert.Contains("postgres", db.GetSuperUsers());
            Assert.True(db.GetDatabaseSizeMB() > 0);
            Assert.Equal("1.0", db.GetMeltavexVersionOrNull("dbtests"));
            Assert.Null(db.GetMeltavexVersionOrNull("public"));
            var state = db.GetCurrentBackupState(new[] { IPAddress.Loopback });
            Assert.False(state.IsReplicating);
            Assert.Null(state.Lag);
        }

        // A base backup (pg_basebackup, forced) and a pg_dump archive land in the saved backup folder (which the backup
        // keeps) with the globals, each with its site.backups row under a successful "Backup" operation.
        [Fact]
        public void Backup_WritesFilesAndBackupRows()
        {
            var db = new PgDatabase(true);
            DatabaseFixture.Execute(MainCs, "CHECKPOINT"); // so pg_basebackup's spread checkpoint has next to nothing to write
            db.BackupDatabase(true);
            db.BackupDatabase(false);

            var backups = Backup.GetBackups(new BackupFilter(), db.ConnectionString);
            Assert.Equal(2, backups.Length);
            Assert.All(backups, b => Assert.Equal(DatabaseFixture.BackupDir("Main"), Path.GetDirectoryName(b.BackupFileData)));
            Assert.All(backups, b => Assert.Contains("CREATE ROLE", File.ReadAllText(b.BackupFileGlobal)));
            Assert.True(File.Exists(Path.Combine(backups.Single(b => Directory.Exists(b.BackupFileData)).BackupFileData, "base.tar.gz")));
            Assert.Equal("PGDMP", new string(File.ReadAllText(backups.Single(b => File.Exists(b.BackupFileData)).BackupFileData).Take(5).ToArray()));
            Assert.Equal(backups.Select(b => b.OperationID).OrderBy(i => i), History(db, PostgreSQLOperations.LogicalBackup).Select(o => o.OperationID).OrderBy(i => i));
            Assert.Equal(DatabaseFixture.BackupDir("Main"), new Settings("Database Management").Ubiquitous.GetString("Database Backups - Main", ""));
        }

        // On a backup server: a schema dumped (schema only) from the active server's database is restored here and can
        // be dropped; the standby's WAL segments waiting in toArchive (names without extension) are deleted.
        [Fact]
        public void BackupServer_RestoresAndDropsSchema_AndClearsToArchive()
        {
            var activeDb = DatabaseFixture.ConnectionString(5432, "meltavex");
            var standbyDb = DatabaseFixture.ConnectionString(5433, "meltavex");
            var file = Path.Combine(DatabaseFixture.Root, "dbtests_dump.sql");
            var toArchive = Path.Combine(DatabaseFixture.Root, "Main", "toArchive");
            File.WriteAllText(Path.Combine(toArchive, "000000010000000000000002"), "");
            File.WriteAllText(Path.Combine(toArchive, "status.txt"), "");
            var productData = ProductDataProvider.Current;
            DatabaseFixture.Execute(activeDb, "CREATE SCHEMA dbtests_dump; CREATE TABLE dbtests_dump.items (id int)");
            try
            {
                PgDatabase.MakeSchemaOnlyBackup("dbtests_dump", "127.0.0.1", "5432", OsUser, file);
                ProductDataProvider.Current = new BackupServer();
                PgDatabase.RestoreSchema("dbtests_dump", "127.0.0.1", "5433", OsUser, file);
                Assert.Equal(1L, DatabaseFixture.Scalar(standbyDb, "SELECT count(*) FROM information_schema.tables WHERE table_schema = 'dbtests_dump'"));
                PgDatabase.DropSchema("dbtests_dump", standbyDb);
                Assert.Equal(0L, DatabaseFixture.Scalar(standbyDb, "SELECT count(*) FROM pg_namespace WHERE nspname = 'dbtests_dump'"));

                new PgDatabase(true).DeleteToArchiveFiles();
                Assert.Equal(new[] { "status.txt" }, Directory.GetFiles(toArchive).Select(Path.GetFileName));
            }
            finally
            {
                ProductDataProvider.Current = productData;
                File.Delete(Path.Combine(toArchive, "status.txt"));
                DatabaseFixture.Execute(activeDb, "DROP SCHEMA IF EXISTS dbtests_dump CASCADE");
                DatabaseFixture.Execute(standbyDb, "DROP SCHEMA IF EXISTS dbtests_dump CASCADE");
            }
        }

        /// <summary>This machine as a backup server: the only member the backup-server paths ask.</summary>
        private class BackupServer : IProductDataInternal
        {
            public bool IsBackupServer() => true;
            public ProductInfo GetProduct(int productID) => throw new NotSupportedException();
            public int? GetProductID(string productName) => throw new NotSupportedException();
            public Task<int?> GetProductIDAsync(string productName) => throw new NotSupportedException();
            public bool IsActiveServer() => throw new NotSupportedException();
            public bool IsIsolated() => throw new NotSupportedException();
            public void SetActiveServer(string machineName) => throw new NotSupportedException();
            public string GetActiveServer() => throw new NotSupportedException();
            public ProductInfo CreateProduct(string productName, string description) => throw new NotSupportedException();
            public void DeleteProduct(int productID) => throw new NotSupportedException();
            public UserInfo[] GetUsers(int productID) => throw new NotSupportedException();
            public string GetActiveServerForProduct(string productName) => throw new NotSupportedException();
            public void SetActiveServerForProduct(string productName, string serverName) => throw new NotSupportedException();
            public bool IsPreferredBackupServer() => throw new NotSupportedException();
            public bool IsPreferredBackupServer(string machineName) => throw new NotSupportedException();
            public void PerformSwapActiveAndBackupServers() => throw new NotSupportedException();
        }

        // Both branches of SetSchemaVersionForSchema write the "Product Version" row of the schema's settings table.
        [Fact]
        public void SetSchemaVersionForSchema_UpdatesOrInsertsTheVersionRow()
        {
            try
            {
                PgDatabase.SetSchemaVersionForSchema("dbtests", new Version(3, 1), MainCs);
                Assert.Equal("3.1", DatabaseFixture.Scalar(MainCs, "SELECT value FROM dbtests.settings WHERE name = 'Product Version'"));
                DatabaseFixture.Execute(MainCs, "DELETE FROM dbtests.settings");
            }
            finally
            {
                PgDatabase.SetSchemaVersionForSchema("dbtests", new Version(1, 0), MainCs);
            }
            Assert.Equal("1.0", DatabaseFixture.Scalar(MainCs, "SELECT value FROM dbtests.settings WHERE name = 'Product Version'"));
        }

        // Vacuum, the partial rebuild of the tables listed for regular reindexing, the removal of old operation rows
        // and backup files, and the WAL transfer from toArchive into the backup folder.
        [Fact]
        public void Maintenance_VacuumReindexAndCleanups()
        {
            var db = new PgDatabase(true);
            var before = IndexFile("dbtests.pk_dbtests_items");
            DatabaseFixture.Execute(MainCs, "INSERT INTO site.tables_requiring_regular_reindex (schema_name, table_name) VALUES ('dbtests', 'items')");
            DatabaseFixture.Execute(MainCs, "INSERT INTO site.maintenance_operations (operation, start_utc) VALUES ('Old', utcnow() - INTERVAL '100 days')");
            Directory.CreateDirectory(DatabaseFixture.BackupDir("Main"));
            var oldFile = Path.Combine(DatabaseFixture.BackupDir("Main"), Backup.CreateBackupFileName("Main", false, DateTime.Now.AddMonths(-5)));
            File.WriteAllText(oldFile, "old");
            var walFile = Path.Combine(DatabaseFixture.Root, "Main", "toArchive", "000000010000000000000001");
            File.WriteAllText(walFile, "wal");
            try
            {
                db.VacuumAnalyze();
                db.RebuildIndexesPartial(CancellationToken.None);
                db.DeleteOldDatabaseItems();
                db.DeleteOldBackups();
                db.TransferBackupWalFiles();

                Assert.Single(History(db, PostgreSQLOperations.VacuumAnalyze));
                Assert.Single(History(db, PostgreSQLOperations.ReIndexPartial));
                Assert.NotEqual(before, IndexFile("dbtests.pk_dbtests_items"));
                Assert.Empty(db.GetOperationHistory(new OperationFilter { Operation = "Old" }));
                Assert.False(File.Exists(oldFile));
                Assert.False(File.Exists(walFile));
                Assert.True(File.Exists(Path.Combine(DatabaseFixture.BackupDir("Main"), "WalFiles", "000000010000000000000001.gz")));
            }
            finally
            {
                DatabaseFixture.Execute(MainCs, "DELETE FROM site.tables_requiring_regular_reindex");
            }
        }

        // A full rebuild leaves the tables excluded from reindexing alone and rebuilds the others. (Tables with several
        // indexes are excluded too, so no 10-second pause between two indexes of one table slows the test.)
        [Fact]
        public void RebuildIndexes_SkipsExcludedTables()
        {
            var db = new PgDatabase(true);
            DatabaseFixture.Execute(MainCs, @"INSERT INTO site.tables_to_exclude_from_reindex (schema_name, table_name)
                SELECT schemaname, tablename FROM pg_indexes GROUP BY 1, 2 HAVING count(*) > 1 UNION SELECT 'dbtests', 'items'");
            var excluded = IndexFile("dbtests.pk_dbtests_items");
            var included = IndexFile("dbtests.pk_dbtests_settings");
            try
            {
                db.RebuildIndexes(CancellationToken.None);
            }
            finally
            {
                DatabaseFixture.Execute(MainCs, "DELETE FROM site.tables_to_exclude_from_reindex");
            }
            Assert.Equal(excluded, IndexFile("dbtests.pk_dbtests_items"));
            Assert.NotEqual(included, IndexFile("dbtests.pk_dbtests_settings"));
        }

        private static object IndexFile(string index) => DatabaseFixture.Scalar(MainCs, $"SELECT pg_relation_filenode('{index}')");

        // Scheduler: the host builds the manager, hands it the "PostgreSQL Maintenance" configuration and runs each
        // processor. The Local processor (Main's asks the Windows service state) runs its window's operations: the partial
        // rebuild (not a rebuild day), the backup and the vacuum, each recorded as a successful operation.
        [Fact]
        public void MaintenanceScheduler_RunsTheWindowsOperations()
        {
            var tomorrow = (Weekdays)(1 << (int)DateTime.Now.AddDays(1).DayOfWeek);
            // The window opens at the time of day and stays open two hours (MaintenanceWindow): one that opened three
            // hours ago runs nothing, one opened shortly before now runs its operations.
            var now = DateTime.Now.TimeOfDay;
            var closed = TimeSpan.FromTicks((now + TimeSpan.FromHours(21)).Ticks % TimeSpan.TicksPerDay);
            var opened = now - TimeSpan.FromTicks(Math.Min(TimeSpan.FromMinutes(1).Ticks, now.Ticks / 4));
            var site = new Settings("Database Management").Site;
            site.SetString("Allow PostgreSQL Updates On", tomorrow.ToString());
            var manager = new MaintenanceManager();
            try
            {
                MaintenanceProcessor Run(TimeSpan start)
                {
                    var xml = $"<PostgreSQLMaintenanceConfiguration><MaintenanceTimeOfDay>{start:hh\\:mm\\:ss}</MaintenanceTimeOfDay>" +
                              $"<IndexRebuildDays>{tomorrow}</IndexRebuildDays><UpdateOnly>false</UpdateOnly></PostgreSQLMaintenanceConfiguration>";
                    ((IConfigurationProcessor)manager).Process(new Meltavex.Common.Configuration.Configuration(
                        new ConfigurationDefinition("PostgreSQL Maintenance", "PostgreSQL Maintenance", xml, "", "tests"), new Dictionary<string, string>(), false));
                    var processor = (MaintenanceProcessor)manager.GetProcessors().Single(p => !((MaintenanceProcessor)p).Database.IsMain);
                    processor.Run(CancellationToken.None);
                    return processor;
                }

                Assert.Empty(History(Run(closed).Database, PostgreSQLOperations.LogicalBackup));
                var local = Run(opened);

                foreach (var operation in new[] { PostgreSQLOperations.ReIndexPartial, PostgreSQLOperations.LogicalBackup, PostgreSQLOperations.VacuumAnalyze })
                {
                    Assert.Single(History(local.Database, operation));
                }
                Assert.Single(Directory.GetFiles(DatabaseFixture.BackupDir("Local"), "Local~*"));
            }
            finally
            {
                ConfigurationManager.Remove(manager);
                site.DeleteSetting("Allow PostgreSQL Updates On");
            }
        }

        // A new read-only role gets its rows in the product-format pg_hba.conf, each directly above the general row
        // of its address, active or commented like it; PgUserStore then reads the role back (enabled, listed, md5) and sees
        // it disabled once it cannot log in.
        [Fact]
        public void Roles_NewRoleIsCreatedAndListedInHba()
        {
            var hba = Path.Combine(DatabaseFixture.DataDir("Main"), "pg_hba.conf");
            var db = new PgDatabase(true);
            try
            {
                db.UpdateRoleAccess("DBTests_Reader", "Secret1", "readonly", PgAuthenticationMethod.Md5);
                Assert.Equal(true, DatabaseFixture.Scalar(MainCs, "SELECT rolcanlogin AND NOT rolsuper FROM pg_roles WHERE rolname = 'dbtests_reader'"));

                var lines = File.ReadAllLines(hba);
                foreach (var (type, address) in new[] { ("hostnossl", "samehost"), ("hostnossl", "::1/128"), ("#hostssl", "samenet"), ("#hostnossl", "FE80::/10") })
                {
                    int general = Array.FindIndex(lines, l => Regex.IsMatch(l, $@"^{type}\s+all\s+all\s+{Regex.Escape(address)}\s"));
                    Assert.Matches($@"^{type}\s+all\s+dbtests_reader\s+{Regex.Escape(address)}\s+md5$", lines[general - 1]);
                }

                var store = new PgUserStore(true, null);
                var user = store.GetDbUserInfo("dbtests_reader");
                Assert.True(user.Exists && user.ExistsAccessFile && !user.IsDisabled);
                Assert.Equal("md5", user.LoopbackAuthenticationMethod);
                DatabaseFixture.Execute(MainCs, "ALTER ROLE dbtests_reader NOLOGIN");
                Assert.True(store.GetDbUserInfo("dbtests_reader").IsDisabled);
            }
            finally
            {
                DatabaseFixture.Execute(MainCs, "DROP OWNED BY dbtests_reader; DROP ROLE dbtests_reader");
                File.WriteAllText(hba, DatabaseFixture.ProductHba + "\n");
            }
        }

        // WAL archiving settings are written into each cluster's postgresql.conf (on for Main, off for Local), the other
        // lines are kept, and a second pass changes nothing.
        [Fact]
        public void WalArchivingSettings_AreSetAndKept()
        {
            var main = Path.Combine(DatabaseFixture.DataDir("Main"), "postgresql.conf");
            var local = Path.Combine(DatabaseFixture.DataDir("Local"), "postgresql.conf");
            try
            {
                new PgDatabase(true).SetupWalArchiving();
                new PgDatabase(false).SetupWalArchiving();
                var once = File.ReadAllText(main);
                new PgDatabase(true).SetupWalArchiving();
                Assert.Equal(once, File.ReadAllText(main));

                var helper = new ConfigurationHelper();
                helper.Load(main);
                Assert.Equal("on", helper.GetProperty("archive_mode").Value);
                Assert.Equal("'NRWalArchiver.exe %p'", helper.GetProperty("archive_command").Value);
                Assert.Equal("21600", helper.GetProperty("archive_timeout").Value);
                Assert.False(helper.GetProperty("archive_timeout").IsCommentedOut);
                Assert.Contains("shared_buffers = 128MB\t\t\t# min 128kB", File.ReadAllLines(main));
                helper.Load(local);
                Assert.Equal("off", helper.GetProperty("archive_mode").Value);
            }
            finally
            {
                File.WriteAllText(main, DatabaseFixture.PostgresqlConf + "\n");
                File.WriteAllText(local, DatabaseFixture.PostgresqlConf + "\n");
            }
        }
    }
}
