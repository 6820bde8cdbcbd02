/*
 * Runs the post-install database work for one schema. Process first works through the postponed
 * tasks listed by SiteManagementHelper and then calls the DoCustomProcesses hook. Each task is
 * marked started, its check SQL is run as a scalar, its main SQL runs only if the check returns
 * true, and the task is then marked complete. Subclasses supply the schema name and connection
 * string and use the protected scalar, non-query and index helpers, which open a fresh connection
 * for every call.
 */
using System;
using System.Data;
using Npgsql;
using Meltavex.Data;

namespace Meltavex.DatabaseInstallation.Npgsql
{
    /// <summary>
    ///     Represents a post-install processor whose job it is to do any additional
    ///     installation steps that are required based on the supplied parameters.
    /// </summary>
    public abstract class NpgsqlDatabasePostInstallProcessor : MarshalByRefObject
    {
        /// <summary>
        ///     Gets the schema name.
        /// </summary>
        protected abstract String SchemaName { get; }

        /// <summary>
        /// Every helper and the postponed-task loop open their own connection from this string, so
        /// no connection or transaction is shared between statements.
        /// </summary>
        protected abstract String ConnectionString { get; }

        public event EventHandler<ProgressionEventArgs2> ProgressNotification;

        protected virtual void Notify(String message)
        {
            // With no subscribers the null-conditional call makes this a no-op.
            ProgressNotification?.Invoke(this, new ProgressionEventArgs2(message));
        }

        public void Process()
        {
            // Postponed tasks always run before the subclass's custom steps.
            ProcessPostponedOperations();
            DoCustomProcesses();
        }

        public virtual void DoCustomProcesses()
        {
        }

        public virtual void ProcessPostponedOperations()
        {
            var siteHelper = new SiteManagementHelper(ConnectionString);
            foreach (var task in siteHelper.GetPostProcessTasks(SchemaName))
            {
                // If the check or the main SQL throws, MarkTaskAsComplete is never reached and the
                // task is left only marked as started.
                siteHelper.MarkTaskAsStarted(task);
                // The check gets 30 seconds, while the main SQL below gets one day (86400
                // seconds).
                var shouldPerform = ExecuteScalar(
                    ConnectionString, task.CheckShouldPerformSql, TimeSpan.FromSeconds(30));
                // The check must return a boolean, because a null or a value of another type makes
                // this unboxing cast throw.
                if ((Boolean)shouldPerform)
                {
                    ExecuteNonQuery(ConnectionString, task.SqlToExecute, TimeSpan.FromDays(1));
                }
                siteHelper.MarkTaskAsComplete(task);
            }
        }

        protected object ExecuteNonQuery(String sql)
        {
            return ExecuteNonQuery(sql, TimeSpan.FromSeconds(30));
        }

        protected object ExecuteNonQuery(String sql, TimeSpan timeOut)
        {
            return ExecuteNonQuery(ConnectionString, sql, timeOut);
        }

        private object ExecuteNonQuery(
            String connectionString, String sql, TimeSpan timeOut)
        {
            var dbHelper = DbHelper.DefaultHelper;
            using (var connection = dbHelper.CreateConnection(connectionString))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    // The timeout is truncated to whole seconds, so 1.9 seconds becomes 1 and one
                    // day becomes 86400.
                    command.CommandTimeout = (Int32)timeOut.TotalSeconds;
                    command.CommandType = CommandType.Text;
                    try
                    {
                        // Returns the affected-row count boxed as an object.
                        return command.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        // Attaches the failing SQL under the "command" key, and the bare throw
                        // keeps the original stack trace.
                        ex.Data["command"] = sql;
                        throw;
                    }
                }
            }
        }

        protected object ExecuteScalar(String sql)
        {
            return ExecuteScalar(ConnectionString, sql, TimeSpan.FromSeconds(30));
        }

        protected object ExecuteScalar(String sql, TimeSpan timeOut)
        {
            return ExecuteScalar(ConnectionString, sql, timeOut);
        }

        private object ExecuteScalar(
            String connectionString, String sql, TimeSpan timeOut)
        {
            var dbHelper = DbHelper.DefaultHelper;
            using (var connection = dbHelper.CreateConnection(connectionString))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.CommandTimeout = (Int32)timeOut.TotalSeconds;
                    command.CommandType = CommandType.Text;
                    try
                    {
                        return command.ExecuteScalar();
                    }
                    catch (Exception ex)
                    {
                        ex.Data["command"] = sql;
                        throw;
                    }
                }
            }
        }

        protected void CreateIndex(NpgsqlDatabaseInstaller.IndexSqlHelper indexHelper)
        {
            CreateIndex(indexHelper, TimeSpan.FromSeconds(30));
        }

        protected void CreateIndex(NpgsqlDatabaseInstaller.IndexSqlHelper indexHelper, TimeSpan timeOut)
        {
            // The existence check always uses the 30-second default, and timeOut applies only to
            // the create statement.
            var existsResult = ExecuteScalar(indexHelper.GetObjectExistsSql());
            if ((Boolean)existsResult)
            {
                return;
            }
            ExecuteNonQuery(indexHelper.ToSql(), timeOut);
        }
    }
}
