using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Meltavex.PostgreSql.InstallationSupport;
using Xunit;

namespace Meltavex.Tests.Database
{
    public class ConfigurationFileTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "meltavex-dbconf-" + Guid.NewGuid().ToString("N"));

        public ConfigurationFileTests() => Directory.CreateDirectory(_dir);
        public void Dispose() => Directory.Delete(_dir, true);

        // The server reports its version with a suffix on Debian, or as a bare major number.
        [Theory]
        [InlineData("15.18 (Debian 15.18-0+deb12u1)", 15, 18)]
        [InlineData("17", 17, 0)]
        [InlineData("9.6.24", 9, 6)]
        public void PgSqlVersion_ParsesServerVersion(string text, int major, int minor)
        {
            var version = new PgSqlVersion(text);
            Assert.Equal((major, minor), (version.Major, version.Minor));
            Assert.Equal(major.ToString(), version.FeatureVersion);
        }

        // A row is read into its columns and written back: a "local" row has no address column.
        [Theory]
        [InlineData("host all nrsvc 127.0.0.1/32 md5", "127.0.0.1/32", "md5", null)]
        [InlineData("local all postgres peer", null, "peer", null)]
        [InlineData("local\tall\tpostgres\tpeer map=pg", null, "peer", "map=pg")]
        public void HbaEntry_ReadsItsColumns(string row, string address, string method, string options)
        {
            var entry = new HbaConfigurationEntry(row);
            Assert.Equal((address, method, options), (entry.Address, entry.AuthenticationMethod, entry.Options));
            Assert.Equal(row.Split(new[] { ' ', '\t' }), entry.ToEntryText().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private IHbaConfigurationManager Manager(string content)
        {
            File.WriteAllText(Path.Combine(_dir, "pg_hba.conf"), content);
            var file = Path.Combine(_dir, "pg_hba.conf");
            return new ModernHbaConfigurationManager(new PgSqlVersion(15), file, file);
        }

        // A user row goes directly above the general row of its address, also when that row is the file's first line.
        [Fact]
        public void HbaUserRow_GoesAboveTheGeneralRow_EvenOnTheFirstLine()
        {
            var manager = Manager(string.Join("\n", DatabaseFixture.ProductHba.Split('\n').Skip(2)));
            manager.SetUserAccess(_dir, "nrsvc", true, PgAuthenticationMethod.Md5);
            var lines = File.ReadAllLines(Path.Combine(_dir, "pg_hba.conf"));
            Assert.Matches(@"^hostnossl\s+all\s+nrsvc\s+samehost\s+md5$", lines[0]);
            Assert.Matches(@"^hostnossl\s+all\s+all\s+samehost\s", lines[1]);
            Assert.Contains(lines, l => Regex.IsMatch(l, @"^hostnossl\s+replication\s+nrsvc\s+samehost\s+md5$"));
            Assert.True(manager.IsUserListedInAccessFile(true, "nrsvc"));
        }

        // Files not in the product's format are refused: Debian's stock file (local/peer rows), and one without rows for
        // the addresses a user needs.
        [Theory]
        [InlineData("local   all             postgres                                peer\nhost    all             all             127.0.0.1/32            scram-sha-256")]
        [InlineData("hostnossl\tall\tall\tsamehost\tscram-sha-256\nhostnossl\tall\tall\t::1/128\tscram-sha-256")]
        public void HbaFileNotInProductFormat_IsRefused(string content)
        {
            Assert.Throws<NotSupportedException>(() => Manager(content).SetUserAccess(_dir, "nrsvc", false, PgAuthenticationMethod.Md5));
        }

        [Fact]
        public void HbaTrustRow_IsRejected()
        {
            var manager = Manager(DatabaseFixture.ProductHba + "\n#host all all samenet trust\n");
            manager.AssertNoTrustAuthentication();
            File.AppendAllText(Path.Combine(_dir, "pg_hba.conf"), "host all all samenet trust\n");
            Assert.Throws<System.Security.SecurityException>(() => manager.AssertNoTrustAuthentication());
        }

        // postgresql.conf: a value is set in place (a commented stock line is switched on, keeping its comment), tagged
        // with the reason and the value set, and a new setting is appended; two active lines of one name refuse to be saved.
        [Fact]
        public void PostgresqlConf_SetOrAdd_TagsValuesAndRefusesDuplicates()
        {
            var file = Path.Combine(_dir, "postgresql.conf");
            File.WriteAllText(file, "port = 5432\n#max_wal_senders = 10\t\t# max number of walsender processes\n");
            var helper = new ConfigurationHelper();
            helper.Load(file);
            helper.SetOrAddProperty("max_wal_senders", "5", ConfigurationHelper.WellKnownReasons.Replication);
            helper.SetOrAddProperty("port", "5433");
            helper.SetOrAddProperty("wal_keep_size", "1024", ConfigurationHelper.WellKnownReasons.Replication);
            helper.Save();
            Assert.Equal(new[]
            {
                "port = 5433\t\t\t\t#^Meltavex Default Value~5433",
                "max_wal_senders = 5\t\t\t# max number of walsender processes^Replication~5",
                "wal_keep_size = 1024\t\t\t#New setting introduced by Meltavex^Replication~1024",
            }, File.ReadAllLines(file));

            File.AppendAllText(file, "port = 5434\n");
            helper.Load(file);
            Assert.Throws<ArgumentException>(() => helper.Save());
        }
    }
}
