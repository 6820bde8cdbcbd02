using System;
using Meltavex.DatabaseInstallation.Npgsql;
using Npgsql;
using Xunit;

namespace Meltavex.Tests.Database
{
    [Collection("Database")]
    public class InstallerTests
    {
        private static readonly string Cs = DatabaseFixture.ConnectionString(5432);

        // A fresh database gets the extensions, site schema and product schema at version 1; version 2 then adds its
        // column, and its index (deferred, as on a big table) is built by the post-install processor.
        [Fact]
        public void Installer_CreatesThenUpgradesSchema_InFreshDatabase()
        {
            var db = "meltavex_dbinstall_" + DatabaseFixture.Run;
            var cs = DatabaseFixture.ConnectionString(5432, db);
            DatabaseFixture.Admin(5432, $"DROP DATABASE IF EXISTS {db} WITH (FORCE)");
            DatabaseFixture.Admin(5432, $"CREATE DATABASE {db}");
            try
            {
                new TestInstaller(cs, new Version(1, 0)).Update();
                Assert.Equal("1.0", DatabaseFixture.Scalar(cs, "SELECT value FROM dbtests.settings WHERE name = 'Product Version'"));
                Assert.Equal(7L, DatabaseFixture.Scalar(cs, "SELECT count(*) FROM information_schema.tables WHERE table_schema = 'site'"));
                Assert.Equal(0L, DatabaseFixture.Scalar(cs, "SELECT count(*) FROM site.locks"));

                var v2 = new TestInstaller(cs, new Version(2, 0), deferIndexes: true);
                Assert.Equal(new Version(1, 0), v2.GetDatabaseVersionOrDefault());
                v2.Update();
                Assert.Equal("2.0", DatabaseFixture.Scalar(cs, "SELECT value FROM dbtests.settings WHERE name = 'Product Version'"));
                Assert.Equal(1L, DatabaseFixture.Scalar(cs, "SELECT count(*) FROM information_schema.columns WHERE table_schema = 'dbtests' AND table_name = 'items' AND column_name = 'note'"));
                Assert.Equal(1L, DatabaseFixture.Scalar(cs, "SELECT count(*) FROM site.post_install_items"));

                new TestPostInstall(cs).Process();
                Assert.Equal(1L, DatabaseFixture.Scalar(cs, "SELECT count(*) FROM pg_indexes WHERE indexname = 'items_note_index'"));
                Assert.Equal(0L, DatabaseFixture.Scalar(cs, "SELECT count(*) FROM site.post_install_items"));
            }
            finally
            {
                NpgsqlConnection.ClearAllPools();
                DatabaseFixture.Admin(5432, $"DROP DATABASE IF EXISTS {db} WITH (FORCE)");
            }
        }

        // One lock at a time per database; it can be validated and extended while held, and neither once released.
        [Fact]
        public void SiteLocks_AcquireClashExtendRelease()
        {
            var uid = SiteManagementHelper.AcquireLock(Cs, "Test", TimeSpan.FromMinutes(5));
            try
            {
                Assert.Throws<ExclusiveLockException>(() => SiteManagementHelper.AcquireLock(Cs, "Other", TimeSpan.FromMinutes(5)));
                SiteManagementHelper.ExtendLock(Cs, uid, TimeSpan.FromMinutes(10));
                SiteManagementHelper.ValidateLock(Cs, uid);
            }
            finally
            {
                SiteManagementHelper.ReleaseLock(Cs, uid);
            }
            Assert.Throws<ExclusiveLockException>(() => SiteManagementHelper.ExtendLock(Cs, uid, TimeSpan.FromMinutes(1)));
            Assert.ThrowsAny<Exception>(() => SiteManagementHelper.ValidateLock(Cs, uid));
        }

        // An expired lock gives way to the next acquire; a live one left by this process (an interrupted run) is
        // cleared by ReleaseOldLocks, and one of another process name is not.
        [Fact]
        public void SiteLocks_ExpiredAndOldLocksAreReleased()
        {
            SiteManagementHelper.AcquireLock(Cs, "Expired", TimeSpan.FromMinutes(-1));
            SiteManagementHelper.AcquireLock(Cs, "Left over", TimeSpan.FromMinutes(5));
            SiteManagementHelper.ReleaseOldLocks(Cs);
            var uid = SiteManagementHelper.AcquireLock(Cs, "Fresh", TimeSpan.FromMinutes(5));
            DatabaseFixture.Execute(Cs, "UPDATE site.locks SET process_name = 'another-process'");
            SiteManagementHelper.ReleaseOldLocks(Cs);
            Assert.Throws<ExclusiveLockException>(() => SiteManagementHelper.AcquireLock(Cs, "Clash", TimeSpan.FromMinutes(5)));
            SiteManagementHelper.ReleaseLock(Cs, uid);
            Assert.Equal(0L, DatabaseFixture.Scalar(Cs, "SELECT count(*) FROM site.locks"));
        }
    }
}
