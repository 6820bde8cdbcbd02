/*
 * Wraps PostgreSQL stored procedures and one raw UPDATE statement, all run on the Npgsql
 * connection behind the Entity Framework context, for medical groups, their facility, site and
 * user links, their LDAP mappings, and user records. Each call takes the context's connection,
 * opens it only if it is not already open, builds a command, runs it, and closes the connection
 * again only if it opened it. Nullable arguments become DBNull.Value. The procedure's result comes
 * back through an extra parameter whose direction is ReturnValueParameterDirection, and it stays 0
 * when that value is DBNull. The overloads without a token build a CancellationTokenSource from
 * GetCommandTimeout and pass its token to the overload that takes one.
 */
namespace Meltavex.Security.Data.Internal;

using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using NpgsqlTypes;

public partial class InternalSecurityContextBase: InternalSecurityContextBase<NpgsqlConnection>
{
    /// <summary>
    /// Upserts a medical group and returns the procedure's 64-bit result, or 0 when the procedure
    /// returns NULL. Unlike the remove and map methods below, the group id and the result are long
    /// and Int64 rather than int and Int32. The caller must supply the cancellation token.
    /// </summary>
    public async Task<long> MedicalGroupsInsertOrUpdate2Async(long? prmMedicalGroupId, string prmMedicalGroupName, string prmDescription, string prmTenantFilter, CancellationToken cancellationToken)
    {
        // This default is what the caller gets when the return parameter comes back as DBNull.
        var returnValue = (long) 0;

        // The as-cast yields null for any non-Npgsql connection, and that case is rejected before
        // anything is opened.
        var connection = Database.GetDbConnection() as NpgsqlConnection;
        if (connection == null)
        {
            throw new NotSupportedException("Unsupported database connection type.");
        }

        // Records whether this method owns the open, so that a connection the caller already
        // opened stays open afterwards.
        var needClose = false;
        if (connection.State != ConnectionState.Open)
        {
            // The token is not passed here, so only the command execution observes cancellation,
            // not the open.
            await connection.OpenAsync().ConfigureAwait(false);
            needClose = true;
        }

        // The finally block closes the connection even when Prepare or the execution throws.
        try
        {
            using (var cmd = connection.CreateCommand())
            {
                // With StoredProcedure, Npgsql builds the call from CommandText and the named
                // parameters, so the parameter names must match the procedure's own argument
                // names.
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = "shared.medical_groups_insert_or_update";

                var prmMedicalGroupIdParameter = cmd.CreateParameter();
                prmMedicalGroupIdParameter.ParameterName = "prm_medical_group_id";
                prmMedicalGroupIdParameter.Direction = ParameterDirection.Input;
                prmMedicalGroupIdParameter.DbType = System.Data.DbType.Int64;
                // A null id is sent as SQL NULL (DBNull.Value, with Size -1). Otherwise the
                // unwrapped long is sent as Int64.
                if (prmMedicalGroupId != null)
                {
                    prmMedicalGroupIdParameter.Value = prmMedicalGroupId.Value;
                }
                else
                {
                    prmMedicalGroupIdParameter.Size = -1;
                    prmMedicalGroupIdParameter.Value = DBNull.Value;
                }
                cmd.Parameters.Add(prmMedicalGroupIdParameter);

                var prmMedicalGroupNameParameter = cmd.CreateParameter();
                prmMedicalGroupNameParameter.ParameterName = "prm_medical_group_name";
                prmMedicalGroupNameParameter.Direction = ParameterDirection.Input;
                prmMedicalGroupNameParameter.DbType = System.Data.DbType.String;
                // NpgsqlDbType is assigned after DbType, so the value is typed as PostgreSQL
                // citext, a case-insensitive text type, and not as plain text.
                prmMedicalGroupNameParameter.NpgsqlDbType = NpgsqlDbType.Citext;
                if (prmMedicalGroupName != null)
                {
                    prmMedicalGroupNameParameter.Value = prmMedicalGroupName;
                }
                else
                {
                    prmMedicalGroupNameParameter.Size = -1;
                    prmMedicalGroupNameParameter.Value = DBNull.Value;
                }
                cmd.Parameters.Add(prmMedicalGroupNameParameter);

                var prmDescriptionParameter = cmd.CreateParameter();
                prmDescriptionParameter.ParameterName = "prm_description";
                prmDescriptionParameter.Direction = ParameterDirection.Input;
                prmDescriptionParameter.DbType = System.Data.DbType.String;
                prmDescriptionParameter.NpgsqlDbType = NpgsqlDbType.Citext;
                if (prmDescription != null)
                {
                    prmDescriptionParameter.Value = prmDescription;
                }
                else
                {
                    prmDescriptionParameter.Size = -1;
                    prmDescriptionParameter.Value = DBNull.Value;
                }
                cmd.Parameters.Add(prmDescriptionParameter);

                var prmTenantFilterParameter = cmd.CreateParameter();
                prmTenantFilterParameter.ParameterName = "prm_tenant_filter";
                prmTenantFilterParameter.Direction = ParameterDirection.Input;
                prmTenantFilterParameter.DbType = System.Data.DbType.String;
                prmTenantFilterParameter.NpgsqlDbType = NpgsqlDbType.Citext;
                // A null tenant filter reaches the procedure as SQL NULL, not as an empty string.
                if (prmTenantFilter != null)
                {
                    prmTenantFilterParameter.Value = prmTenantFilter;
                }
                else
                {
                    prmTenantFilterParameter.Size = -1;
                    prmTenantFilterParameter.Value = DBNull.Value;
                }
                cmd.Parameters.Add(prmTenantFilterParameter);

                // This parameter has no name. It carries the procedure's result back once
                // execution finishes.
                var returnValueParameter = cmd.CreateParameter();
                returnValueParameter.Direction = ReturnValueParameterDirection;
                returnValueParameter.DbType = System.Data.DbType.Int64;
                returnValueParameter.Size = -1;
                cmd.Parameters.Add(returnValueParameter);

                // The command is prepared on the open connection before it runs. Preparing needs
                // an open connection, which is why the open step comes first.
                cmd.Prepare();

                // The affected-row count returned here is discarded. The method's result comes
                // only from the return-value parameter.
                await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                // If the procedure returns NULL, this check skips the cast and the method returns
                // 0.
                if (!(returnValueParameter.Value is DBNull))
                {
                    // Unboxing needs the boxed value to be exactly long. A boxed value of any
                    // other numeric type would throw InvalidCastException.
                    returnValue = (long) returnValueParameter.Value;
                }

                return returnValue;
            }
        }
        finally
        {
            // The connection is closed only when this method opened it. A connection opened by the
            // caller is left in the state it arrived in.
            if (needClose)
            {
                connection.Close();
            }
        }
    }

    /// <summary>
    /// Convenience overload: it applies the context's command timeout as a cancellation deadline
    /// and calls the overload that takes a token.
    /// </summary>
    public async Task<int> MedicalGroupsRemoveFacilityAsync(int? prmFacilityId, int? prmMedicalGroupId)
    {
        var timeout = GetCommandTimeout();

        // The using block disposes the token source, together with its timer, once the awaited
        // call has completed or thrown.
        using (var cancellationTokenSource = new System.Threading.CancellationTokenSource(timeout))
        {
            return await MedicalGroupsRemoveFacilityAsync(prmFacilityId, prmMedicalGroupId, cancellationTokenSource.Token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs shared.facilities_in_medical_groups_delete for one facility and group pair and returns
    /// the procedure's int result, or 0 on NULL. Both ids are sent as Int32, and either may be
    /// null.
    /// </summary>
    public async Task<int> MedicalGroupsRemoveFacilityAsync(int? prmFacilityId, int? prmMedicalGroupId, CancellationToken cancellationToken)
    {
        var returnValue = (int) 0;

        var connection = Database.GetDbConnection() as NpgsqlConnection;
        if (connection == null)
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
                cmd.CommandText = "shared.facilities_in_medical_groups_delete";

                var prmFacilityIdParameter = cmd.CreateParameter();
                prmFacilityIdParameter.ParameterName = "prm_facility_id";
                prmFacilityIdParameter.Direction = ParameterDirection.Input;
                // The ids here are Int32. The group id in MedicalGroupsInsertOrUpdate2Async is a
                // long sent as Int64.
                prmFacilityIdParameter.DbType = DbType.Int32;
                if (prmFacilityId != null)
                {
                    prmFacilityIdParameter.Value = prmFacilityId.Value;
                }
                else
                {
                    prmFacilityIdParameter.Size = -1;
                    prmFacilityIdParameter.Value = DBNull.Value;
                }
                cmd.Parameters.Add(prmFacilityIdParameter);

                var prmMedicalGroupIdParameter = cmd.CreateParameter();
                prmMedicalGroupIdParameter.ParameterName = "prm_medical_group_id";
                prmMedicalGroupIdParameter.Direction = ParameterDirection.Input;
                prmMedicalGroupIdParameter.DbType = DbType.Int32;
                if (prmMedicalGroupId != null)
                {
                    prmMedicalGroupIdParameter.Value = prmMedicalGroupId.Value;
                }
                else
                {
                    prmMedicalGroupIdParameter.Size = -1;
                    prmMedicalGroupIdParameter.Value = DBNull.Value;
                }
                cmd.Parameters.Add(prmMedicalGroupIdParameter);

                var returnValueParameter = cmd.CreateParameter();
                returnValueParameter.Direction = ReturnValueParameterDirection;
                returnValueParameter.DbType = System.Data.DbType.Int32;
                returnValueParameter.Size = -1;
                cmd.Parameters.Add(returnValueParameter);

                cmd.Prepare();

                // Cancellation or the timeout surfaces as an exception from this await. The
                // finally block still closes a connection this method opened.
                await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                if (!(returnValueParameter.Value is DBNull))
                {
                    // The unbox to int succeeds only if the provider boxed an int, matching the
                    // Int32 DbType set on the return parameter.
                    returnValue = (int) returnValueParameter.Value;
                }

                return returnValue;
            }
        }
        finally
        {
            if (needClose)
            {
                connection.Close();
            }
        }
    }

    /// <summary>
    /// Timeout overload for the site removal. It forwards prmSiteId unchanged as the first
    /// argument.
    /// </summary>
    public async Task<int> MedicalGroupsRemovePatientGroupAsync(int? prmSiteId, int? prmMedicalGroupId)
    {
        var timeout = GetCommandTimeout();

        using (var cancellationTokenSource = new System.Threading.CancellationTokenSource(timeout))
        {
            return await MedicalGroupsRemovePatientGroupAsync(prmSiteId, prmMedicalGroupId, cancellationTokenSource.Token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs shared.remove_site_from_medical_group with a site id and a group id, and returns the
    /// procedure's int result, or 0 when the result is NULL.
    /// </summary>
    public async Task<int> MedicalGroupsRemovePatientGroupAsync(int? prmSiteId, int? prmMedicalGroupId, CancellationToken cancellationToken)
    {
        var returnValue = (int) 0;

        var connection = Database.GetDbConnection() as NpgsqlConnection;
        if (connection == null)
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
                // The procedure works on sites: the first parameter is prm_site_id, whatever the
                // method name says.
                cmd.CommandText = "shared.remove_site_from_medical_group";

                var prmSiteIdParameter = cmd.CreateParameter();
                prmSiteIdParameter.ParameterName = "prm_site_id";
                prmSiteIdParameter.Direction = ParameterDirection.Input;
                prmSiteIdParameter.DbType = DbType.Int32;
                if (prmSiteId != null)
                {
                    prmSiteIdParameter.Value = prmSiteId.Value;
                }
                else
                {
                    prmSiteIdParameter.Size = -1;
                    prmSiteIdParameter.Value = DBNull.Value;
                }
                cmd.Parameters.Add(prmSiteIdParameter);

                var prmMedicalGroupIdParameter = cmd.CreateParameter();
                prmMedicalGroupIdParameter.ParameterName = "prm_medical_group_id";
                prmMedicalGroupIdParameter.Direction = ParameterDirection.Input;
                prmMedicalGroupIdParameter.DbType = DbType.Int32;
                if (prmMedicalGroupId != null)
                {
                    prmMedicalGroupIdParameter.Value = prmMedicalGroupId.Value;
                }
                else
                {
                    prmMedicalGroupIdParameter.Size = -1;
                    prmMedicalGroupIdParameter.Value = DBNull.Value;
                }
                cmd.Parameters.Add(prmMedicalGroupIdParameter);

                var returnValueParameter = cmd.CreateParameter();
                returnValueParameter.Direction = ReturnValueParameterDirection;
                returnValueParameter.DbType = System.Data.DbType.Int32;
                returnValueParameter.Size = -1;
                cmd.Parameters.Add(returnValueParameter);

                cmd.Prepare();

                await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                if (!(returnValueParameter.Value is DBNull))
                {
                    returnValue = (int) returnValueParameter.Value;
                }

                return returnValue;
            }
        }
        finally
        {
            if (needClose)
            {
                connection.Close();
            }
        }
    }

    /// <summary>
    /// Timeout overload for removing a user from a medical group.
    /// </summary>
    public async Task<int> MedicalGroupsRemoveUserAsync(int? prmUserId, int? prmMedicalGroupId)
    {
        var timeout = GetCommandTimeout();

        using (var cancellationTokenSource = new System.Threading.CancellationTokenSource(timeout))
        {
            return await MedicalGroupsRemoveUserAsync(prmUserId, prmMedicalGroupId, cancellationTokenSource.Token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs shared.remove_user_from_medical_group and returns its int result. For example, a
    /// procedure result of 1 gives 1, and a NULL result gives 0.
    /// </summary>
    public async Task<int> MedicalGroupsRemoveUserAsync(int? prmUserId, int? prmMedicalGroupId, CancellationToken cancellationToken)
    {
        var returnValue = (int) 0;

        var connection = Database.GetDbConnection() as NpgsqlConnection;
        if (connection == null)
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
                // The procedure name is fixed text and the values travel only as parameters, so no
                // argument is ever spliced into SQL.
                cmd.CommandText = "shared.remove_user_from_medical_group";

                var prmUserIdParameter = cmd.CreateParameter();
                prmUserIdParameter.ParameterName = "prm_user_id";
                prmUserIdParameter.Direction = ParameterDirection.Input;
                prmUserIdParameter.DbType = DbType.Int32;
                if (prmUserId != null)
                {
                    prmUserIdParameter.Value = prmUserId.Value;
                }
                else
                {
                    prmUserIdParameter.Size = -1;
                    prmUserIdParameter.Value = DBNull.Value;
                }
                cmd.Parameters.Add(prmUserIdParameter);

                var prmMedicalGroupIdParameter = cmd.CreateParameter();
                prmMedicalGroupIdParameter.ParameterName = "prm_medical_group_id";
                prmMedicalGroupIdParameter.Direction = ParameterDirection.Input;
                prmMedicalGroupIdParameter.DbType = DbType.Int32;
                if (prmMedicalGroupId != null)
                {
                    prmMedicalGroupIdParameter.Value = prmMedicalGroupId.Value;
                }
                else
                {
                    prmMedicalGroupIdParameter.Size = -1;
                    prmMedicalGroupIdParameter.Value = DBNull.Value;
                }
                cmd.Parameters.Add(prmMedicalGroupIdParameter);

                var returnValueParameter = cmd.CreateParameter();
                returnValueParameter.Direction = ReturnValueParameterDirection;
                returnValueParameter.DbType = System.Data.DbType.Int32;
                returnValueParameter.Size = -1;
                cmd.Parameters.Add(returnValueParameter);

                cmd.Prepare();

                await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                if (!(returnValueParameter.Value is DBNull))
                {
                    returnValue = (int) returnValueParameter.Value;
                }

                return returnValue;
            }
        }
        finally
        {
            if (needClose)
            {
                connection.Close();
            }
        }
    }

    /// <summary>
    /// Timeout overload for deleting one medical-group-to-LDAP mapping by its id.
    /// </summary>
    public async Task<int> MedicalGroupToLdapMapDeleteAsync(int? prmId)
    {
        var timeout = GetCommandTimeout();

        using (var cancellationTokenSource = new System.Threading.CancellationTokenSource(timeout))
        {
            return await MedicalGroupToLdapMapDeleteAsync(prmId, cancellationTokenSource.Token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Deletes one mapping row through shared.medical_group_to_ldap_map_delete, taking just its id,
    /// and returns the procedure's int result or 0 on NULL.
    /// </summary>
    public async Task<int> MedicalGroupToLdapMapDeleteAsync(int? prmId, CancellationToken cancellationToken)
    {
        var returnValue = (int) 0;

        var connection = Database.GetDbConnection() as NpgsqlConnection;
        if (connection == null)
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
                cmd.CommandText = "shared.medical_group_to_ldap_map_delete";

                var prmIdParameter = cmd.CreateParameter();
                prmIdParameter.ParameterName = "prm_id";
                prmIdParameter.Direction = ParameterDirection.Input;
                prmIdParameter.DbType = DbType.Int32;
                // A null id is still sent, as SQL NULL. What the procedure does with it is up to
                // the procedure.
                if (prmId != null)
                {
                    prmIdParameter.Value = prmId.Value;
                }
                else
                {
                    prmIdParameter.Size = -1;
                    prmIdParameter.Value = DBNull.Value;
                }
                cmd.Parameters.Add(prmIdParameter);

                var returnValueParameter = cmd.CreateParameter();
                returnValueParameter.Direction = ReturnValueParameterDirection;
                returnValueParameter.DbType = System.Data.DbType.Int32;
                returnValueParameter.Size = -1;
                cmd.Parameters.Add(returnValueParameter);

                cmd.Prepare();

                await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                if (!(returnValueParameter.Value is DBNull))
                {
                    returnValue = (int) returnValueParameter.Value;
                }

                return returnValue;
            }
        }
        finally
        {
            if (needClose)
            {
                connection.Close();
            }
        }
    }

    /// <summary>
    /// Timeout overload for inserting or updating a medical group to LDAP mapping.
    /// </summary>
    public async Task<int> MedicalGroupToLdapMapInsertOrUpdateAsync(int? prmId, int? prmMedicalGroupId, Guid? prmObjectGuid, int? prmLdapDirectoryId)
    {
        var timeout = GetCommandTimeout();

        using (var cancellationTokenSource = new System.Threading.CancellationTokenSource(timeout))
        {
            return await MedicalGroupToLdapMapInsertOrUpdateAsync(prmId, prmMedicalGroupId, prmObjectGuid, prmLdapDirectoryId, cancellationTokenSource.Token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sends four nullable values: mapping id, group id, LDAP object GUID and directory id. Any of
    /// them may be NULL, and the procedure decides between insert and update. Returns its int
    /// result, or 0.
    /// </summary>
    public async Task<int> MedicalGroupToLdapMapInsertOrUpdateAsync(int? prmId, int? prmMedicalGroupId, Guid? prmObjectGuid, int? prmLdapDirectoryId, CancellationToken cancellationToken)
    {
        var returnValue = (int) 0;

        var connection = Database.GetDbConnection() as NpgsqlConnection;
        if (connection == null)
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
                cmd.CommandText = "shared.medical_group_to_ldap_map_insert_or_update";

                var prmIdParameter = cmd.CreateParameter();
                prmIdParameter.ParameterName = "prm_id";
                prmIdParameter.Direction = ParameterDirection.Input;
                prmIdParameter.DbType = DbType.Int32;
                if (prmId != null)
                {
                    prmIdParameter.Value = prmId.Value;
                }
                else
                {
                    prmIdParameter.Size = -1;
                    prmIdParameter.Value = DBNull.Value;
                }
                cmd.Parameters.Add(prmIdParameter);

                var prmMedicalGroupIdParameter = cmd.CreateParameter();
                prmMedicalGroupIdParameter.ParameterName = "prm_medical_group_id";
                prmMedicalGroupIdParameter.Direction = ParameterDirection.Input;
                prmMedicalGroupIdParameter.DbType = DbType.Int32;
                if (prmMedicalGroupId != null)
                {
                    prmMedicalGroupIdParameter.Value = prmMedicalGroupId.Value;
                }
                else
                {
                    prmMedicalGroupIdParameter.Size = -1;
                    prmMedicalGroupIdParameter.Value = DBNull.Value;
                }
                cmd.Parameters.Add(prmMedicalGroupIdParameter);

                var prmObjectGuidParameter = cmd.CreateParameter();
                prmObjectGuidParameter.ParameterName = "prm_object_guid";
                prmObjectGuidParameter.Direction = ParameterDirection.Input;
                // The object GUID is sent with DbType.Guid, which maps to the PostgreSQL uuid
                // type.
                prmObjectGuidParameter.DbType = DbType.Guid;
                if (prmObjectGuid != null)
                {
                    prmObjectGuidParameter.Value = prmObjectGuid.Value;
                }
                else
                {
                    prmObjectGuidParameter.Size = -1;
                    prmObjectGuidParameter.Value = DBNull.Value;
                }
                cmd.Parameters.Add(prmObjectGuidParameter);

                var prmLdapDirectoryIdParameter = cmd.CreateParameter();
                prmLdapDirectoryIdParameter.ParameterName = "prm_ldap_directory_id";
                prmLdapDirectoryIdParameter.Direction = ParameterDirection.Input;
                prmLdapDirectoryIdParameter.DbType = DbType.Int32;
                if (prmLdapDirectoryId != null)
                {
                    prmLdapDirectoryIdParameter.Value = prmLdapDirectoryId.Value;
                }
                else
                {
                    prmLdapDirectoryIdParameter.Size = -1;
                    prmLdapDirectoryIdParameter.Value = DBNull.Value;
                }
                cmd.Parameters.Add(prmLdapDirectoryIdParameter);

                var returnValueParameter = cmd.CreateParameter();
                returnValueParameter.Direction = ReturnValueParameterDirection;
                returnValueParameter.DbType = System.Data.DbType.Int32;
                returnValueParameter.Size = -1;
                cmd.Parameters.Add(returnValueParameter);

                cmd.Prepare();

                await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                if (!(returnValueParameter.Value is DBNull))
                {
                    returnValue = (int) returnValueParameter.Value;
                }

                return returnValue;
            }
        }
        finally
        {
            if (needClose)
            {
                connection.Close();
            }
        }
    }

    /// <summary>
    /// Converts in one statement all qualifying people_users rows to LDAP users and returns the
    /// affected-row count. It has no overload that takes a token, and it uses its own timeout
    /// source.
    /// </summary>
    public async Task<int> MigrateUsersToLdap()
    {
        // The timeout comes from the same GetCommandTimeout used by the other overloads, and it
        // applies here to the UPDATE.
        var timeout = GetCommandTimeout();

        using (var cancellationTokenSource = new System.Threading.CancellationTokenSource(timeout))
        {
            // Same connection handling as the procedure methods: reject non-Npgsql connections,
            // and open only when the connection is closed.
            var connection = Database.GetDbConnection() as NpgsqlConnection;
            if (connection == null)
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }

            // Set only when this method performs the open. It drives the conditional close in the
            // finally block.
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
                    // Only rows with is_ldap_user, non_human_account and is_vendor all false are
                    // changed. A row where any of these is NULL is skipped, because NULL = false
                    // is not true. The rows changed lose their password, salt, format and sid, and
                    // get domain 'LDAP'. The interpolated string has no holes, so the SQL is fixed
                    // text.
                    cmd.CommandText = $@"UPDATE shared.people_users
                                            SET 
                                                is_ldap_user = true,
                                                allow_auto_login=false,
                                                password_requires_change=false,
                                                use_ad_authentication=true,
                                                password_format = null,
                                                password_salt = null,
                                                password=null,
                                                domain='LDAP',
                                                sid = null
                                            WHERE is_ldap_user = false
                                            AND non_human_account = false
                                            AND is_vendor = false;";
                    // Text command type, because CommandText is a full SQL statement and not a
                    // procedure name.
                    cmd.CommandType = CommandType.Text;

                    // Prepares the fixed UPDATE on the connection opened above before running it.
                    cmd.Prepare();

                    // Returns the number of rows updated. A second run returns 0, because the
                    // first run set is_ldap_user to true on every row it matched.
                    return await cmd.ExecuteNonQueryAsync(cancellationTokenSource.Token).ConfigureAwait(false);
                }
            }
            finally
            {
                // A connection opened by the caller stays open. One opened above is closed here,
                // even if the UPDATE fails or times out.
                if (needClose)
                {
                    connection.Close();
                }
            }
        }
    }

    /// <summary>
    /// Timeout overload for updating license acceptance by user and product. All three arguments
    /// are nullable and are forwarded unchanged to the overload that takes a token.
    /// </summary>
    public async Task<int> MembershipUpdateLicenseAcceptanceByUserAndProductAsync(int? prmUserId, int? prmProductId, bool? prmAcceptedLicense)
    {
        var timeout = GetCommandTimeout();

        using (var cancellationTokenSource = new System.Threading.CancellationTokenSource(timeout))
        {
            // The token source bounds the whole call. It is disposed when the awaited overload
            // finishes.
            return await MembershipUpdateLicenseAcceptanceByUserAndProductAsync(prmUserId, prmProductId, prmAcceptedLicense, cancellationTokenSource.Token).ConfigureAwait(false);
        }
    }
}
