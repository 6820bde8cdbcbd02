/*
 * Wraps PostgreSQL stored procedures in the shared schema as async methods on the security
 * context: upserting and selecting medical group privileges, adding facilities, sites and users to
 * medical groups, and deleting medical groups. Each method borrows the EF Core context's own
 * connection, requires it to be an NpgsqlConnection, opens it only when it is not already open,
 * and closes it in a finally block only if this call opened it. Nullable arguments become typed
 * input parameters, with null sent as DBNull. Write procedures hand back a scalar through a
 * return-value parameter, while the select procedure streams rows into a list. Overloads without a
 * token build one from GetCommandTimeout and forward to the token-taking version.
 */
using System;
using System.Linq;
using System.Data;
using System.Threading;
using System.Data.Common;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Meltavex.Data;
using Meltavex.Security.Data.Internal;
using Npgsql;

namespace Meltavex.Security.Data.Internal
{
    public partial class InternalSecurityContextBase : InternalSecurityContextBase<NpgsqlConnection>
    {
        /// <remarks>
        /// Shared.medical_group_privileges_insert_or_update_2
        /// </remarks>
        public async System.Threading.Tasks.Task<System.Int64> MedicalGroupPrivilegesInsertOrUpdateAsync(System.Nullable<System.Int64> prmId, System.Nullable<System.Int32> prmMedicalGroupId, System.Nullable<System.Int32> prmProductId, System.String prmName, System.Nullable<System.Boolean> prmValue, CancellationToken cancellationToken)
        {
            // Default result. It is returned unchanged when the return parameter comes back as
            // DBNull, so a NULL from the procedure reaches the caller as 0.
            System.Int64 returnValue = (System.Int64)0;

            // GetDbConnection returns the connection the EF Core context itself uses, so opening
            // or closing it here is seen by the context and by anything else sharing it.
            DbConnection conn = Database.GetDbConnection();
            // Only an NpgsqlConnection is accepted because the code below relies on
            // Npgsql-specific members such as NpgsqlDbType. Any other provider fails here, before
            // a command is built.
            if (conn is not NpgsqlConnection sqlConnection)
                throw new NotSupportedException("Unsupported database connection type.");

            // needClose records whether this call opened the connection. A connection that arrived
            // already open, for example one a caller is holding for its own work, is left open
            // afterwards.
            bool needClose = false;
            if (sqlConnection.State != System.Data.ConnectionState.Open)
            {
                await sqlConnection.OpenAsync().ConfigureAwait(false);
                needClose = true;
            }

            try
            {
                // The command is disposed at the end of this using block, which runs before the
                // finally block decides whether to close the connection.
                using (var cmd = sqlConnection.CreateCommand())
                {
                    // With CommandType.StoredProcedure, Npgsql builds the procedure call from
                    // CommandText and the added parameters instead of running CommandText as raw
                    // SQL.
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandText = "shared.medical_group_privileges_insert_or_update_2";

                    // Every input follows one pattern: a name matching the procedure argument,
                    // Input direction, a DbType matching the C# type, then either the value or
                    // DBNull. For example, prmId = 7 is sent as a bigint 7, while prmId = null is
                    // sent as SQL NULL.
                    var p0 = cmd.CreateParameter();
                    p0.ParameterName = "prm_id";
                    p0.Direction = System.Data.ParameterDirection.Input;
                    p0.DbType = System.Data.DbType.Int64;
                    if (prmId != null)
                    {
                      p0.Value = prmId;
                    }
                    else
                    {
                        // Null inputs become DBNull so the procedure receives SQL NULL rather than
                        // an unset parameter. The DbType chosen above still applies, and Size -1
                        // is set on this branch only.
                        p0.Size = -1;
                        p0.Value = System.DBNull.Value;
                    }
                    // Parameters are added in the same order on every call, so the command text
                    // and parameter list stay identical between calls.
                    cmd.Parameters.Add(p0);

                    var p1 = cmd.CreateParameter();
                    p1.ParameterName = "prm_medical_group_id";
                    p1.Direction = System.Data.ParameterDirection.Input;
                    p1.DbType = System.Data.DbType.Int32;
                    if (prmMedicalGroupId != null)
                    {
                      p1.Value = prmMedicalGroupId;
                    }
                    else
                    {
                        p1.Size = -1;
                        p1.Value = System.DBNull.Value;
                    }
                    cmd.Parameters.Add(p1);

                    var p2 = cmd.CreateParameter();
                    p2.ParameterName = "prm_product_id";
                    p2.Direction = System.Data.ParameterDirection.Input;
                    p2.DbType = System.Data.DbType.Int32;
                    if (prmProductId != null)
                    {
                      p2.Value = prmProductId;
                    }
                    else
                    {
                        p2.Size = -1;
                        p2.Value = System.DBNull.Value;
                    }
                    cmd.Parameters.Add(p2);

                    var p3 = cmd.CreateParameter();
                    p3.ParameterName = "prm_name";
                    p3.Direction = System.Data.ParameterDirection.Input;
                    p3.DbType = System.Data.DbType.String;
                    // NpgsqlDbType is assigned after DbType, so the later setting decides the type
                    // and the argument goes out as citext, PostgreSQL's case-insensitive text
                    // type, not plain text.
                    p3.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmName != null)
                    {
                      p3.Value = prmName;
                    }
                    else
                    {
                        p3.Size = -1;
                        p3.Value = System.DBNull.Value;
                    }
                    cmd.Parameters.Add(p3);

                    var p4 = cmd.CreateParameter();
                    p4.ParameterName = "prm_value";
                    p4.Direction = System.Data.ParameterDirection.Input;
                    p4.DbType = System.Data.DbType.Boolean;
                    if (prmValue != null)
                    {
                      p4.Value = prmValue;
                    }
                    else
                    {
                        p4.Size = -1;
                        p4.Value = System.DBNull.Value;
                    }
                    cmd.Parameters.Add(p4);

                    // The return-value parameter has no name. Its direction comes from
                    // ReturnValueParameterDirection, a member of this class, and its Int64 DbType
                    // has to fit what the procedure yields.
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = System.Data.DbType.Int64;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    // Prepare runs only after every parameter and its type are in place, because
                    // the prepared statement is built from the final parameter list.
                    cmd.Prepare();
                    // The token is passed to execution, so a token from a timeout overload can
                    // abort a long-running procedure call with an exception.
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // The unboxing cast needs the value to be boxed as exactly Int64. Any other
                    // boxed numeric type would throw InvalidCastException, even if its value would
                    // fit.
                    if (!(returnValueParameter.Value is System.DBNull))
                        returnValue = (System.Int64)returnValueParameter.Value;
                }
            }
            finally
            {
                // This runs even when parameter setup or execution throws, so a connection opened
                // by this call is closed before the exception propagates to the caller.
                if (needClose)
                    sqlConnection.Close();
            }

            return returnValue;
        }

        /// <summary>
        /// Overload without a token. It creates a CancellationTokenSource that cancels once the
        /// value from GetCommandTimeout has elapsed.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Linq.IQueryable<MedicalGroupPrivilegeData>> MedicalGroupPrivilegesSelectAsync(System.Nullable<System.Int64> prmId, System.Nullable<System.Int32> prmMedicalGroupId, System.Nullable<System.Int32> prmProductId, System.String prmName)
        {
            var commandTimeout = this.GetCommandTimeout();
            // The await sits inside the using, so the token source stays alive for the whole call
            // and is disposed only after it completes or throws.
            using (var cancellationTokenSource = new System.Threading.CancellationTokenSource(commandTimeout))
                return await MedicalGroupPrivilegesSelectAsync(prmId, prmMedicalGroupId, prmProductId, prmName, cancellationTokenSource.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Calls shared.medical_group_privileges_select with four optional filter values and maps
        /// each returned row into a MedicalGroupPrivilegeData.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Linq.IQueryable<MedicalGroupPrivilegeData>> MedicalGroupPrivilegesSelectAsync(System.Nullable<System.Int64> prmId, System.Nullable<System.Int32> prmMedicalGroupId, System.Nullable<System.Int32> prmProductId, System.String prmName, CancellationToken cancellationToken)
        {
            // Rows are copied into an in-memory list so they outlive the reader and the
            // connection. When no rows come back, the result is an empty sequence, never null.
            var results = new List<MedicalGroupPrivilegeData>();

            var conn = Database.GetDbConnection();
            if (conn is not NpgsqlConnection sqlConnection)
                throw new NotSupportedException("Unsupported database connection type.");

            bool needClose = false;
            if (sqlConnection.State != System.Data.ConnectionState.Open)
            {
                await sqlConnection.OpenAsync().ConfigureAwait(false);
                needClose = true;
            }

            try
            {
                using (var cmd = sqlConnection.CreateCommand())
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandText = "shared.medical_group_privileges_select";

                    var p0 = cmd.CreateParameter();
                    p0.ParameterName = "prm_id";
                    p0.Direction = System.Data.ParameterDirection.Input;
                    p0.DbType = System.Data.DbType.Int64;
                    if (prmId != null)
                    {
                      p0.Value = prmId;
                    }
                    else
                    {
                        p0.Size = -1;
                        p0.Value = System.DBNull.Value;
                    }
                    cmd.Parameters.Add(p0);

                    var p1 = cmd.CreateParameter();
                    p1.ParameterName = "prm_medical_group_id";
                    p1.Direction = System.Data.ParameterDirection.Input;
                    p1.DbType = System.Data.DbType.Int32;
                    if (prmMedicalGroupId != null)
                    {
                      p1.Value = prmMedicalGroupId;
                    }
                    else
                    {
                        p1.Size = -1;
                        p1.Value = System.DBNull.Value;
                    }
                    cmd.Parameters.Add(p1);

                    var p2 = cmd.CreateParameter();
                    p2.ParameterName = "prm_product_id";
                    p2.Direction = System.Data.ParameterDirection.Input;
                    p2.DbType = System.Data.DbType.Int32;
                    if (prmProductId != null)
                    {
                      p2.Value = prmProductId;
                    }
                    else
                    {
                        p2.Size = -1;
                        p2.Value = System.DBNull.Value;
                    }
                    cmd.Parameters.Add(p2);

                    var p3 = cmd.CreateParameter();
                    p3.ParameterName = "prm_name";
                    p3.Direction = System.Data.ParameterDirection.Input;
                    p3.DbType = System.Data.DbType.String;
                    // As in the upsert, the name filter goes out as citext because NpgsqlDbType is
                    // set after DbType.
                    p3.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmName != null)
                    {
                      p3.Value = prmName;
                    }
                    else
                    {
                        p3.Size = -1;
                        p3.Value = System.DBNull.Value;
                    }
                    cmd.Parameters.Add(p3);

                    // This command has no return-value parameter; its output is the result set
                    // read below.
                    cmd.Prepare();
                    
                    // The reader is disposed at the end of its using block, so it is already
                    // closed when the finally block may close the connection.
                    using (var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // ReadAsync also takes the token, so a cancellation can stop the loop
                        // between rows; rows read up to then are discarded along with the
                        // exception.
                        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            var item = new MedicalGroupPrivilegeData();
                            {
                                // Columns are found by name through GetOrdinal on every row, so
                                // their order in the result set does not matter but their names
                                // must match exactly. The cast to NpgsqlDataReader holds because
                                // cmd came from an NpgsqlConnection.
                                item.ID = (System.Int32)((NpgsqlDataReader)reader).GetValue(((NpgsqlDataReader)reader).GetOrdinal("id"));
                                // id, medical_group_id and product_id are unboxed straight to
                                // Int32. A NULL in any of them arrives as DBNull and makes the
                                // cast throw InvalidCastException, ending the whole read.
                                item.MedicalGroupID = (System.Int32)((NpgsqlDataReader)reader).GetValue(((NpgsqlDataReader)reader).GetOrdinal("medical_group_id"));
                                item.ProductID = (System.Int32)((NpgsqlDataReader)reader).GetValue(((NpgsqlDataReader)reader).GetOrdinal("product_id"));
                                // name is the only column checked for NULL. A NULL becomes a null
                                // string; otherwise the text is read as a string.
                                item.Name = ((NpgsqlDataReader)reader).IsDBNull(((NpgsqlDataReader)reader).GetOrdinal("name"))? (System.String)null : (System.String)((NpgsqlDataReader)reader).GetValue(((NpgsqlDataReader)reader).GetOrdinal("name"));
                                // value is unboxed to Boolean with no NULL check, so a NULL here
                                // throws in the same way as for the integer columns.
                                item.Value = (System.Boolean)((NpgsqlDataReader)reader).GetValue(((NpgsqlDataReader)reader).GetOrdinal("value"));
                            }
                            results.Add(item);
                        }
                    }
                }
            }
            finally
            {
                if (needClose)
                    sqlConnection.Close();
            }

            // AsQueryable wraps the list that has already been filled, so any further LINQ on the
            // result runs in memory and is not translated into SQL.
            return results.AsQueryable();
        }

        /// <remarks>
        /// Shared.facilities_in_medical_groups_insert
        /// </remarks>
        public async System.Threading.Tasks.Task<System.Int32> MedicalGroupsAddFacilityAsync(System.Nullable<System.Int32> prmFacilityId, System.Nullable<System.Int32> prmMedicalGroupId)
        {
            // Builds a token from GetCommandTimeout and forwards to the token overload. It returns
            // that overload's Int32, which is 0 when the procedure yields NULL.
            var commandTimeout = this.GetCommandTimeout();
            using (var cancellationTokenSource = new System.Threading.CancellationTokenSource(commandTimeout))
                return await MedicalGroupsAddFacilityAsync(prmFacilityId, prmMedicalGroupId, cancellationTokenSource.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Calls shared.facilities_in_medical_groups_insert with a facility id and a medical group
        /// id, both Int32. A null for either one is sent as SQL NULL and not checked here.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Int32> MedicalGroupsAddFacilityAsync(System.Nullable<System.Int32> prmFacilityId, System.Nullable<System.Int32> prmMedicalGroupId, CancellationToken cancellationToken)
        {
            // Stays 0 unless the procedure's return parameter carries a non-null value.
            System.Int32 returnValue = (System.Int32)0;

            var conn = Database.GetDbConnection();
            if (conn is not NpgsqlConnection sqlConnection)
                throw new NotSupportedException("Unsupported database connection type.");

            bool needClose = false;
            if (sqlConnection.State != System.Data.ConnectionState.Open)
            {
                await sqlConnection.OpenAsync().ConfigureAwait(false);
                needClose = true;
            }

            try
            {
                using (var cmd = sqlConnection.CreateCommand())
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    // Only the procedure name, the two parameter names and the Int32 return type
                    // differ from the other linking methods; the connection handling is the same.
                    cmd.CommandText = "shared.facilities_in_medical_groups_insert";

                    var p0 = cmd.CreateParameter();
                    p0.ParameterName = "prm_facility_id";
                    p0.Direction = System.Data.ParameterDirection.Input;
                    p0.DbType = System.Data.DbType.Int32;
                    if (prmFacilityId != null)
                    {
                      p0.Value = prmFacilityId;
                    }
                    else
                    {
                        p0.Size = -1;
                        p0.Value = System.DBNull.Value;
                    }
                    cmd.Parameters.Add(p0);

                    var p1 = cmd.CreateParameter();
                    p1.ParameterName = "prm_medical_group_id";
                    p1.Direction = System.Data.ParameterDirection.Input;
                    p1.DbType = System.Data.DbType.Int32;
                    if (prmMedicalGroupId != null)
                    {
                      p1.Value = prmMedicalGroupId;
                    }
                    else
                    {
                        p1.Size = -1;
                        p1.Value = System.DBNull.Value;
                    }
                    cmd.Parameters.Add(p1);

                    // The return parameter is typed Int32 here, so the unboxing cast below needs
                    // the value boxed as exactly Int32.
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = System.Data.DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // A DBNull result leaves returnValue at 0. A returned 5, for example, is
                    // unboxed and passed back as 5.
                    if (!(returnValueParameter.Value is System.DBNull))
                        returnValue = (System.Int32)returnValueParameter.Value;
                }
            }
            finally
            {
                // Closes the connection only if this call opened it, leaving a caller's open
                // connection untouched.
                if (needClose)
                    sqlConnection.Close();
            }

            return returnValue;
        }

        /// <remarks>
        /// Shared.add_site_to_medical_group
        /// </remarks>
        public async System.Threading.Tasks.Task<System.Int32> MedicalGroupsAddPatientGroupAsync(System.Nullable<System.Int32> prmSiteId, System.Nullable<System.Int32> prmMedicalGroupId)
        {
            // Token-free entry point for shared.add_site_to_medical_group. The token source is
            // disposed after the forwarded call finishes.
            var commandTimeout = this.GetCommandTimeout();
            using (var cancellationTokenSource = new System.Threading.CancellationTokenSource(commandTimeout))
                return await MedicalGroupsAddPatientGroupAsync(prmSiteId, prmMedicalGroupId, cancellationTokenSource.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends prmSiteId as prm_site_id and prmMedicalGroupId as prm_medical_group_id, then reads
        /// an Int32 from the return-value parameter.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Int32> MedicalGroupsAddPatientGroupAsync(System.Nullable<System.Int32> prmSiteId, System.Nullable<System.Int32> prmMedicalGroupId, CancellationToken cancellationToken)
        {
            System.Int32 returnValue = (System.Int32)0;

            var conn = Database.GetDbConnection();
            if (conn is not NpgsqlConnection sqlConnection)
                throw new NotSupportedException("Unsupported database connection type.");

            bool needClose = false;
            if (sqlConnection.State != System.Data.ConnectionState.Open)
            {
                await sqlConnection.OpenAsync().ConfigureAwait(false);
                needClose = true;
            }

            try
            {
                using (var cmd = sqlConnection.CreateCommand())
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    // The procedure name here does not follow the method name; CommandText decides
                    // what runs on the server.
                    cmd.CommandText = "shared.add_site_to_medical_group";

                    var p0 = cmd.CreateParameter();
                    p0.ParameterName = "prm_site_id";
                    p0.Direction = System.Data.ParameterDirection.Input;
                    p0.DbType = System.Data.DbType.Int32;
                    if (prmSiteId != null)
                    {
                      p0.Value = prmSiteId;
                    }
                    else
                    {
                        p0.Size = -1;
                        p0.Value = System.DBNull.Value;
                    }
                    cmd.Parameters.Add(p0);

                    var p1 = cmd.CreateParameter();
                    p1.ParameterName = "prm_medical_group_id";
                    p1.Direction = System.Data.ParameterDirection.Input;
                    p1.DbType = System.Data.DbType.Int32;
                    if (prmMedicalGroupId != null)
                    {
                      p1.Value = prmMedicalGroupId;
                    }
                    else
                    {
                        p1.Size = -1;
                        p1.Value = System.DBNull.Value;
                    }
                    cmd.Parameters.Add(p1);

                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = System.Data.DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // A NULL from the procedure leaves the result at 0, the same rule as in the
                    // other write methods.
                    if (!(returnValueParameter.Value is System.DBNull))
                        returnValue = (System.Int32)returnValueParameter.Value;
                }
            }
            finally
            {
                if (needClose)
                    sqlConnection.Close();
            }

            return returnValue;
        }

        /// <remarks>
        /// Shared.add_user_to_medical_group
        /// </remarks>
        public async System.Threading.Tasks.Task<System.Int32> MedicalGroupsAddUserAsync(System.Nullable<System.Int32> prmUserId, System.Nullable<System.Int32> prmMedicalGroupId)
        {
            // Token-free entry point for shared.add_user_to_medical_group, forwarding both ids
            // unchanged with a timeout-based token.
            var commandTimeout = this.GetCommandTimeout();
            using (var cancellationTokenSource = new System.Threading.CancellationTokenSource(commandTimeout))
                return await MedicalGroupsAddUserAsync(prmUserId, prmMedicalGroupId, cancellationTokenSource.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the user id and medical group id as Int32 inputs and returns the Int32 the
        /// procedure yields, or 0 on NULL.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Int32> MedicalGroupsAddUserAsync(System.Nullable<System.Int32> prmUserId, System.Nullable<System.Int32> prmMedicalGroupId, CancellationToken cancellationToken)
        {
            System.Int32 returnValue = (System.Int32)0;

            var conn = Database.GetDbConnection();
            if (conn is not NpgsqlConnection sqlConnection)
                throw new NotSupportedException("Unsupported database connection type.");

            bool needClose = false;
            if (sqlConnection.State != System.Data.ConnectionState.Open)
            {
                await sqlConnection.OpenAsync().ConfigureAwait(false);
                needClose = true;
            }

            try
            {
                using (var cmd = sqlConnection.CreateCommand())
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandText = "shared.add_user_to_medical_group";

                    var p0 = cmd.CreateParameter();
                    p0.ParameterName = "prm_user_id";
                    p0.Direction = System.Data.ParameterDirection.Input;
                    p0.DbType = System.Data.DbType.Int32;
                    if (prmUserId != null)
                    {
                      p0.Value = prmUserId;
                    }
                    else
                    {
                        p0.Size = -1;
                        p0.Value = System.DBNull.Value;
                    }
                    cmd.Parameters.Add(p0);

                    var p1 = cmd.CreateParameter();
                    p1.ParameterName = "prm_medical_group_id";
                    p1.Direction = System.Data.ParameterDirection.Input;
                    p1.DbType = System.Data.DbType.Int32;
                    if (prmMedicalGroupId != null)
                    {
                      p1.Value = prmMedicalGroupId;
                    }
                    else
                    {
                        p1.Size = -1;
                        p1.Value = System.DBNull.Value;
                    }
                    cmd.Parameters.Add(p1);

                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = System.Data.DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    if (!(returnValueParameter.Value is System.DBNull))
                        returnValue = (System.Int32)returnValueParameter.Value;
                }
            }
            finally
            {
                // The finally block restores the connection to the state it was in before the
                // call, open or closed.
                if (needClose)
                    sqlConnection.Close();
            }

            return returnValue;
        }

        /// <remarks>
        /// Shared.medical_groups_delete
        /// </remarks>
        public async System.Threading.Tasks.Task<System.Int32> MedicalGroupsDeleteAsync(System.Nullable<System.Int64> prmMedicalGroupId)
        {
            // Token-free entry point for shared.medical_groups_delete, with the same timeout-based
            // cancellation as the other overloads.
            var commandTimeout = this.GetCommandTimeout();
            using (var cancellationTokenSource = new System.Threading.CancellationTokenSource(commandTimeout))
                return await MedicalGroupsDeleteAsync(prmMedicalGroupId, cancellationTokenSource.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// The medical group id is sent as Int64 here, as in the privilege upsert, while the
        /// linking methods send it as Int32. The result is still read as Int32.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Int32> MedicalGroupsDeleteAsync(System.Nullable<System.Int64> prmMedicalGroupId, CancellationToken cancellationToken)
        {
            System.Int32 returnValue = (System.Int32)0;

            var conn = Database.GetDbConnection();
            if (conn is not NpgsqlConnection sqlConnection)
                throw new NotSupportedException("Unsupported database connection type.");

            bool needClose = false;
            if (sqlConnection.State != System.Data.ConnectionState.Open)
            {
                await sqlConnection.OpenAsync().ConfigureAwait(false);
                needClose = true;
            }

            try
            {
                using (var cmd = sqlConnection.CreateCommand())
                {
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.CommandText = "shared.medical_groups_delete";

                    var p0 = cmd.CreateParameter();
                    p0.ParameterName = "prm_medical_group_id";
                    p0.Direction = System.Data.ParameterDirection.Input;
                    // Int64 matches the nullable long parameter, so a null group id reaches the
                    // procedure as SQL NULL of that type.
                    p0.DbType = System.Data.DbType.Int64;
                    if (prmMedicalGroupId != null)
                    {
                      p0.Value = prmMedicalGroupId;
                    }
                    else
                    {
                        p0.Size = -1;
                        p0.Value = System.DBNull.Value;
                    }
                    cmd.Parameters.Add(p0);

                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = System.Data.DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // The result is 0 when the procedure returns NULL; otherwise it is the Int32
                    // the procedure yields.
                    if (!(returnValueParameter.Value is System.DBNull))
                        returnValue = (System.Int32)returnValueParameter.Value;
                }
            }
            finally
            {
                if (needClose)
                    sqlConnection.Close();
            }

            return returnValue;
        }

        /// <remarks>
        /// Shared.medical_groups_insert_or_update_2
        /// </remarks>
        public async System.Threading.Tasks.Task<System.Int64> MedicalGroupsInsertOrUpdate2Async(System.Nullable<System.Int64> prmMedicalGroupId, System.String prmMedicalGroupName, System.String prmDescription, System.String prmTenantFilter)
        {
            // Token-free overload for shared.medical_groups_insert_or_update_2. It passes the id,
            // name, description and tenant filter through unchanged with a token that cancels
            // after the command timeout, and returns the Int64 from the token-taking overload as
            // is.
            var commandTimeout = this.GetCommandTimeout();
            using (var cancellationTokenSource = new System.Threading.CancellationTokenSource(commandTimeout))
                return await MedicalGroupsInsertOrUpdate2Async(prmMedicalGroupId, prmMedicalGroupName, prmDescription, prmTenantFilter, cancellationTokenSource.Token).ConfigureAwait(false);
        }
    }
}
