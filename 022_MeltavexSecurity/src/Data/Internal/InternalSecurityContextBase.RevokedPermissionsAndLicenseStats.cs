/*
 * Runs PostgreSQL functions in the shared schema over the connection behind the Entity Framework
 * Core context, using hand-built Npgsql commands. The two profile readers read rows into
 * ProfileData objects and return an in-memory list as IQueryable. The revoked-permission and
 * role-license-stats writers run a non-query and return an Int32 taken from an extra return-value
 * parameter, or 0 when it comes back NULL. Overloads without a token build a
 * CancellationTokenSource from GetCommandTimeout and forward to the token overload. Every token
 * overload borrows the context's connection, opens it only when it is not open, and closes it in a
 * finally block only if it opened it, so a connection the caller had already opened stays open.
 */
using Npgsql;
using NpgsqlTypes;

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;


using Newtonsoft.Json;

namespace Meltavex.Security.Data.Internal
{
    public partial class InternalSecurityContextBase : InternalSecurityContextBase<NpgsqlConnection>
    {
        /// <summary>
        /// Calls shared.profile_select_by_product_id with four inputs and maps every returned row
        /// to a ProfileData. A null argument reaches the function as SQL NULL. All rows are read
        /// into a List before the connection is released, so LINQ operators applied to the returned
        /// IQueryable run in memory, not in the database. An empty result gives an empty queryable,
        /// never null.
        /// </summary>
        public async Task<IQueryable<ProfileData>> ProfileSelectByProductIDAsync(int? prmUserId, int? prmProductId, bool? prmCheckForDefault, string prmOptionalKey, CancellationToken cancellationToken)
        {
            var results = new List<ProfileData>();

            // GetDbConnection hands back the context's own connection object rather than a new
            // one, so it is only closed below, never disposed.
            DbConnection dbConnection = this.Database.GetDbConnection();
            // When the context is configured for another provider, the pattern check throws
            // NotSupportedException before any connection is opened; on success the typed
            // connection variable is used for the rest of the method.
            if (!(dbConnection is NpgsqlConnection connection))
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }

            // needClose records whether this call opened the connection. It stays false when the
            // caller already had it open, so the finally block leaves such a connection, and
            // anything the caller started on it, as it was.
            bool needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                // Opening is not given cancellationToken, so the token first takes effect at
                // ExecuteReaderAsync.
                await connection.OpenAsync().ConfigureAwait(continueOnCapturedContext: false);
                needClose = true;
            }

            try
            {
                using (NpgsqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // The name is schema-qualified, so the call does not depend on the
                    // connection's search_path; with CommandType.StoredProcedure, CommandText
                    // holds only the function name and the arguments come from the Parameters
                    // collection.
                    cmd.CommandText = "shared.profile_select_by_product_id";

                    NpgsqlParameter prmUserIdParam = cmd.CreateParameter();
                    prmUserIdParam.ParameterName = "prm_user_id";
                    prmUserIdParam.Direction = ParameterDirection.Input;
                    prmUserIdParam.DbType = DbType.Int32;
                    if (prmUserId.HasValue)
                    {
                        prmUserIdParam.Value = prmUserId.Value;
                    }
                    else
                    {
                        // A null argument becomes DBNull.Value, which reaches the function as SQL
                        // NULL; the same pattern is used for every nullable input in this file.
                        prmUserIdParam.Size = -1;
                        prmUserIdParam.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(prmUserIdParam);

                    NpgsqlParameter prmProductIdParam = cmd.CreateParameter();
                    prmProductIdParam.ParameterName = "prm_product_id";
                    prmProductIdParam.Direction = ParameterDirection.Input;
                    prmProductIdParam.DbType = DbType.Int32;
                    if (prmProductId.HasValue)
                    {
                        prmProductIdParam.Value = prmProductId.Value;
                    }
                    else
                    {
                        prmProductIdParam.Size = -1;
                        prmProductIdParam.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(prmProductIdParam);

                    NpgsqlParameter prmCheckForDefaultParam = cmd.CreateParameter();
                    prmCheckForDefaultParam.ParameterName = "prm_check_for_default";
                    prmCheckForDefaultParam.Direction = ParameterDirection.Input;
                    prmCheckForDefaultParam.DbType = DbType.Boolean;
                    if (prmCheckForDefault.HasValue)
                    {
                        prmCheckForDefaultParam.Value = prmCheckForDefault.Value;
                    }
                    else
                    {
                        prmCheckForDefaultParam.Size = -1;
                        prmCheckForDefaultParam.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(prmCheckForDefaultParam);

                    NpgsqlParameter prmOptionalKeyParam = cmd.CreateParameter();
                    prmOptionalKeyParam.ParameterName = "prm_optional_key";
                    prmOptionalKeyParam.Direction = ParameterDirection.Input;
                    prmOptionalKeyParam.DbType = DbType.String;
                    // NpgsqlDbType is assigned after DbType and takes precedence, so the key is
                    // sent as citext, the case-insensitive text type from the PostgreSQL citext
                    // extension, which has to exist in the database for the parameter type to
                    // resolve.
                    prmOptionalKeyParam.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmOptionalKey != null)
                    {
                        prmOptionalKeyParam.Value = prmOptionalKey;
                    }
                    else
                    {
                        prmOptionalKeyParam.Size = -1;
                        prmOptionalKeyParam.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(prmOptionalKeyParam);

                    // Prepare is a synchronous call made before the asynchronous execute and is
                    // not given the token.
                    cmd.Prepare();
                    using (NpgsqlDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
                    {
                        // Rows are mapped one at a time in the order the function returns them; no
                        // sorting or de-duplication is applied here.
                        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
                        {
                            var item = new ProfileData();
                            // user_id and product_id are unboxed straight to int with no DBNull
                            // check, so a NULL in either column throws InvalidCastException and
                            // aborts the whole read; GetOrdinal throws IndexOutOfRangeException if
                            // the function stops returning a column with this name.
                            item.UserID = (int)reader.GetValue(reader.GetOrdinal("user_id"));
                            item.ProductID = (int)reader.GetValue(reader.GetOrdinal("product_id"));
                            // property_name is tested with IsDBNull first, while the text and
                            // bytea value columns below are read once as object and tested for
                            // DBNull, so SQL NULL becomes null in ProfileData. Example: a row with
                            // property_values_binary NULL and property_values_string 'x' yields
                            // PropertyValuesBinary null and PropertyValuesString "x".
                            item.PropertyName = reader.IsDBNull(reader.GetOrdinal("property_name")) ? null : (string)reader.GetValue(reader.GetOrdinal("property_name"));
                            var propertyValuesString = reader.GetValue(reader.GetOrdinal("property_values_string"));
                            item.PropertyValuesString = (propertyValuesString is DBNull) ? null : (string)propertyValuesString;

                            var propertyValuesBinary = reader.GetValue(reader.GetOrdinal("property_values_binary"));
                            item.PropertyValuesBinary = (propertyValuesBinary is DBNull) ? null : (byte[])propertyValuesBinary;

                            // last_updated_date is cast to DateTime without a null check, so a
                            // NULL here throws InvalidCastException, just as a NULL id column
                            // does.
                            item.LastUpdatedDate = (DateTime)reader.GetValue(reader.GetOrdinal("last_updated_date"));
                            results.Add(item);
                        }
                    }
                }
            }
            finally
            {
                // Runs after success, exception or cancellation alike, so a connection opened
                // above is not left open by a failed call.
                if (needClose)
                {
                    connection.Close();
                }
            }

            // AsQueryable wraps the already filled list, so the caller gets a snapshot and
            // enumerating it never goes back to the database.
            return results.AsQueryable();
        }
        /// <summary>
        /// Bounds the whole call by GetCommandTimeout. The token source starts its timer when it is
        /// constructed and cancels the token once the span elapses. Example: with a 30-second span,
        /// a function still running 30 seconds after construction is cancelled, and the await ends
        /// with a cancellation exception. Timeout.InfiniteTimeSpan never cancels, and any other
        /// negative span makes the constructor throw ArgumentOutOfRangeException.
        /// </summary>
        public async Task<IQueryable<ProfileData>> ProfileSelectByProductIdAndNameAsync(int? prmUserId, int? prmProductId, string prmPropertyNames, string prmDelimiter)
        {
            TimeSpan commandTimeout = GetCommandTimeout();
            using (var cancellationTokenSource = new CancellationTokenSource(commandTimeout))
            {
                return await ProfileSelectByProductIdAndNameAsync(prmUserId, prmProductId, prmPropertyNames, prmDelimiter, cancellationTokenSource.Token).ConfigureAwait(continueOnCapturedContext: false);
            }
        }
        /// <summary>
        /// Uses the same connection handling and row mapping as ProfileSelectByProductIDAsync, but
        /// calls shared.profile_select_by_product_id_and_names with a names string and a delimiter
        /// in place of a flag and a key. The two copies of the column mapping have to be changed
        /// together if ProfileData or the functions' result columns change.
        /// </summary>
        public async Task<IQueryable<ProfileData>> ProfileSelectByProductIdAndNameAsync(int? prmUserId, int? prmProductId, string prmPropertyNames, string prmDelimiter, CancellationToken cancellationToken)
        {
            var results = new List<ProfileData>();

            DbConnection dbConnection = this.Database.GetDbConnection();
            if (!(dbConnection is NpgsqlConnection connection))
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }

            bool needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(continueOnCapturedContext: false);
                needClose = true;
            }

            try
            {
                using (NpgsqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "shared.profile_select_by_product_id_and_names";

                    NpgsqlParameter prmUserIdParam = cmd.CreateParameter();
                    prmUserIdParam.ParameterName = "prm_user_id";
                    prmUserIdParam.Direction = ParameterDirection.Input;
                    prmUserIdParam.DbType = DbType.Int32;
                    if (prmUserId.HasValue)
                    {
                        prmUserIdParam.Value = prmUserId.Value;
                    }
                    else
                    {
                        prmUserIdParam.Size = -1;
                        prmUserIdParam.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(prmUserIdParam);

                    NpgsqlParameter prmProductIdParam = cmd.CreateParameter();
                    prmProductIdParam.ParameterName = "prm_product_id";
                    prmProductIdParam.Direction = ParameterDirection.Input;
                    prmProductIdParam.DbType = DbType.Int32;
                    if (prmProductId.HasValue)
                    {
                        prmProductIdParam.Value = prmProductId.Value;
                    }
                    else
                    {
                        prmProductIdParam.Size = -1;
                        prmProductIdParam.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(prmProductIdParam);

                    // The names go to the function as one citext value, together with the
                    // delimiter below; nothing here splits, trims or checks them. Example: names
                    // "a;b" and delimiter ";" arrive as the two scalar values "a;b" and ";".
                    NpgsqlParameter prmPropertyNamesParam = cmd.CreateParameter();
                    prmPropertyNamesParam.ParameterName = "prm_property_names";
                    prmPropertyNamesParam.Direction = ParameterDirection.Input;
                    prmPropertyNamesParam.DbType = DbType.String;
                    prmPropertyNamesParam.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmPropertyNames != null)
                    {
                        prmPropertyNamesParam.Value = prmPropertyNames;
                    }
                    else
                    {
                        prmPropertyNamesParam.Size = -1;
                        prmPropertyNamesParam.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(prmPropertyNamesParam);

                    NpgsqlParameter prmDelimiterParam = cmd.CreateParameter();
                    prmDelimiterParam.ParameterName = "prm_delimiter";
                    prmDelimiterParam.Direction = ParameterDirection.Input;
                    prmDelimiterParam.DbType = DbType.String;
                    // The delimiter is also typed as citext, and a null delimiter is sent as SQL
                    // NULL like the other arguments.
                    prmDelimiterParam.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmDelimiter != null)
                    {
                        prmDelimiterParam.Value = prmDelimiter;
                    }
                    else
                    {
                        prmDelimiterParam.Size = -1;
                        prmDelimiterParam.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(prmDelimiterParam);

                    cmd.Prepare();
                    // Both the execute and each ReadAsync observe cancellationToken, so a deadline
                    // from the wrapper overload can stop the call during the function or between
                    // rows.
                    using (NpgsqlDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
                    {
                        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
                        {
                            var item = new ProfileData();
                            // Null handling matches the other profile reader. The ids and
                            // last_updated_date must be non-NULL, while property_name and both
                            // value columns map SQL NULL to null.
                            item.UserID = (int)reader.GetValue(reader.GetOrdinal("user_id"));
                            item.ProductID = (int)reader.GetValue(reader.GetOrdinal("product_id"));
                            item.PropertyName = reader.IsDBNull(reader.GetOrdinal("property_name")) ? null : (string)reader.GetValue(reader.GetOrdinal("property_name"));
                            var propertyValuesString = reader.GetValue(reader.GetOrdinal("property_values_string"));
                            item.PropertyValuesString = (propertyValuesString is DBNull) ? null : (string)propertyValuesString;

                            var propertyValuesBinary = reader.GetValue(reader.GetOrdinal("property_values_binary"));
                            item.PropertyValuesBinary = (propertyValuesBinary is DBNull) ? null : (byte[])propertyValuesBinary;

                            item.LastUpdatedDate = (DateTime)reader.GetValue(reader.GetOrdinal("last_updated_date"));
                            results.Add(item);
                        }
                    }
                }
            }
            finally
            {
                // Only a connection this call opened is closed, so a caller's open connection
                // keeps its state after the read.
                if (needClose)
                {
                    connection.Close();
                }
            }

            return results.AsQueryable();
        }
        /// <summary>
        /// Bounds the call by GetCommandTimeout. The await stays inside the using block so the
        /// token source lives until the call finishes. A null permission deletes every revocation of the role.
        /// </summary>
        public async Task<int> RevokedPermissionsDeleteAsync(int? prmRoleId, string prmPermission = null)
        {
            TimeSpan commandTimeout = GetCommandTimeout();
            using (var cancellationTokenSource = new CancellationTokenSource(commandTimeout))
            {
                return await RevokedPermissionsDeleteAsync(prmRoleId, prmPermission, cancellationTokenSource.Token).ConfigureAwait(continueOnCapturedContext: false);
            }
        }
        /// <summary>
        /// Calls shared.revoked_permissions_delete for a role and a permission, each sent as SQL
        /// NULL when null, and returns the Int32 the function reports through the extra
        /// return-value parameter. The result is 0 when that parameter comes back NULL, so a caller
        /// cannot tell a NULL result from a real 0.
        /// </summary>
        public async Task<int> RevokedPermissionsDeleteAsync(int? prmRoleId, string prmPermission, CancellationToken cancellationToken)
        {
            // Starts at 0 and keeps that value unless the return-value parameter holds a non-NULL
            // value after execution.
            int result = 0;

            DbConnection dbConnection = this.Database.GetDbConnection();
            if (!(dbConnection is NpgsqlConnection connection))
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }

            bool needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(continueOnCapturedContext: false);
                needClose = true;
            }

            try
            {
                using (NpgsqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "shared.revoked_permissions_delete";

                    NpgsqlParameter prmRoleIdParam = cmd.CreateParameter();
                    prmRoleIdParam.ParameterName = "prm_role_id";
                    prmRoleIdParam.Direction = ParameterDirection.Input;
                    prmRoleIdParam.DbType = DbType.Int32;
                    if (prmRoleId.HasValue)
                    {
                        prmRoleIdParam.Value = prmRoleId.Value;
                    }
                    else
                    {
                        prmRoleIdParam.Size = -1;
                        prmRoleIdParam.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(prmRoleIdParam);

                    NpgsqlParameter prmPermissionParam = cmd.CreateParameter();
                    prmPermissionParam.ParameterName = "prm_permission";
                    prmPermissionParam.Direction = ParameterDirection.Input;
                    prmPermissionParam.DbType = DbType.String;
                    // The permission is sent as citext, so letter case is handled by the citext
                    // type in the database rather than by this code.
                    prmPermissionParam.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmPermission != null)
                    {
                        prmPermissionParam.Value = prmPermission;
                    }
                    else
                    {
                        prmPermissionParam.Size = -1;
                        prmPermissionParam.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(prmPermissionParam);

                    // This unnamed parameter carries the function's result back. Its direction
                    // comes from ReturnValueParameterDirection on the base class, and it is added
                    // last, after the input parameters.
                    DbParameter returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = this.ReturnValueParameterDirection;
                    returnValueParameter.DbType = System.Data.DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();
                    // The row count returned by ExecuteNonQueryAsync is discarded; only the
                    // return-value parameter decides the result.
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                    if (!(returnValueParameter.Value is DBNull))
                    {
                        // The value is unboxed straight to int, so anything other than a boxed
                        // Int32 throws InvalidCastException. Example: a function result of 1 gives
                        // result 1, and SQL NULL leaves result at 0.
                        result = (int)returnValueParameter.Value;
                    }
                }
            }
            finally
            {
                if (needClose)
                {
                    connection.Close();
                }
            }

            return result;
        }
        /// <summary>
        /// Timeout-bounded overload. Awaiting inside the using keeps the token source alive until
        /// the insert finishes, and disposing it afterwards stops its timer.
        /// </summary>
        public async Task<int> RevokedPermissionsInsertAsync(int? prmRoleId, string prmPermission)
        {
            TimeSpan commandTimeout = GetCommandTimeout();
            using (var cancellationTokenSource = new CancellationTokenSource(commandTimeout))
            {
                return await RevokedPermissionsInsertAsync(prmRoleId, prmPermission, cancellationTokenSource.Token).ConfigureAwait(continueOnCapturedContext: false);
            }
        }
        /// <summary>
        /// Follows the same steps as RevokedPermissionsDeleteAsync, but calls
        /// shared.revoked_permissions_insert with the role id and a citext permission. It returns
        /// the function's Int32 result, or 0 when that result is NULL.
        /// </summary>
        public async Task<int> RevokedPermissionsInsertAsync(int? prmRoleId, string prmPermission, CancellationToken cancellationToken)
        {
            int result = 0;

            DbConnection dbConnection = this.Database.GetDbConnection();
            if (!(dbConnection is NpgsqlConnection connection))
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }

            bool needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(continueOnCapturedContext: false);
                needClose = true;
            }

            try
            {
                using (NpgsqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "shared.revoked_permissions_insert";

                    NpgsqlParameter prmRoleIdParam = cmd.CreateParameter();
                    prmRoleIdParam.ParameterName = "prm_role_id";
                    prmRoleIdParam.Direction = ParameterDirection.Input;
                    prmRoleIdParam.DbType = DbType.Int32;
                    if (prmRoleId.HasValue)
                    {
                        prmRoleIdParam.Value = prmRoleId.Value;
                    }
                    else
                    {
                        prmRoleIdParam.Size = -1;
                        prmRoleIdParam.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(prmRoleIdParam);

                    NpgsqlParameter prmPermissionParam = cmd.CreateParameter();
                    prmPermissionParam.ParameterName = "prm_permission";
                    prmPermissionParam.Direction = ParameterDirection.Input;
                    prmPermissionParam.DbType = DbType.String;
                    prmPermissionParam.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmPermission != null)
                    {
                        prmPermissionParam.Value = prmPermission;
                    }
                    else
                    {
                        prmPermissionParam.Size = -1;
                        prmPermissionParam.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(prmPermissionParam);

                    DbParameter returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = this.ReturnValueParameterDirection;
                    returnValueParameter.DbType = System.Data.DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();
                    // Cancellation here ends the await with an exception, so no partial result is
                    // returned; the finally block still closes a connection this call opened.
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                    if (!(returnValueParameter.Value is DBNull))
                    {
                        result = (int)returnValueParameter.Value;
                    }
                }
            }
            finally
            {
                if (needClose)
                {
                    connection.Close();
                }
            }

            return result;
        }
        /// <summary>
        /// Forwards the two dates and the role id unchanged to the token overload, under a deadline
        /// from GetCommandTimeout.
        /// </summary>
        public async Task<int> RoleLicenseStatsDeleteAsync(DateTime? prmExpirationDate, DateTime? prmStartDate, int? prmRoleId)
        {
            TimeSpan commandTimeout = GetCommandTimeout();
            using (var cancellationTokenSource = new CancellationTokenSource(commandTimeout))
            {
                return await RoleLicenseStatsDeleteAsync(prmExpirationDate, prmStartDate, prmRoleId, cancellationTokenSource.Token).ConfigureAwait(continueOnCapturedContext: false);
            }
        }
        /// <summary>
        /// Calls shared.role_license_stats_delete with an expiration date, a start date and a role
        /// id; any of them may be null and then reaches the function as SQL NULL. DateTime values
        /// are passed exactly as given, with no Kind or time-zone conversion in this code. The
        /// result follows the same return-value rule as the revoked-permission methods.
        /// </summary>
        public async Task<int> RoleLicenseStatsDeleteAsync(DateTime? prmExpirationDate, DateTime? prmStartDate, int? prmRoleId, CancellationToken cancellationToken)
        {
            int result = 0;

            DbConnection dbConnection = this.Database.GetDbConnection();
            if (!(dbConnection is NpgsqlConnection connection))
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }

            bool needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(continueOnCapturedContext: false);
                needClose = true;
            }

            try
            {
                using (NpgsqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "shared.role_license_stats_delete";

                    NpgsqlParameter prmExpirationDateParam = cmd.CreateParameter();
                    prmExpirationDateParam.ParameterName = "prm_expiration_date";
                    prmExpirationDateParam.Direction = ParameterDirection.Input;
                    // The expiration date is added before the start date, in the same order as
                    // this method's parameters. Since both are DateTime?, swapped arguments at a
                    // call site are not detected.
                    prmExpirationDateParam.DbType = DbType.DateTime;
                    if (prmExpirationDate.HasValue)
                    {
                        prmExpirationDateParam.Value = prmExpirationDate.Value;
                    }
                    else
                    {
                        prmExpirationDateParam.Size = -1;
                        prmExpirationDateParam.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(prmExpirationDateParam);

                    NpgsqlParameter prmStartDateParam = cmd.CreateParameter();
                    prmStartDateParam.ParameterName = "prm_start_date";
                    prmStartDateParam.Direction = ParameterDirection.Input;
                    prmStartDateParam.DbType = DbType.DateTime;
                    if (prmStartDate.HasValue)
                    {
                        prmStartDateParam.Value = prmStartDate.Value;
                    }
                    else
                    {
                        prmStartDateParam.Size = -1;
                        prmStartDateParam.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(prmStartDateParam);

                    NpgsqlParameter prmRoleIdParam = cmd.CreateParameter();
                    prmRoleIdParam.ParameterName = "prm_role_id";
                    prmRoleIdParam.Direction = ParameterDirection.Input;
                    prmRoleIdParam.DbType = DbType.Int32;
                    if (prmRoleId.HasValue)
                    {
                        prmRoleIdParam.Value = prmRoleId.Value;
                    }
                    else
                    {
                        prmRoleIdParam.Size = -1;
                        prmRoleIdParam.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(prmRoleIdParam);

                    DbParameter returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = this.ReturnValueParameterDirection;
                    returnValueParameter.DbType = System.Data.DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                    // As in the other writers, a NULL return leaves the result at 0.
                    if (!(returnValueParameter.Value is DBNull))
                    {
                        result = (int)returnValueParameter.Value;
                    }
                }
            }
            finally
            {
                if (needClose)
                {
                    connection.Close();
                }
            }

            return result;
        }
        /// <summary>
        /// Timeout-bounded overload of RoleLicenseStatsInsertAsync, which takes only a role id.
        /// </summary>
        public async Task<int> RoleLicenseStatsInsertAsync(int? prmRoleId)
        {
            TimeSpan commandTimeout = GetCommandTimeout();
            using (var cancellationTokenSource = new CancellationTokenSource(commandTimeout))
            {
                return await RoleLicenseStatsInsertAsync(prmRoleId, cancellationTokenSource.Token).ConfigureAwait(continueOnCapturedContext: false);
            }
        }
        /// <summary>
        /// Calls shared.role_license_stats_insert with a single role id, sent as SQL NULL when
        /// null, and returns the function's Int32 result, or 0 when that result is NULL.
        /// </summary>
        public async Task<int> RoleLicenseStatsInsertAsync(int? prmRoleId, CancellationToken cancellationToken)
        {
            int result = 0;

            // Every method here works on the context's single connection, and Npgsql allows only
            // one command in progress per connection, so two of these calls must not run at the
            // same time on one context.
            DbConnection dbConnection = this.Database.GetDbConnection();
            if (!(dbConnection is NpgsqlConnection connection))
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }

            bool needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(continueOnCapturedContext: false);
                needClose = true;
            }

            try
            {
                using (NpgsqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "shared.role_license_stats_insert";

                    NpgsqlParameter prmRoleIdParam = cmd.CreateParameter();
                    prmRoleIdParam.ParameterName = "prm_role_id";
                    prmRoleIdParam.Direction = ParameterDirection.Input;
                    prmRoleIdParam.DbType = DbType.Int32;
                    if (prmRoleId.HasValue)
                    {
                        prmRoleIdParam.Value = prmRoleId.Value;
                    }
                    else
                    {
                        prmRoleIdParam.Size = -1;
                        prmRoleIdParam.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(prmRoleIdParam);

                    DbParameter returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = this.ReturnValueParameterDirection;
                    returnValueParameter.DbType = System.Data.DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();
                    // Once execution has started, a cancelled token ends the await with an
                    // exception instead of producing a result.
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                    if (!(returnValueParameter.Value is DBNull))
                    {
                        result = (int)returnValueParameter.Value;
                    }
                }
            }
            finally
            {
                if (needClose)
                {
                    connection.Close();
                }
            }

            return result;
        }        
        /// <summary>
        /// Forwards the role id and the session timeout value unchanged to the overload that takes
        /// a CancellationToken, under a deadline from GetCommandTimeout.
        /// </summary>
        public async Task<int> RoleOptionsUpdateSessionTimeoutAsync(int? prmRoleId, int? prmSessionTimeout)
        {
            TimeSpan commandTimeout = GetCommandTimeout();
            using (var cancellationTokenSource = new CancellationTokenSource(commandTimeout))
            {
                return await RoleOptionsUpdateSessionTimeoutAsync(prmRoleId, prmSessionTimeout, cancellationTokenSource.Token).ConfigureAwait(continueOnCapturedContext: false);
            }
        }        
    }
}
