/*
 * Calls stored procedures in the PostgreSQL shared schema that delete, insert-or-update and read
 * profile properties keyed by user id, product id and property name. Each call runs on the Entity
 * Framework context's own Npgsql connection. Each method opens that connection only if it is not
 * already open, and closes it in finally only when it opened it, so a caller's open connection is
 * left as it was found. Null arguments go to the database as SQL NULL, and text arguments are
 * typed as citext. The overloads without a token build a timeout token from GetCommandTimeout and
 * forward to the token overload. The write methods return the procedure's integer return value,
 * while the select methods buffer every row into ProfileData objects before returning.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using NpgsqlTypes;

namespace Meltavex.Security.Data.Internal
{
    public partial class InternalSecurityContextBase : InternalSecurityContextBase<NpgsqlConnection>
    {
/// <summary>
/// Runs shared.profile_delete with user id, product id and property name, and returns the
/// procedure's return value, or 0 when that value comes back as DBNull.
/// </summary>
public async System.Threading.Tasks.Task<int> ProfileDeleteAsync(int? prmUserId, int? prmProductId, String prmPropertyName, CancellationToken cancellationToken)
{
    int returnValue = 0;
    var dbConnection = this.Database.GetDbConnection();
    // The pattern match both checks the provider and binds the typed connection; a non-Npgsql
    // connection throws here, before any connection state is touched.
    if (dbConnection is not NpgsqlConnection connection)
    {
        throw new NotSupportedException("Unsupported database connection type.");
    } /* if (dbConnection is not NpgsqlConnection connection) */
    // needClose records whether this call opened the connection. If a caller already has it open,
    // State is Open, needClose stays false and the finally block leaves it open.
    var needClose = false;
    if (connection.State != ConnectionState.Open)
    {
        // OpenAsync is not given cancellationToken, so only the command execution below can be
        // cancelled, not the open.
        await connection.OpenAsync().ConfigureAwait(false);
        needClose = true;
    }
    try
    {
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "shared.profile_delete";
            var p = cmd.CreateParameter();
            p.ParameterName = "prm_user_id";
            p.Direction = ParameterDirection.Input;
            p.DbType = DbType.Int32;
            // A null argument is sent as DBNull.Value, which the procedure sees as SQL NULL; Size
            // -1 is set only on this branch.
            if (prmUserId != null)
            {
                p.Value = prmUserId;
            }
            else
            {
                p.Size = -1;
                p.Value = DBNull.Value;
            } /* if prmUserId != null */
            cmd.Parameters.Add(p);
            var r = cmd.CreateParameter();
            r.ParameterName = "prm_product_id";
            r.Direction = ParameterDirection.Input;
            r.DbType = DbType.Int32;
            if (prmProductId != null)
            {
                r.Value = prmProductId;
            }
            else
            {
                r.Size = -1;
                r.Value = DBNull.Value;
            } /* if prmProductId != null */
            cmd.Parameters.Add(r);
            var t = cmd.CreateParameter();
            t.ParameterName = "prm_property_name";
            t.Direction = ParameterDirection.Input;
            t.DbType = DbType.String;
            // NpgsqlDbType is set after DbType, so the parameter is sent as citext rather than
            // plain text, giving case-insensitive comparison on the server side.
            t.NpgsqlDbType = NpgsqlDbType.Citext;
            if (prmPropertyName != null)
            {
                t.Value = prmPropertyName;
            }
            else
            {
                t.Size = -1;
                t.Value = DBNull.Value;
            } /* if prmPropertyName != null */
            cmd.Parameters.Add(t);
            var returnValueParameter = cmd.CreateParameter();
            // The return-value parameter has no name and is added after all inputs; its Direction
            // comes from ReturnValueParameterDirection rather than a fixed enum value.
            returnValueParameter.Direction = ReturnValueParameterDirection;
            returnValueParameter.DbType = DbType.Int32;
            returnValueParameter.Size = -1;
            cmd.Parameters.Add(returnValueParameter);
            // Prepare runs on the fully built parameter list, so every parameter must be added
            // before this call.
            cmd.Prepare();
            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            // If the procedure yields NULL, returnValue keeps its initial 0. Otherwise the boxed
            // value is unboxed as int, which throws InvalidCastException if the provider returns
            // any other numeric type.
            if (returnValueParameter.Value is not DBNull)
            {
                returnValue = (int)returnValueParameter.Value;
            } /* if !(returnValueParameter.Value is DBNull) */
        } /* using (var cmd = connection.CreateCommand()) */
    } /* try */
    finally
    {
        // The finally block also runs when execution throws or the token cancels, so a connection
        // opened here is never left open by a failure.
        if (needClose)
        {
            connection.Close();
        } /* if needClose */
    } /* finally */

    return returnValue;
}

/// <summary>
/// Creates a token that cancels after GetCommandTimeout elapses. Because of using var, the source
/// is disposed only after the awaited call has finished.
/// </summary>
public async System.Threading.Tasks.Task<int> ProfileInsertOrUpdateAsync(int? prmUserId, int? prmProductId, String prmPropertyName, String prmPropertyValuesString, byte[] prmPropertyValuesBinary, DateTime? prmLastUpdatedDate)
{
    using var cancellationTokenSource = new CancellationTokenSource(GetCommandTimeout());
    return await ProfileInsertOrUpdateAsync(prmUserId, prmProductId, prmPropertyName, prmPropertyValuesString, prmPropertyValuesBinary, prmLastUpdatedDate, cancellationTokenSource.Token).ConfigureAwait(false);
}
/// <summary>
/// Runs shared.profile_insert_or_update with six inputs and returns the procedure's return value,
/// or 0 if it is NULL. Connection handling is the same as in ProfileDeleteAsync.
/// </summary>
public async System.Threading.Tasks.Task<int> ProfileInsertOrUpdateAsync(int? prmUserId, int? prmProductId, String prmPropertyName, String prmPropertyValuesString, byte[] prmPropertyValuesBinary, DateTime? prmLastUpdatedDate, CancellationToken cancellationToken)
{
    int returnValue = 0;
    var dbConnection = this.Database.GetDbConnection();
    if (dbConnection is not NpgsqlConnection connection)
    {
        throw new NotSupportedException("Unsupported database connection type.");
    } /* if (dbConnection is not NpgsqlConnection connection) */
    var needClose = false;
    if (connection.State != ConnectionState.Open)
    {
        await connection.OpenAsync().ConfigureAwait(false);
        needClose = true;
    }
    try
    {
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "shared.profile_insert_or_update";
            var p = cmd.CreateParameter();
            p.ParameterName = "prm_user_id";
            p.Direction = ParameterDirection.Input;
            p.DbType = DbType.Int32;
            if (prmUserId != null)
            {
                p.Value = prmUserId;
            }
            else
            {
                p.Size = -1;
                p.Value = DBNull.Value;
            } /* if prmUserId != null */
            cmd.Parameters.Add(p);
            var r = cmd.CreateParameter();
            r.ParameterName = "prm_product_id";
            r.Direction = ParameterDirection.Input;
            r.DbType = DbType.Int32;
            if (prmProductId != null)
            {
                r.Value = prmProductId;
            }
            else
            {
                r.Size = -1;
                r.Value = DBNull.Value;
            } /* if prmProductId != null */
            cmd.Parameters.Add(r);
            var t = cmd.CreateParameter();
            t.ParameterName = "prm_property_name";
            t.Direction = ParameterDirection.Input;
            t.DbType = DbType.String;
            t.NpgsqlDbType = NpgsqlDbType.Citext;
            if (prmPropertyName != null)
            {
                t.Value = prmPropertyName;
            }
            else
            {
                t.Size = -1;
                t.Value = DBNull.Value;
            } /* if prmPropertyName != null */
            cmd.Parameters.Add(t);
            var v = cmd.CreateParameter();
            v.ParameterName = "prm_property_values_string";
            v.Direction = ParameterDirection.Input;
            v.DbType = DbType.String;
            // The property's string form is also typed as citext, just like the property name.
            v.NpgsqlDbType = NpgsqlDbType.Citext;
            if (prmPropertyValuesString != null)
            {
                v.Value = prmPropertyValuesString;
            }
            else
            {
                v.Size = -1;
                v.Value = DBNull.Value;
            } /* if prmPropertyValuesString != null */
            cmd.Parameters.Add(v);
            var x = cmd.CreateParameter();
            x.ParameterName = "prm_property_values_binary";
            x.Direction = ParameterDirection.Input;
            // The binary value gets only an NpgsqlDbType (bytea) and no DbType. A null array
            // becomes SQL NULL, while an empty array is sent as an empty bytea, not as NULL.
            x.NpgsqlDbType = NpgsqlDbType.Bytea;
            if (prmPropertyValuesBinary != null)
            {
                x.Value = prmPropertyValuesBinary;
            }
            else
            {
                x.Size = -1;
                x.Value = DBNull.Value;
            } /* if prmPropertyValuesBinary != null */
            cmd.Parameters.Add(x);
            var y = cmd.CreateParameter();
            y.ParameterName = "prm_last_updated_date";
            y.Direction = ParameterDirection.Input;
            y.DbType = DbType.DateTime;
            // A null date is sent as NULL; whether the procedure then fills in a value is up to
            // the procedure.
            if (prmLastUpdatedDate != null)
            {
                y.Value = prmLastUpdatedDate;
            }
            else
            {
                y.Size = -1;
                y.Value = DBNull.Value;
            } /* if prmLastUpdatedDate != null */
            cmd.Parameters.Add(y);
            var returnValueParameter = cmd.CreateParameter();
            returnValueParameter.Direction = ReturnValueParameterDirection;
            returnValueParameter.DbType = DbType.Int32;
            returnValueParameter.Size = -1;
            cmd.Parameters.Add(returnValueParameter);
            // Prepare is called after all six inputs and the return-value parameter have been
            // added.
            cmd.Prepare();
            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            if (returnValueParameter.Value is not DBNull)
            {
                returnValue = (int)returnValueParameter.Value;
            } /* if !(returnValueParameter.Value is DBNull) */
        } /* using (var cmd = connection.CreateCommand()) */
    } /* try */
    finally
    {
        if (needClose)
        {
            connection.Close();
        } /* if needClose */
    } /* finally */

    return returnValue;
}

/// <summary>
/// Timeout wrapper: it builds the token from GetCommandTimeout and forwards the three filters
/// unchanged.
/// </summary>
public async System.Threading.Tasks.Task<IQueryable<ProfileData>> ProfileSelectArchivedByDateAndProductIdAsync(int? prmUserId, int? prmProductId, DateTime? prmArchiveDate)
{
    using var cancellationTokenSource = new CancellationTokenSource(GetCommandTimeout());
    return await ProfileSelectArchivedByDateAndProductIdAsync(prmUserId, prmProductId, prmArchiveDate, cancellationTokenSource.Token).ConfigureAwait(false);
}
/// <summary>
/// Runs shared.profile_select_archived_by_date_and_product_id and maps each result row to a
/// ProfileData. An empty result gives an empty sequence, not null.
/// </summary>
public async System.Threading.Tasks.Task<IQueryable<ProfileData>> ProfileSelectArchivedByDateAndProductIdAsync(int? prmUserId, int? prmProductId, DateTime? prmArchiveDate, CancellationToken cancellationToken)
{
    var objReturnValue = new List<ProfileData>();
    var dbConnection = this.Database.GetDbConnection();
    if (dbConnection is not NpgsqlConnection connection)
    {
        throw new NotSupportedException("Unsupported database connection type.");
    } /* if (dbConnection is not NpgsqlConnection connection) */
    var needClose = false;
    if (connection.State != ConnectionState.Open)
    {
        await connection.OpenAsync().ConfigureAwait(false);
        needClose = true;
    }
    try
    {
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "shared.profile_select_archived_by_date_and_product_id";
            var p = cmd.CreateParameter();
            p.ParameterName = "prm_user_id";
            p.Direction = ParameterDirection.Input;
            p.DbType = DbType.Int32;
            if (prmUserId != null)
            {
                p.Value = prmUserId;
            }
            else
            {
                p.Size = -1;
                p.Value = DBNull.Value;
            } /* if prmUserId != null */
            cmd.Parameters.Add(p);
            var r = cmd.CreateParameter();
            r.ParameterName = "prm_product_id";
            r.Direction = ParameterDirection.Input;
            r.DbType = DbType.Int32;
            if (prmProductId != null)
            {
                r.Value = prmProductId;
            }
            else
            {
                r.Size = -1;
                r.Value = DBNull.Value;
            } /* if prmProductId != null */
            cmd.Parameters.Add(r);
            var t = cmd.CreateParameter();
            t.ParameterName = "prm_archive_date";
            t.Direction = ParameterDirection.Input;
            // The archive date is typed as DbType.Date, not the DbType.DateTime used for
            // prm_last_updated_date in the upsert.
            t.DbType = DbType.Date;
            if (prmArchiveDate != null)
            {
                t.Value = prmArchiveDate;
            }
            else
            {
                t.Size = -1;
                t.Value = DBNull.Value;
            } /* if prmArchiveDate != null */
            cmd.Parameters.Add(t);
            cmd.Prepare();
            // The reader is disposed at the end of this block, before the finally block can close
            // the connection.
            using (var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var item = new ProfileData();
                    // user_id, product_id and last_updated_date are cast with no null check, so
                    // the procedure must return non-null values in them; a DBNull there raises
                    // InvalidCastException and stops the whole read.
                    item.UserID = (int)reader.GetValue(reader.GetOrdinal("user_id"));
                    item.ProductID = (int)reader.GetValue(reader.GetOrdinal("product_id"));
                    // property_name is tested with IsDBNull and then looked up again by ordinal,
                    // while the two value columns are read once and tested for DBNull; both ways
                    // turn SQL NULL into a null property.
                    item.PropertyName = reader.IsDBNull(reader.GetOrdinal("property_name")) ? default : (String)reader.GetValue(reader.GetOrdinal("property_name"));
                    var valueStr = reader.GetValue(reader.GetOrdinal("property_values_string"));
                    item.PropertyValuesString = valueStr is DBNull ? default : (String)valueStr;
                    var valueBin = reader.GetValue(reader.GetOrdinal("property_values_binary"));
                    // The binary column is unboxed as Byte[]. A NULL stays null, not an empty
                    // array, so callers can tell an unset value from an empty one.
                    item.PropertyValuesBinary = valueBin is DBNull ? default : (Byte[])valueBin;
                    item.LastUpdatedDate = (DateTime)reader.GetValue(reader.GetOrdinal("last_updated_date"));
                    // All rows are buffered in the list before returning, so no reader or
                    // connection is held open once the method completes.
                    objReturnValue.Add(item);
                } /* while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) */
            } /* using (var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false)) */
        } /* using (var cmd = connection.CreateCommand()) */
    } /* try */
    finally
    {
        if (needClose)
        {
            connection.Close();
        } /* if needClose */
    } /* finally */

    // AsQueryable wraps the in-memory list, so any LINQ the caller adds runs over these rows in
    // process and never goes back to the database.
    return objReturnValue.AsQueryable();
}

/// <summary>
/// Timeout wrapper: it builds the token from GetCommandTimeout and forwards the name, default-check
/// flag and optional key unchanged.
/// </summary>
public async System.Threading.Tasks.Task<IQueryable<ProfileData>> ProfileSelectByNameAsync(int? prmUserId, int? prmProductId, String prmPropertyName, bool? prmCheckForDefault, String prmOptionalKey)
{
    using var cancellationTokenSource = new CancellationTokenSource(GetCommandTimeout());
    return await ProfileSelectByNameAsync(prmUserId, prmProductId, prmPropertyName, prmCheckForDefault, prmOptionalKey, cancellationTokenSource.Token).ConfigureAwait(false);
}
/// <summary>
/// Runs shared.profile_select_by_name. The check-for-default flag and optional key are passed
/// through without being used in this method, and rows are mapped exactly as in the archived
/// select.
/// </summary>
public async System.Threading.Tasks.Task<IQueryable<ProfileData>> ProfileSelectByNameAsync(int? prmUserId, int? prmProductId, String prmPropertyName, bool? prmCheckForDefault, String prmOptionalKey, CancellationToken cancellationToken)
{
    var objReturnValue = new List<ProfileData>();
    var dbConnection = this.Database.GetDbConnection();
    if (dbConnection is not NpgsqlConnection connection)
    {
        throw new NotSupportedException("Unsupported database connection type.");
    } /* if (dbConnection is not NpgsqlConnection connection) */
    var needClose = false;
    if (connection.State != ConnectionState.Open)
    {
        await connection.OpenAsync().ConfigureAwait(false);
        needClose = true;
    }
    try
    {
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "shared.profile_select_by_name";
            var p = cmd.CreateParameter();
            p.ParameterName = "prm_user_id";
            p.Direction = ParameterDirection.Input;
            p.DbType = DbType.Int32;
            if (prmUserId != null)
            {
                p.Value = prmUserId;
            }
            else
            {
                p.Size = -1;
                p.Value = DBNull.Value;
            } /* if prmUserId != null */
            cmd.Parameters.Add(p);
            var r = cmd.CreateParameter();
            r.ParameterName = "prm_product_id";
            r.Direction = ParameterDirection.Input;
            r.DbType = DbType.Int32;
            if (prmProductId != null)
            {
                r.Value = prmProductId;
            }
            else
            {
                r.Size = -1;
                r.Value = DBNull.Value;
            } /* if prmProductId != null */
            cmd.Parameters.Add(r);
            var t = cmd.CreateParameter();
            t.ParameterName = "prm_property_name";
            t.Direction = ParameterDirection.Input;
            t.DbType = DbType.String;
            t.NpgsqlDbType = NpgsqlDbType.Citext;
            if (prmPropertyName != null)
            {
                t.Value = prmPropertyName;
            }
            else
            {
                t.Size = -1;
                t.Value = DBNull.Value;
            } /* if prmPropertyName != null */
            cmd.Parameters.Add(t);
            var u = cmd.CreateParameter();
            u.ParameterName = "prm_check_for_default";
            u.Direction = ParameterDirection.Input;
            u.DbType = DbType.Boolean;
            // For bool? a null value is sent as NULL, which is separate from false, so the
            // procedure gets three possible states.
            if (prmCheckForDefault != null)
            {
                u.Value = prmCheckForDefault;
            }
            else
            {
                u.Size = -1;
                u.Value = DBNull.Value;
            } /* if prmCheckForDefault != null */
            cmd.Parameters.Add(u);
            var v = cmd.CreateParameter();
            v.ParameterName = "prm_optional_key";
            v.Direction = ParameterDirection.Input;
            v.DbType = DbType.String;
            // The optional key is also citext, and a null key is sent as NULL rather than as an
            // empty string.
            v.NpgsqlDbType = NpgsqlDbType.Citext;
            if (prmOptionalKey != null)
            {
                v.Value = prmOptionalKey;
            }
            else
            {
                v.Size = -1;
                v.Value = DBNull.Value;
            } /* if prmOptionalKey != null */
            cmd.Parameters.Add(v);
            cmd.Prepare();
            using (var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var item = new ProfileData();
                    // The same rule holds as in the archived select: the id and date columns must
                    // be non-null, or the cast throws while rows are read.
                    item.UserID = (int)reader.GetValue(reader.GetOrdinal("user_id"));
                    item.ProductID = (int)reader.GetValue(reader.GetOrdinal("product_id"));
                    item.PropertyName = reader.IsDBNull(reader.GetOrdinal("property_name")) ? default : (String)reader.GetValue(reader.GetOrdinal("property_name"));
                    var valueStr = reader.GetValue(reader.GetOrdinal("property_values_string"));
                    item.PropertyValuesString = valueStr is DBNull ? default : (String)valueStr;
                    var valueBin = reader.GetValue(reader.GetOrdinal("property_values_binary"));
                    item.PropertyValuesBinary = valueBin is DBNull ? default : (Byte[])valueBin;
                    item.LastUpdatedDate = (DateTime)reader.GetValue(reader.GetOrdinal("last_updated_date"));
                    // A row is added only after every column has been mapped, so an exception
                    // partway through leaves no half-filled item, and the list is simply dropped.
                    objReturnValue.Add(item);
                } /* while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) */
            } /* using (var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false)) */
        } /* using (var cmd = connection.CreateCommand()) */
    } /* try */
    finally
    {
        if (needClose)
        {
            connection.Close();
        } /* if needClose */
    } /* finally */

    return objReturnValue.AsQueryable();
}

/// <summary>
/// Timeout wrapper: it forwards user id, product id, default-check flag and optional key to the
/// token overload. Unlike ProfileSelectByNameAsync it takes no property name.
/// </summary>
public async System.Threading.Tasks.Task<IQueryable<ProfileData>> ProfileSelectByProductIDAsync(int? prmUserId, int? prmProductId, bool? prmCheckForDefault, String prmOptionalKey)
{
    using var cancellationTokenSource = new CancellationTokenSource(GetCommandTimeout());
    return await ProfileSelectByProductIDAsync(prmUserId, prmProductId, prmCheckForDefault, prmOptionalKey, cancellationTokenSource.Token).ConfigureAwait(false);
}
    }
}
