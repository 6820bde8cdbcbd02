/*
 * Runs a named maintenance operation under a database lock and records it in
 * site.maintenance_operations. StartOperation acquires the lock, then inserts the operation row,
 * and releases the lock again if the insert fails. ExtendOperation lengthens the held lock.
 * EndOperation releases the lock and stores the end time and success. Disposal calls EndOperation
 * with OperationSucceded and ignores errors, so a using block ends the operation even when an
 * exception escapes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Npgsql;
using Meltavex.Data.Npgsql;
using Meltavex.DatabaseInstallation.Npgsql;
using Meltavex.Instrumentation;
using static Meltavex.Instrumentation.Logging;

namespace Meltavex.Database.Management.PostgreSql;

public class SerializedDatabaseOperation : IDisposable
{
    public readonly string OperationName;
    public readonly string ConnectionString;
    private readonly TimeSpan _initialLockPeriod;

    public bool OperationSucceded { get; set; }
    public Guid? LockUID { get; private set; }
    public int OperationID { get; private set; }

    public SerializedDatabaseOperation(string operationName,TimeSpan initialLockPeriod, string connectionString)
    {
        this.OperationName = operationName;
        this.ConnectionString = connectionString;
        this._initialLockPeriod = initialLockPeriod;
    }


    public void StartOperation()
    {
        LockUID = SiteManagementHelper.AcquireLock(ConnectionString, OperationName, _initialLockPeriod);

        try
        {
            OperationID = CreateOperation(OperationName);
        }
        catch (Exception)
        {
            // Without this release, a failed insert would leave the lock held with no operation
            // row to end it.
            SiteManagementHelper.ReleaseLock(ConnectionString, LockUID.Value);
            LockUID = null;
            throw;
        }
    }

    public bool TryStartOperation()
    {
        try
        {
            StartOperation();
            return true;
        }
        catch (Exception)
        {
            // Any exception from lock acquisition or the insert yields false, and the exception
            // itself is discarded.
            return false;
        }
    }

    public void ExtendOperation(TimeSpan extension)
    {
        // Extending needs a held lock, so this throws before StartOperation and after
        // EndOperation.
        if (LockUID.HasValue == false) throw new ArgumentNullException("LockUID");
        var ctx = new Meltavex.Instrumentation.Logging.Context(
            new[] { LoggingContextNames.Operation, LoggingContextNames.ConnectionString },
            new[] { OperationName, ConnectionString });
        Logging.Default.Notify("Extending operation", string.Empty, ctx);
     
        SiteManagementHelper.ExtendLock(ConnectionString, LockUID.Value, extension);
    }

    public bool TryExtendOperation(TimeSpan extention)
    {
        try
        {
            ExtendOperation(extention);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void EndOperation()
    {
        EndOperation(this.OperationSucceded);
    }

    public void EndOperation(bool success)
    {
        // OperationID 0 means not started or already ended, which makes repeated EndOperation and
        // Dispose calls no-ops.
        if (OperationID == 0) return;

        if (LockUID != null)
        {
            try
            {
                SiteManagementHelper.ReleaseLock(ConnectionString, LockUID.Value);
            }
            catch (Exception ex)
            {
                // A release failure is only logged so that the end of the operation is still
                // recorded.
                Logging.Default.Warning("There was a handled exception releasing an operation lock.", ex);
            }

            LockUID = null;
        }

        // If recording throws, OperationID stays set and a later EndOperation retries the update
        // with the lock already cleared.
        RecordOperationEnd(OperationID, success);
        OperationID = 0;
    }

    private int CreateOperation(string operation)
    {
        const string spName = "site.maintenance_operations_insert";
        var parameters = new List<NpgsqlParameter>();
        var prm1 = new NpgsqlParameter("prm_operation", NpgsqlTypes.NpgsqlDbType.Citext)
        {
            Value = operation
        };
        parameters.Add(prm1);
        // The unnamed Int32 output parameter receives the new operation id from the stored
        // procedure.
        var p1 = new NpgsqlParameter()
        {
            Direction = ParameterDirection.Output,
            DbType = DbType.Int32,
            Size = -1
        };
        parameters.Add(p1);
        NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.StoredProcedure, spName, parameters.ToArray());

        return (int)p1.Value;
    }

    private void RecordOperationEnd(int operationID, bool success)
    {
        var parameters = new List<NpgsqlParameter>
        {
            new NpgsqlParameter("prm_operation_id", operationID),
            new NpgsqlParameter("prm_success", success)
        };

        var sql =
            "UPDATE site.maintenance_operations SET end_utc = CAST(NOW() at time zone 'utc' as timestamp without time zone), success = :prm_success WHERE operation_id = :prm_operation_id";

        NpgsqlHelper.ExecuteNonQuery(ConnectionString, CommandType.Text, sql, parameters.ToArray());
    }

    protected virtual void Dispose(bool disposing)
    {
        try
        {
            EndOperation();
        }
        catch (Exception)
        {
            // if this fails, we can't really do much about it anyways.
        }
    }

    void IDisposable.Dispose()
    {
        this.Dispose(true);
    }
}
