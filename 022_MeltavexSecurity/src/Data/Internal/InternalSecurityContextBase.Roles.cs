using System;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using NpgsqlTypes;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Meltavex.Security.Data.Internal
{
    /// <summary>Class that represents the Entity Framework context for the specified database session.</summary>
    public partial class InternalSecurityContextBase : InternalSecurityContextBase<Npgsql.NpgsqlConnection>
    {
        /// <summary>Invokes a stored procedure.</summary>
        /// <param name="prmRoleId">The prm role identifier.</param>
        /// <param name="prmSessionTimeout">The prm session timeout.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>The value returned by the stored procedure.</returns>
        /// <remarks>The invoked stored procedure may return additional values which can be captured using the corresponding ordinal parameters.</remarks>
        public async Task<int> RoleOptionsUpdateSessionTimeoutAsync(int? prmRoleId, int? prmSessionTimeout, CancellationToken cancellationToken)
        {
            // Stays 0 unless the procedure hands back a non-NULL integer.
            var result = 0;

            // The pattern match also makes connection.CreateCommand return an NpgsqlCommand. Any
            // other provider behind the context is rejected before anything is opened or sent.
            if (!(Database.GetDbConnection() is NpgsqlConnection connection))
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }

            var needClose = false;
            // The connection is opened only if the caller left it closed, and needClose records
            // that. A connection the caller opened stays open afterwards, so several of these
            // calls can run on one open connection.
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
                    cmd.CommandText = "shared.role_options_insert_or_update";

                    var p = cmd.CreateParameter();
                    // Parameter names must match the database function's argument names, because
                    // the stored-procedure call binds them by name.
                    p.ParameterName = "prm_role_id";
                    p.Direction = ParameterDirection.Input;
                    p.DbType = DbType.Int32;
                    // A missing value is sent as SQL NULL. DBNull.Value is the ADO.NET marker for
                    // it, and Size is set only on this path.
                    if (prmRoleId.HasValue)
                        p.Value = prmRoleId.Value;
                    else
                    {
                        p.Size = -1;
                        p.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(p);

                    var r = cmd.CreateParameter();
                    r.ParameterName = "prm_session_timeout";
                    r.Direction = ParameterDirection.Input;
                    r.DbType = DbType.Int32;
                    if (prmSessionTimeout.HasValue)
                        r.Value = prmSessionTimeout.Value;
                    else
                    {
                        r.Size = -1;
                        r.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(r);


                    // Intercept the return value parameter to change its direction and other attributes, if applicable.
                    var returnValueParameter = cmd.CreateParameter();
                    // The direction comes from ReturnValueParameterDirection rather than being
                    // fixed here, so every procedure call in this class follows that one setting.
                    // This parameter has no name, so it is not matched to any procedure argument.
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    // Prepare is called only after every parameter, including the return value,
                    // has been added with its type. The prepared statement is built from that
                    // parameter list.
                    cmd.Prepare();
                    // The token is observed only by this execution step, not by OpenAsync above.
                    // Cancellation surfaces as an exception here, and the finally block still
                    // closes the connection.
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // A NULL result from the procedure leaves result at 0, so callers see the same
                    // 0 for NULL and for a real zero. The unboxing cast requires the value to come
                    // back as a boxed Int32. A long or short would throw InvalidCastException.
                    if (!(returnValueParameter.Value is DBNull))
                        result = (int)returnValueParameter.Value;
                }
            }
            finally
            {
                // Closes only a connection this method opened. It runs even when the procedure
                // throws or the token cancels.
                if (needClose) connection.Close();
            }

            return result;
        }

        /// <summary>Invokes a stored procedure. Throws an exception on timeout.</summary>
        /// <param name="prmSessionTimeOut">The prm session time out.</param>
        /// <returns>Returns the value returned by the stored procedure.</returns>
        /// <remarks>The invoked stored procedure may return additional values which can be captured using the corresponding ordinal parameters.</remarks>
        public async Task<int> RoleOptionsUpdateSessionTimeoutDefaultAsync(int? prmSessionTimeOut)
        {
            // Every call gets a fresh token that cancels after this timeout. For example, if
            // GetCommandTimeout returns 30 seconds, the token fires 30 seconds after this line,
            // whether the command has started or not. A negative TimeSpan other than
            // Timeout.InfiniteTimeSpan makes the CancellationTokenSource constructor throw.
            TimeSpan timeout = GetCommandTimeout();
            // The using block disposes the source only after the awaited call finishes, so the
            // timer stays alive for the whole call.
            using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(timeout))
            {
                return await RoleOptionsUpdateSessionTimeoutDefaultAsync(prmSessionTimeOut, cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }

        /// <summary>Invokes a stored procedure.</summary>
        /// <param name="prmSessionTimeOut">The prm session time out.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>The value returned by the stored procedure.</returns>
        /// <remarks>The invoked stored procedure may return additional values which can be captured using the corresponding ordinal parameters.</remarks>
        public async Task<int> RoleOptionsUpdateSessionTimeoutDefaultAsync(int? prmSessionTimeOut, CancellationToken cancellationToken)
        {
            var result = 0;

            // Same connection check as the per-role variant. A non-Npgsql connection throws before
            // any command is built.
            if (!(Database.GetDbConnection() is NpgsqlConnection connection))
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }

            var needClose = false;
            // A connection the caller opened is reused and left open afterwards.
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
                    // Only the session timeout is passed, with no role id, so this procedure takes
                    // just that one argument.
                    cmd.CommandText = "shared.role_options_update_session_timeout_default";

                    var p = cmd.CreateParameter();
                    // The argument name keeps the "time_out" spelling used by this procedure.
                    p.ParameterName = "prm_session_time_out";
                    p.Direction = ParameterDirection.Input;
                    p.DbType = DbType.Int32;
                    if (prmSessionTimeOut.HasValue)
                        p.Value = prmSessionTimeOut.Value;
                    else
                    {
                        p.Size = -1;
                        p.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(p);


                    // Intercept the return value parameter to change its direction and other attributes, if applicable.
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // NULL maps to 0, and a non-Int32 value fails the cast.
                    if (!(returnValueParameter.Value is DBNull))
                        result = (int)returnValueParameter.Value;
                }
            }
            finally
            {
                if (needClose) connection.Close();
            }

            return result;
        }

        /// <summary>Invokes a stored procedure. Throws an exception on timeout.</summary>
        /// <param name="prmUserId">The prm user identifier.</param>
        /// <param name="prmRoleId">The prm role identifier.</param>
        /// <returns>Returns the value returned by the stored procedure.</returns>
        /// <remarks>The invoked stored procedure may return additional values which can be captured using the corresponding ordinal parameters.</remarks>
        public async Task<int> RolesAddUserAsync(int? prmUserId, int? prmRoleId)
        {
            // The token cancels once this timeout has elapsed, counted from this line.
            TimeSpan timeout = GetCommandTimeout();
            using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(timeout))
            {
                return await RolesAddUserAsync(prmUserId, prmRoleId, cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }

        /// <summary>Invokes a stored procedure.</summary>
        /// <param name="prmUserId">The prm user identifier.</param>
        /// <param name="prmRoleId">The prm role identifier.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>The value returned by the stored procedure.</returns>
        /// <remarks>The invoked stored procedure may return additional values which can be captured using the corresponding ordinal parameters.</remarks>
        public async Task<int> RolesAddUserAsync(int? prmUserId, int? prmRoleId, CancellationToken cancellationToken)
        {
            var result = 0;

            // Rejects any connection that is not Npgsql before touching it.
            if (!(Database.GetDbConnection() is NpgsqlConnection connection))
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }

            var needClose = false;
            // Opens the connection only if needed, and needClose makes sure only that case is
            // closed again.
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
                    // Takes the user id and then the role id. A null for either is passed through
                    // as SQL NULL, and the procedure decides what that means.
                    cmd.CommandText = "shared.add_user_to_role";

                    var p = cmd.CreateParameter();
                    p.ParameterName = "prm_user_id";
                    p.Direction = ParameterDirection.Input;
                    p.DbType = DbType.Int32;
                    if (prmUserId.HasValue)
                        p.Value = prmUserId.Value;
                    else
                    {
                        p.Size = -1;
                        p.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(p);

                    var r = cmd.CreateParameter();
                    r.ParameterName = "prm_role_id";
                    r.Direction = ParameterDirection.Input;
                    r.DbType = DbType.Int32;
                    if (prmRoleId.HasValue)
                        r.Value = prmRoleId.Value;
                    else
                    {
                        r.Size = -1;
                        r.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(r);


                    // Intercept the return value parameter to change its direction and other attributes, if applicable.
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // A NULL return becomes 0.
                    if (!(returnValueParameter.Value is DBNull))
                        result = (int)returnValueParameter.Value;
                }
            }
            finally
            {
                if (needClose) connection.Close();
            }

            return result;
        }

        /// <summary>Invokes a stored procedure. Throws an exception on timeout.</summary>
        /// <param name="prmRoleId">The prm role identifier.</param>
        /// <param name="prmProductId">The prm product identifier.</param>
        /// <param name="prmRoleName">Name of the PRM role.</param>
        /// <param name="prmDescription">The PRM description.</param>
        /// <remarks>The invoked stored procedure may return additional values which can be captured using the corresponding ordinal parameters.</remarks>
        public async Task<int> RolesInsertOrUpdateAsync(int? prmRoleId, int? prmProductId, string prmRoleName, string prmDescription)
        {
            // Callers without a token get one limited to the command timeout.
            TimeSpan timeout = GetCommandTimeout();
            using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(timeout))
            {
                return await RolesInsertOrUpdateAsync(prmRoleId, prmProductId, prmRoleName, prmDescription, cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }

        /// <summary>Invokes a stored procedure.</summary>
        /// <param name="prmRoleId">The prm role identifier.</param>
        /// <param name="prmProductId">The prm product identifier.</param>
        /// <param name="prmRoleName">Name of the PRM role.</param>
        /// <param name="prmDescription">The PRM description.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>The value returned by the stored procedure.</returns>
        /// <remarks>The invoked stored procedure may return additional values which can be captured using the corresponding ordinal parameters.</remarks>
        public async Task<int> RolesInsertOrUpdateAsync(int? prmRoleId, int? prmProductId, string prmRoleName, string prmDescription, CancellationToken cancellationToken)
        {
            var result = 0;

            // Same provider check as the other calls.
            if (!(Database.GetDbConnection() is NpgsqlConnection connection))
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }

            // Leaves a connection the caller opened in its open state.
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
                    // A null prmRoleId is sent as SQL NULL, like every other argument here.
                    // Whether that inserts or updates is decided inside the procedure.
                    cmd.CommandText = "shared.roles_insert_or_update";

                    var p = cmd.CreateParameter();
                    p.ParameterName = "prm_role_id";
                    p.Direction = ParameterDirection.Input;
                    p.DbType = DbType.Int32;
                    if (prmRoleId.HasValue)
                        p.Value = prmRoleId.Value;
                    else
                    {
                        p.Size = -1;
                        p.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(p);

                    var r = cmd.CreateParameter();
                    r.ParameterName = "prm_product_id";
                    r.Direction = ParameterDirection.Input;
                    r.DbType = DbType.Int32;
                    if (prmProductId.HasValue)
                        r.Value = prmProductId.Value;
                    else
                    {
                        r.Size = -1;
                        r.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(r);
                    var s = cmd.CreateParameter();
                    // An empty string is sent as an empty citext value. Only a C# null becomes SQL
                    // NULL.
                    s.ParameterName = "prm_role_name";
                    s.Direction = ParameterDirection.Input;
                    s.DbType = DbType.String;
                    // NpgsqlDbType is assigned after DbType so the case-insensitive citext type is
                    // the one sent. Setting DbType again afterwards would replace it with plain
                    // text.
                    s.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmRoleName != null)
                        s.Value = prmRoleName;
                    else
                    {
                        s.Size = -1;
                        s.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(s);
                    var u = cmd.CreateParameter();
                    u.ParameterName = "prm_description";
                    u.Direction = ParameterDirection.Input;
                    u.DbType = DbType.String;
                    // Same ordering as the role name: citext must be the last type assigned to
                    // this parameter.
                    u.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmDescription != null)
                        u.Value = prmDescription;
                    else
                    {
                        u.Size = -1;
                        u.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(u);

                    // Intercept the return value parameter to change its direction and other attributes, if applicable.
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // 0 is returned when the procedure yields NULL.
                    if (!(returnValueParameter.Value is DBNull))
                        result = (int)returnValueParameter.Value;
                }
            }
            finally
            {
                if (needClose) connection.Close();
            }

            return result;
        }

        /// <summary>Invokes a stored procedure. Throws an exception on timeout.</summary>
        /// <param name="prmUserId">The prm user identifier.</param>
        /// <param name="prmRoleId">The prm role identifier.</param>
        /// <returns>Returns the value returned by the stored procedure.</returns>
        /// <remarks>The invoked stored procedure may return additional values which can be captured using the corresponding ordinal parameters.</remarks>
        public async Task<int> RolesRemoveUserAsync(int? prmUserId, int? prmRoleId)
        {
            // The token cancels after the command timeout, measured from here.
            TimeSpan timeout = GetCommandTimeout();
            using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(timeout))
            {
                return await RolesRemoveUserAsync(prmUserId, prmRoleId, cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }

        /// <summary>Invokes a stored procedure.</summary>
        /// <param name="prmUserId">The prm user identifier.</param>
        /// <param name="prmRoleId">The prm role identifier.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>The value returned by the stored procedure.</returns>
        /// <remarks>The invoked stored procedure may return additional values which can be captured using the corresponding ordinal parameters.</remarks>
        public async Task<int> RolesRemoveUserAsync(int? prmUserId, int? prmRoleId, CancellationToken cancellationToken)
        {
            var result = 0;

            // Rejects a non-Npgsql connection.
            if (!(Database.GetDbConnection() is NpgsqlConnection connection))
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }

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
                    // Takes the same user id and role id arguments as add_user_to_role, in the
                    // same order.
                    cmd.CommandText = "shared.remove_user_from_role";

                    var p = cmd.CreateParameter();
                    p.ParameterName = "prm_user_id";
                    p.Direction = ParameterDirection.Input;
                    p.DbType = DbType.Int32;
                    if (prmUserId.HasValue)
                        p.Value = prmUserId.Value;
                    else
                    {
                        p.Size = -1;
                        p.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(p);

                    var r = cmd.CreateParameter();
                    r.ParameterName = "prm_role_id";
                    r.Direction = ParameterDirection.Input;
                    r.DbType = DbType.Int32;
                    if (prmRoleId.HasValue)
                        r.Value = prmRoleId.Value;
                    else
                    {
                        r.Size = -1;
                        r.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(r);


                    // Intercept the return value parameter to change its direction and other attributes, if applicable.
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // 0 stands for a NULL return.
                    if (!(returnValueParameter.Value is DBNull))
                        result = (int)returnValueParameter.Value;
                }
            }
            finally
            {
                if (needClose) connection.Close();
            }

            return result;
        }

        /// <summary>Invokes a stored procedure. Throws an exception on timeout.</summary>
        /// <param name="prmId">The prm identifier.</param>
        /// <returns>Returns the value returned by the stored procedure.</returns>
        /// <remarks>The invoked stored procedure may return additional values which can be captured using the corresponding ordinal parameters.</remarks>
        public async Task<int> RoleToLdapMapDeleteAsync(int? prmId)
        {
            // The delete is bounded by the command timeout through this token.
            TimeSpan timeout = GetCommandTimeout();
            using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(timeout))
            {
                return await RoleToLdapMapDeleteAsync(prmId, cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }

        /// <summary>Invokes a stored procedure.</summary>
        /// <param name="prmId">The prm identifier.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>The value returned by the stored procedure.</returns>
        /// <remarks>The invoked stored procedure may return additional values which can be captured using the corresponding ordinal parameters.</remarks>
        public async Task<int> RoleToLdapMapDeleteAsync(int? prmId, CancellationToken cancellationToken)
        {
            var result = 0;

            // Rejects a non-Npgsql connection.
            if (!(Database.GetDbConnection() is NpgsqlConnection connection))
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }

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
                    // The map entry is identified only by prm_id. A null id is sent as SQL NULL.
                    cmd.CommandText = "shared.role_to_ldap_map_delete";

                    var p = cmd.CreateParameter();
                    p.ParameterName = "prm_id";
                    p.Direction = ParameterDirection.Input;
                    p.DbType = DbType.Int32;
                    if (prmId.HasValue)
                        p.Value = prmId.Value;
                    else
                    {
                        p.Size = -1;
                        p.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(p);


                    // Intercept the return value parameter to change its direction and other attributes, if applicable.
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // A NULL result is reported as 0.
                    if (!(returnValueParameter.Value is DBNull))
                        result = (int)returnValueParameter.Value;
                }
            }
            finally
            {
                if (needClose) connection.Close();
            }

            return result;
        }

        /// <summary>Invokes a stored procedure. Throws an exception on timeout.</summary>
        /// <param name="prmId">The prm identifier.</param>
        /// <param name="prmRoleId">The prm role identifier.</param>
        /// <param name="prmObjectGuid">The prm object unique identifier.</param>
        /// <param name="prmLdapDirectoryId">The prm ldap directory identifier.</param>
        /// <returns>Returns the value returned by the stored procedure.</returns>
        /// <remarks>The invoked stored procedure may return additional values which can be captured using the corresponding ordinal parameters.</remarks>
        public async Task<int> RoleToLdapMapInsertOrUpdateAsync(int? prmId, int? prmRoleId, Guid? prmObjectGuid, int? prmLdapDirectoryId)
        {
            // The token cancels after the command timeout.
            TimeSpan timeout = GetCommandTimeout();
            using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(timeout))
            {
                return await RoleToLdapMapInsertOrUpdateAsync(prmId, prmRoleId, prmObjectGuid, prmLdapDirectoryId, cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }

        /// <summary>Invokes a stored procedure.</summary>
        /// <param name="prmId">The prm identifier.</param>
        /// <param name="prmRoleId">The prm role identifier.</param>
        /// <param name="prmObjectGuid">The prm object unique identifier.</param>
        /// <param name="prmLdapDirectoryId">The prm ldap directory identifier.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>The value returned by the stored procedure.</returns>
        /// <remarks>The invoked stored procedure may return additional values which can be captured using the corresponding ordinal parameters.</remarks>
        public async Task<int> RoleToLdapMapInsertOrUpdateAsync(int? prmId, int? prmRoleId, Guid? prmObjectGuid, int? prmLdapDirectoryId, CancellationToken cancellationToken)
        {
            var result = 0;

            // Rejects a non-Npgsql connection.
            if (!(Database.GetDbConnection() is NpgsqlConnection connection))
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }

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
                    // All four arguments are nullable, and each null is sent as SQL NULL.
                    cmd.CommandText = "shared.role_to_ldap_map_insert_or_update";

                    var p = cmd.CreateParameter();
                    p.ParameterName = "prm_id";
                    p.Direction = ParameterDirection.Input;
                    p.DbType = DbType.Int32;
                    if (prmId.HasValue)
                        p.Value = prmId.Value;
                    else
                    {
                        p.Size = -1;
                        p.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(p);

                    var r = cmd.CreateParameter();
                    r.ParameterName = "prm_role_id";
                    r.Direction = ParameterDirection.Input;
                    r.DbType = DbType.Int32;
                    if (prmRoleId.HasValue)
                        r.Value = prmRoleId.Value;
                    else
                    {
                        r.Size = -1;
                        r.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(r);

                    var s = cmd.CreateParameter();
                    s.ParameterName = "prm_object_guid";
                    s.Direction = ParameterDirection.Input;
                    // DbType.Guid is sent to PostgreSQL as uuid.
                    s.DbType = DbType.Guid;
                    if (prmObjectGuid.HasValue)
                        s.Value = prmObjectGuid.Value;
                    else
                    {
                        s.Size = -1;
                        s.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(s);

                    var t = cmd.CreateParameter();
                    t.ParameterName = "prm_ldap_directory_id";
                    t.Direction = ParameterDirection.Input;
                    t.DbType = DbType.Int32;
                    if (prmLdapDirectoryId.HasValue)
                        t.Value = prmLdapDirectoryId.Value;
                    else
                    {
                        t.Size = -1;
                        t.Value = DBNull.Value;
                    }

                    cmd.Parameters.Add(t);


                    // Intercept the return value parameter to change its direction and other attributes, if applicable.
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // A NULL return gives 0.
                    if (!(returnValueParameter.Value is DBNull))
                        result = (int)returnValueParameter.Value;
                }
            }
            finally
            {
                if (needClose) connection.Close();
            }

            return result;
        }

        /// <summary>Invokes a stored procedure. Throws an exception on timeout.</summary>
        /// <param name="prmUserId">The prm user identifier.</param>
        /// <param name="prmAlias">The prm alias.</param>
        public async Task<int> UserAliasesDeleteAsync(int? prmUserId, string prmAlias)
        {
            // The token cancels after the command timeout, measured from this line.
            TimeSpan timeout = GetCommandTimeout();
            using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(timeout))
            {
                // A null prmAlias is passed on unchanged to the token overload.
                return await UserAliasesDeleteAsync(prmUserId, prmAlias, cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }

    }
}
