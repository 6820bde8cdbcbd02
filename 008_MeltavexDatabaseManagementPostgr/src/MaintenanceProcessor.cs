/*
 * Schedules and runs routine PostgreSQL maintenance, with one processor for each database that
 * PgDatabase.GetDatabases returns, and holds that database's daily cleanup tasks. Run calls
 * DoMaintenance. It exits unless inside the maintenance window, sets up WAL archiving, and builds
 * an ordered list of operation names from the server's role and the day. For each name it checks
 * the recorded history to decide whether to call DoOperation. Cleanup tasks are plain delegates
 * kept in a list that callers can extend and read back as an array.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Npgsql;
using Meltavex.Common.Configuration;
using Meltavex.DatabaseInstallation.Npgsql;
using Meltavex.Instrumentation;
using static Meltavex.Instrumentation.Logging;
using Meltavex.Database.Management.RabbitMq;
using System.Threading;

namespace Meltavex.Database.Management.PostgreSql;

public class MaintenanceProcessor : DatabaseMaintenanceProcessor
{
    private MaintenanceManager.PostgreSQLMaintenanceConfiguration _currentConfiguration;

    public readonly PgDatabase Database;

    protected MaintenanceManager.PostgreSQLMaintenanceConfiguration CurrentConfiguration
    {
        get
        {
            // A null configuration yields a fresh default instance on each read, so callers never
            // see null.
            if (_currentConfiguration == null) return new MaintenanceManager.PostgreSQLMaintenanceConfiguration();
            return _currentConfiguration;
        }
        private set => _currentConfiguration = value;
    }

    public override TimeSpan MaintenanceTimeOfDay => CurrentConfiguration.MaintenanceTimeOfDay;
    public Weekdays IndexRebuildDays => CurrentConfiguration.IndexRebuildDays;
    public Weekdays DaysToAllowPostgreSQLUpdate
    {
        get
        {
            var settings = new Settings("Database Management");
            // Read from site settings on every access, and a missing value falls back to the name
            // of Weekdays.Monday. Enum.Parse throws on a string that names no Weekdays member.
            // DoMaintenance reads this property before its loop, so none of the collected
            // operations would run in that case.
            string updateAllow = settings.Site.GetString("Allow PostgreSQL Updates On", Weekdays.Monday.ToString());
            return (Weekdays)Enum.Parse(typeof(Weekdays), updateAllow);
        }
    }
    public override MaintenanceOperation[] GetHistory(OperationFilter filter) => Database.GetOperationHistory(filter);

    /// <summary>
    /// Holds the three built-in cleanups added in the constructor, followed by any added later
    /// through AddDailyCleanUpTask, in that order.
    /// </summary>
    private List<Action> _cleanupTasks = new();
    public MaintenanceProcessor(MaintenanceManager.PostgreSQLMaintenanceConfiguration config, PgDatabase database)
    {
        Database = database;
        CurrentConfiguration = config;
        _cleanupTasks.AddRange(
            [EventCleanup, StatisticCleanup, ExpiredLimitedUseTokensCleanup]);
    }
    // The window stays open for two hours from MaintenanceTimeOfDay.
    public override TimeSpan MaintenanceWindow => TimeSpan.FromHours(2);

    /// <summary>
    /// Same as the static overload, but reuses this processor's configuration for each database
    /// found.
    /// </summary>
    public override DatabaseMaintenanceProcessor[] GetProcessors()
    {
        var databases = PgDatabase.GetDatabases();
        var result = new List<MaintenanceProcessor>();
        foreach (var database in databases)
        {
            result.Add(new MaintenanceProcessor(CurrentConfiguration, database));
        }

        return result.ToArray();  
    }
    public static MaintenanceProcessor[] GetProcessors(MaintenanceManager.PostgreSQLMaintenanceConfiguration config)
    {
        var databases = PgDatabase.GetDatabases();
        var result = new List<MaintenanceProcessor>();
        foreach (var database in databases)
        {
            result.Add(new MaintenanceProcessor(config, database));
        }

        return result.ToArray();
    }

    protected void DoBackup()
    {
        Database.BackupDatabase(false);
    }

    /// <summary>
    /// Maps an operation name to one PgDatabase or RabbitMQ call by string equality, and only the
    /// two reindex operations receive the cancellation token. A name that matches no branch throws
    /// NotSupportedException with the name under Data["Operation"], which DoMaintenance catches and
    /// logs.
    /// </summary>
    protected void DoOperation(string operation,CancellationToken cancellationToken)
    {
        if (operation == PostgreSQLOperations.LogicalBackup)
        {
            Database.BackupDatabase(false);
            return;
        }
        else if (operation == PostgreSQLOperations.ReIndex)
        {
            Database.RebuildIndexes(cancellationToken);
            return;
        }
        else if (operation == PostgreSQLOperations.VacuumAnalyze)
        {
            Database.VacuumAnalyze();
            return;
        }
        else if (operation == RabbitMqOperations.UpdateRabbitMQ)
        {
            RabbitMqMaintenanceHelper.UpdateRabbitMqBinaries();
            return;
        }
        else if(operation == PostgreSQLOperations.UpdatePostgreSQL)
        {
            Database.UpdatePostgreSqlBinaries(CurrentConfiguration.UpdateOnly);
            return;
        }
        else if (operation == PostgreSQLOperations.AuditPartionMaintenance)
        {
            Database.UpdateAuditTableConfiguration();
            return;
        }
        else if (operation == PostgreSQLOperations.ReIndexPartial)
        {
            Database.RebuildIndexesPartial(cancellationToken);
            return;
        }
        else if (operation == PostgreSQLOperations.DeleteToArchiveFiles)
        {
            Database.DeleteToArchiveFiles();
            return;
        }

        var ex = new NotSupportedException("The specified operation is not supported.")
        {
            Data = { ["Operation"] = operation }
        };
        throw ex;
    }


    public override void Run(CancellationToken cancellationToken)
    {
        DoMaintenance(cancellationToken);
    }

    private void DoMaintenance(CancellationToken cancellationToken)
    {
        // Outside the window reported by InMaintenanceWindow nothing happens. windowStart also
        // fixes the weekday used by every day-of-week check below.
        if (!InMaintenanceWindow(out var windowStart, out var windowEnd)) return;
        Logging.Default.Verbose("Beginning regular database maintenance");

        var dayOfWeek = ConvertDayOfWeekToWeekdays(windowStart.DayOfWeek);

        var context = (Context)GetContext();
        context.Add("Maintenance Window Start", windowStart.ToString());
        context.Add("Maintenance Window End", windowEnd.ToString());

        this.Database.SetupWalArchiving();

        var operationsToPerform = new List<string>();
        // isStandBy is true only for the main database when it is not running or is in recovery.
        // For a non-main database it is always false, so the primary branch always runs for it.
        // Example: main, running, not in recovery gives false.
        bool isStandBy = Database.IsMain && (!Database.IsRunning() || Database.IsInRecovery());
        if (!isStandBy)
        {
            if (Database.IsMain)
            {
                // Audit partition maintenance is queued only on day 1 of the month by the local
                // clock, and only for the main database.
                if (DateTime.Now.Day == 1)
                {
                    operationsToPerform.Add(PostgreSQLOperations.AuditPartionMaintenance);
                }
            }
            // The bit test passes when dayOfWeek's flag is set in IndexRebuildDays. On such a day
            // a full reindex runs on local days 1 to 7 of the month and a partial one otherwise,
            // and on other days a partial reindex is always queued. Example: rebuild days include
            // the window's weekday and today is the 12th, which gives ReIndexPartial.
            if ((IndexRebuildDays & dayOfWeek) == dayOfWeek)
            {
                if (DateTime.Now.Day < 8)
                {
                    operationsToPerform.Add(PostgreSQLOperations.ReIndex);
                }
                else
                {
                    operationsToPerform.Add(PostgreSQLOperations.ReIndexPartial);
                }
            }
            else
            {
                operationsToPerform.Add(PostgreSQLOperations.ReIndexPartial);
            }
            operationsToPerform.Add(PostgreSQLOperations.LogicalBackup);
        }
        // Updates are queued for both roles on allowed weekdays, RabbitMQ first, and they come
        // after the backup, so backup precedes binary updates on a primary.
        if ((DaysToAllowPostgreSQLUpdate & dayOfWeek) == dayOfWeek)
        {
            operationsToPerform.Add(RabbitMqOperations.UpdateRabbitMQ);
            operationsToPerform.Add(PostgreSQLOperations.UpdatePostgreSQL);
        }

        // VacuumAnalyze is queued after any updates, so it runs last on a primary. A standby gets
        // DeleteToArchiveFiles as its only database operation besides updates.
        if (!isStandBy)
        {
            operationsToPerform.Add(PostgreSQLOperations.VacuumAnalyze);   
        }

        if (isStandBy)
        {
            operationsToPerform.Add(PostgreSQLOperations.DeleteToArchiveFiles);
        }


        foreach (var operation in operationsToPerform)
        {
            // History is looked up per operation, filtered by the window start in UTC, so repeated
            // calls during the window decide from the recorded history alone. No entry means a
            // first attempt. Exactly one failed or unfinished entry that started over 15 minutes
            // ago means a retry. A success, a recent entry, or two or more entries mean a skip.
            var history = GetHistory(new OperationFilter()
            {
                Operation = operation,
                StartBeginUTC = windowStart.ToUniversalTime()
            });

            // It has never ran, attempt to run now
            if (history.Length == 0)
            {
                try
                {
                    DoOperation(operation, cancellationToken);
                }
                catch (Exception ex)
                {
                    // Each failure is caught so later operations in the list still run, and the
                    // operation name is attached for the log.
                    ex.Data["Operation"] = operation;
                    Logging.Default.Error("An error occurred performing routine maintenance on the database.", ErrorSeverity.Critical, ex, GetContext());
                }
            }

            // It hasn't finished in awhile (15 minutes) we need to retry. Make sure it is the last one ran.
            if (history.Length == 1 && !history[0].Succeeded.GetValueOrDefault(false) && history[0].StartUtc + TimeSpan.FromMinutes(15) < DateTime.UtcNow)
            {
                // history still holds the earlier lookup, so an operation just run above is not
                // retried in the same pass. A null Succeeded counts as not succeeded, and a retry
                // failure is logged as Minor instead of Critical.
                try
                {
                    DoOperation(operation, cancellationToken);
                }
                catch (Exception ex)
                {
                    ex.Data["Operation"] = operation;
                    Logging.Default.Error("An error occurred performing routine maintenance on the database.", ErrorSeverity.Minor, ex, GetContext());
                }
            }
        }
    }
    public override Logging.Context GetContext()
    {
        return new Context("Database", Database.ClusterDescription);
    }

    /// <summary>
    /// Backups are deleted first, so if DeleteOldBackups throws, DeleteOldDatabaseItems is not
    /// reached.
    /// </summary>
    public override void DeleteOldDatabaseItems()
    {
        Database.DeleteOldBackups();
        Database.DeleteOldDatabaseItems();
    }

    public override void ReleaseOldLocks()
    {
        SiteManagementHelper.ReleaseOldLocks(Database.ConnectionString);
    }

    public override void AddDailyCleanUpTask(System.Action cleanupTask)
    {
        _cleanupTasks.Add(cleanupTask);
    }

    public override Action[] GetCleanupTasks()
    {
        // ToArray returns a copy, so changes to the returned array do not alter the registered
        // tasks.
        return _cleanupTasks.ToArray();
    }

    #region Daily Clean-Up Tasks

    public override void CompressStagedArchives()
    {
       Database.TransferBackupWalFiles();
    }

    private void EventCleanup()
    {
        // Event cleanup runs only when the database is not the main one, the opposite of the other
        // two cleanups.
        if (Database.IsMain)
        {
            return;
        }
        
        // A missing setting reads as -1 and becomes 14 days, while any other value, including 0,
        // is used as is.
        int daysToSaveEvents = ((Settings)new ApplicationSettings()).Site.GetInt("Days To Keep Events", -1);

        if (daysToSaveEvents == -1)
        {
            daysToSaveEvents = 14;
        }

        try
        {
            Logging.Default.Verbose("Deleting expired events.");
            using var connection = Meltavex.Data.DbHelper.DefaultHelper.CreateConnection(Database.ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "shared_local.events_delete_expired";
            command.CommandType = CommandType.StoredProcedure;
            // CommandTimeout is in seconds, so 90 minutes gives 5400.
            command.CommandTimeout = (int)TimeSpan.FromMinutes(90).TotalSeconds;
            // The cutoff is today's UTC midnight minus the retention days. For example, with 14
            // days and a UTC date of the 20th, the cutoff is the 6th at 00:00.
            command.Parameters.Add(new NpgsqlParameter("prm_delete_before", DateTime.UtcNow.Date - TimeSpan.FromDays(daysToSaveEvents)));
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            // Failures are logged as warnings and never leave this method.
            Logging.Default.Warning("Unable to delete expired events. Will try again later.", ex);
        }
    }

    private void StatisticCleanup()
    {
        // Runs only for the main database while it is not in recovery.
        if (Database.IsMain == false || Database.IsInRecovery())
        {
            return;
        }

        try
        {
            Logging.Default.Verbose("Deleting old statistics.");
            using var connection = Meltavex.Data.DbHelper.DefaultHelper.CreateConnection(Database.ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "shared.statistics_delete_expired";
            command.CommandType = CommandType.StoredProcedure;
            command.CommandTimeout = (int)TimeSpan.FromMinutes(90).TotalSeconds;
            command.Parameters.Add(new NpgsqlParameter("prm_max_num_to_hold", 90));
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            Logging.Default.Warning("Unable to delete old statistics. Will try again later.", ex);
        }
    }

    private void ExpiredLimitedUseTokensCleanup()
    {
        if (Database.IsMain == false || Database.IsInRecovery())
        {
            return;
        }

        try
        {
            Logging.Default.Verbose("Deleting expired limited use tokens.");
            using var connection = Meltavex.Data.DbHelper.DefaultHelper.CreateConnection(Database.ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "shared.limited_use_tokens_delete_expired";
            command.CommandType = CommandType.StoredProcedure;
            // This is simply 300 seconds, shorter than the 90-minute timeouts of the other two
            // cleanups.
            command.CommandTimeout = (int)TimeSpan.FromSeconds(300).TotalSeconds;
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            Logging.Default.Warning("Unable to delete expired limited use tokens. Will try again later.", ex);
        }
    }
    #endregion
}
