/*
 * Runs PostgreSQL stored procedures in the shared schema that delete an LDAP directory record,
 * change its stored password, and insert or update its connection and attribute settings, plus a
 * timeout wrapper for deleting expired limited-use tokens. Each executing method takes the Entity
 * Framework Core context's own connection and opens it only if it is not already open. It then
 * builds a stored-procedure command with one typed input parameter per argument, turning null into
 * SQL NULL, and adds an unnamed return-value parameter. It prepares and runs the command, reads an
 * int from that return parameter (0 when it is NULL), and closes the connection only if it opened
 * it. Overloads without a CancellationToken create a source that cancels after GetCommandTimeout()
 * and forward to the token-taking overload.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Meltavex.Security.Data.Internal
{
    #region InternalSecurityContextBase
    public partial class InternalSecurityContextBase : InternalSecurityContextBase<NpgsqlConnection>
    {
        /// <summary>
        /// Calls shared.ldap_directories_delete with prm_id and returns the int the procedure
        /// yields, or 0 when it yields NULL; a null prmId is passed on as SQL NULL rather than
        /// rejected here.
        /// </summary>
        public async Task<int> LdapDirectoriesDeleteAsync(int? prmId, CancellationToken cancellationToken)
        {
            // Starts at 0 so that a NULL return value leaves the method returning 0; callers
            // therefore cannot tell a NULL result from a real 0.
            var __result = 0;
            // The as-cast yields null for any connection that is not an NpgsqlConnection, so an
            // unsupported provider fails with NotSupportedException before anything is opened or
            // sent. The cast also makes CreateCommand and CreateParameter return Npgsql types,
            // which the citext settings in the other methods rely on.
            var connection = Database.GetDbConnection() as NpgsqlConnection;
            if (connection == null)
                throw new NotSupportedException("Unsupported database connection type.");
            // needClose records whether this call owns the open: a connection the caller or the
            // context already opened is left open for them, and one opened here is closed again in
            // the finally block.
            var needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                // OpenAsync is called without the cancellation token, so cancellation can only
                // interrupt the execution step below, not the open.
                await connection.OpenAsync().ConfigureAwait(false);
                needClose = true;
            }
            try
            {
                // The using block disposes the command on every path, including when execution
                // throws or is cancelled, before the finally block closes the connection.
                using (var cmd = connection.CreateCommand())
                {
                    // With CommandType.StoredProcedure the CommandText is just the routine name,
                    // and Npgsql builds the call from it and the parameters added below.
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = @"shared.ldap_directories_delete";
                    var prmIdParameter = cmd.CreateParameter();
                    // The name must match the routine's argument name exactly, because the value
                    // is bound by this name.
                    prmIdParameter.ParameterName = @"prm_id";
                    prmIdParameter.Direction = ParameterDirection.Input;
                    prmIdParameter.DbType = DbType.Int32;
                    // A value is set only when prmId has one; otherwise DBNull.Value is used,
                    // because ADO.NET expresses SQL NULL that way, while a plain null Value would
                    // leave the parameter without any value.
                    if (prmId != null)
                        prmIdParameter.Value = prmId.Value;

                    else
                    {
                        prmIdParameter.Size = -1;
                        prmIdParameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmIdParameter);

                    // The return-value parameter is created without a name, with its direction
                    // taken from ReturnValueParameterDirection, and is added after all inputs; its
                    // Int32 type decides how the result is read back.
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);
                    // Prepare needs an open connection, which the open step above guarantees, and
                    // uses the parameter types already set, so all parameters must be added before
                    // this call.
                    cmd.Prepare();
                    // The affected-row count from ExecuteNonQueryAsync is discarded; the method's
                    // result comes only from the return-value parameter.
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                    // When the routine yields 3 the method returns 3; when it yields NULL the
                    // check fails and __result stays 0. The cast is an unboxing, so the stored
                    // value must be a boxed int for it to succeed.
                    if (!(returnValueParameter.Value is DBNull))
                        __result = (int)returnValueParameter.Value;

                    // Returning from inside the using and try still disposes the command and then
                    // runs the finally block before the task completes.
                    return __result;
                }
            }
            finally
            {
                // Only a connection opened by this call is closed, which keeps a connection that
                // was already open usable for whatever the caller does next.
                if (needClose)
                    connection.Close();
            }
        }
        /// <summary>
        /// Bounds the call by the delay that GetCommandTimeout() returns: the source cancels its
        /// token after that time and the token-taking overload observes it during execution.
        /// </summary>
        public async Task<int> LdapDirectoryChangePasswordAsync(int? prmId, String prmNewPassword, String prmSalt, String prmEncryptionFormat)
        {
            // The using declaration disposes the source when this method ends; because the inner
            // call is awaited here rather than returned as a bare task, disposal happens only
            // after the command has finished.
            using var cancellationTokenSource = new CancellationTokenSource(GetCommandTimeout());
            return await LdapDirectoryChangePasswordAsync(prmId, prmNewPassword, prmSalt, prmEncryptionFormat, cancellationTokenSource.Token).ConfigureAwait(false);
        }
        /// <summary>
        /// Sends the id, new password, salt and encryption format to
        /// shared.ldap_directory_change_password exactly as given, with no hashing or checks done
        /// here, and returns the routine's int result or 0 when it is NULL.
        /// </summary>
        public async Task<int> LdapDirectoryChangePasswordAsync(int? prmId, String prmNewPassword, String prmSalt, String prmEncryptionFormat, CancellationToken cancellationToken)
        {
            // Same rule as in the delete method: 0 stays the result when the routine yields NULL.
            var __result = 0;
            var connection = Database.GetDbConnection() as NpgsqlConnection;
            if (connection == null)
                throw new NotSupportedException("Unsupported database connection type.");
            var needClose = false;
            // Same ownership rule as in the delete method: only a connection opened here is closed
            // in the finally block.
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
                    cmd.CommandText = @"shared.ldap_directory_change_password";
                    var prmIdParameter = cmd.CreateParameter();
                    prmIdParameter.ParameterName = @"prm_id";
                    prmIdParameter.Direction = ParameterDirection.Input;
                    prmIdParameter.DbType = DbType.Int32;
                    // A null id is sent as SQL NULL; how the routine treats a missing id is
                    // decided on the server side.
                    if (prmId != null)
                        prmIdParameter.Value = prmId.Value;

                    else
                    {
                        prmIdParameter.Size = -1;
                        prmIdParameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmIdParameter);


                    // The password travels as a query parameter value, not as text spliced into
                    // SQL, so quotes or other special characters in it cannot change the
                    // statement.
                    var prmNewPasswordParameter = cmd.CreateParameter();
                    prmNewPasswordParameter.ParameterName = @"prm_new_password";
                    prmNewPasswordParameter.Direction = ParameterDirection.Input;
                    prmNewPasswordParameter.DbType = DbType.String;
                    // NpgsqlDbType is assigned after DbType, so citext, a case-insensitive text
                    // type, is the type in force when the command runs.
                    prmNewPasswordParameter.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    // Only null becomes SQL NULL; an empty string is sent as an empty citext
                    // value, so "" and null can reach the routine differently.
                    if (prmNewPassword != null)
                        prmNewPasswordParameter.Value = prmNewPassword;

                    else
                    {
                        prmNewPasswordParameter.Size = -1;
                        prmNewPasswordParameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmNewPasswordParameter);


                    // The salt is passed alongside the password in the same call, so both reach
                    // the routine together rather than in separate calls.
                    var prmSaltParameter = cmd.CreateParameter();
                    prmSaltParameter.ParameterName = @"prm_salt";
                    prmSaltParameter.Direction = ParameterDirection.Input;
                    prmSaltParameter.DbType = DbType.String;
                    prmSaltParameter.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmSalt != null)
                        prmSaltParameter.Value = prmSalt;

                    else
                    {
                        prmSaltParameter.Size = -1;
                        prmSaltParameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmSaltParameter);


                    // The encryption format is sent as citext like the other strings; this code
                    // does not check or interpret its value.
                    var prmEncryptionFormatParameter = cmd.CreateParameter();
                    prmEncryptionFormatParameter.ParameterName = @"prm_encryption_format";
                    prmEncryptionFormatParameter.Direction = ParameterDirection.Input;
                    prmEncryptionFormatParameter.DbType = DbType.String;
                    prmEncryptionFormatParameter.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmEncryptionFormat != null)
                        prmEncryptionFormatParameter.Value = prmEncryptionFormat;

                    else
                    {
                        prmEncryptionFormatParameter.Size = -1;
                        prmEncryptionFormatParameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmEncryptionFormatParameter);

                    // Added last, after the four inputs, in the same way as in the delete method.
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);
                    // Prepared with all four inputs and the return parameter in place, which is
                    // why it comes after every Parameters.Add.
                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                    // A NULL result leaves __result at 0; otherwise the boxed int is unboxed as in
                    // the delete method.
                    if (!(returnValueParameter.Value is DBNull))
                        __result = (int)returnValueParameter.Value;

                    return __result;
                }
            }
            finally
            {
                // Closes the connection only when this call opened it, even if execution threw or
                // was cancelled.
                if (needClose)
                    connection.Close();
            }
        }
        /// <summary>
        /// Tokenless overload: passes all 22 settings through unchanged, in the same order, with a
        /// token that cancels after GetCommandTimeout().
        /// </summary>
        public async Task<int> LdapDirectoryInsertOrUpdateAsync(int? prmId, String prmServerAddress, String prmServerPort, String prmSecondaryServerAddress, String prmSecondaryServerPort, String prmUserDn, String prmUserBaseSearchDn, String prmBaseSearchDn, String prmDisplayName, int? prmAuthenticationType, String prmGroupObjectClasses, String prmGroupUidAttribute, String prmGroupScope, String prmUserSecurityId, String prmUserAccountNameAttribute, String prmUserDistinguishedNameAttribute, String prmUserNameAttribute, String prmUserGroupMembershipAttribute, String prmUserEmailAttribute, String prmUserBusinessphoneAttribute, String prmUserScope, bool? prmUseSsl)
        {
            // Disposed only after the awaited call below completes, for the same reason as in the
            // password overload.
            using var cancellationTokenSource = new CancellationTokenSource(GetCommandTimeout());
            return await LdapDirectoryInsertOrUpdateAsync(prmId, prmServerAddress, prmServerPort, prmSecondaryServerAddress, prmSecondaryServerPort, prmUserDn, prmUserBaseSearchDn, prmBaseSearchDn, prmDisplayName, prmAuthenticationType, prmGroupObjectClasses, prmGroupUidAttribute, prmGroupScope, prmUserSecurityId, prmUserAccountNameAttribute, prmUserDistinguishedNameAttribute, prmUserNameAttribute, prmUserGroupMembershipAttribute, prmUserEmailAttribute, prmUserBusinessphoneAttribute, prmUserScope, prmUseSsl, cancellationTokenSource.Token).ConfigureAwait(false);
        }
        /// <summary>
        /// Maps each argument one-to-one onto a prm_ parameter of
        /// shared.ldap_directory_insert_or_update_with_secondary_server and returns its int result,
        /// or 0 when it is NULL. Ports are passed as strings, not numbers, and any null argument
        /// becomes SQL NULL for that one parameter only.
        /// </summary>
        public async Task<int> LdapDirectoryInsertOrUpdateAsync(int? prmId, String prmServerAddress, String prmServerPort, String prmSecondaryServerAddress, String prmSecondaryServerPort, String prmUserDn, String prmUserBaseSearchDn, String prmBaseSearchDn, String prmDisplayName, int? prmAuthenticationType, String prmGroupObjectClasses, String prmGroupUidAttribute, String prmGroupScope, String prmUserSecurityId, String prmUserAccountNameAttribute, String prmUserDistinguishedNameAttribute, String prmUserNameAttribute, String prmUserGroupMembershipAttribute, String prmUserEmailAttribute, String prmUserBusinessphoneAttribute, String prmUserScope, bool? prmUseSsl, CancellationToken cancellationToken)
        {
            var __result = 0;
            // Fails with NotSupportedException for a non-Npgsql connection before any parameter is
            // built.
            var connection = Database.GetDbConnection() as NpgsqlConnection;
            if (connection == null)
                throw new NotSupportedException("Unsupported database connection type.");
            var needClose = false;
            // Opens the shared context connection only when needed and records that this call must
            // close it.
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
                    // The routine name differs from the method name; a rename on the database side
                    // must be matched here, because the string is the only link.
                    cmd.CommandText = @"shared.ldap_directory_insert_or_update_with_secondary_server";
                    var prmIdParameter = cmd.CreateParameter();
                    prmIdParameter.ParameterName = @"prm_id";
                    prmIdParameter.Direction = ParameterDirection.Input;
                    prmIdParameter.DbType = DbType.Int32;
                    // A null id is sent as SQL NULL; whether a row is inserted or updated is left
                    // to the routine.
                    if (prmId != null)
                        prmIdParameter.Value = prmId.Value;

                    else
                    {
                        prmIdParameter.Size = -1;
                        prmIdParameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmIdParameter);


                    var prmServerAddressParameter = cmd.CreateParameter();
                    prmServerAddressParameter.ParameterName = @"prm_server_address";
                    prmServerAddressParameter.Direction = ParameterDirection.Input;
                    prmServerAddressParameter.DbType = DbType.String;
                    // String settings from here to prm_user_scope all use citext, so they reach
                    // the routine as case-insensitive text.
                    prmServerAddressParameter.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmServerAddress != null)
                        prmServerAddressParameter.Value = prmServerAddress;

                    else
                    {
                        prmServerAddressParameter.Size = -1;
                        prmServerAddressParameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmServerAddressParameter);


                    var prmServerPortParameter = cmd.CreateParameter();
                    prmServerPortParameter.ParameterName = @"prm_server_port";
                    prmServerPortParameter.Direction = ParameterDirection.Input;
                    prmServerPortParameter.DbType = DbType.String;
                    prmServerPortParameter.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmServerPort != null)
                        prmServerPortParameter.Value = prmServerPort;

                    else
                    {
                        prmServerPortParameter.Size = -1;
                        prmServerPortParameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmServerPortParameter);


                    // The secondary address and port are bound like the primary ones; leaving them
                    // null sends SQL NULL for both.
                    var prmSecondaryServerAddressParameter = cmd.CreateParameter();
                    prmSecondaryServerAddressParameter.ParameterName = @"prm_secondary_server_address";
                    prmSecondaryServerAddressParameter.Direction = ParameterDirection.Input;
                    prmSecondaryServerAddressParameter.DbType = DbType.String;
                    prmSecondaryServerAddressParameter.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmSecondaryServerAddress != null)
                        prmSecondaryServerAddressParameter.Value = prmSecondaryServerAddress;

                    else
                    {
                        prmSecondaryServerAddressParameter.Size = -1;
                        prmSecondaryServerAddressParameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmSecondaryServerAddressParameter);


                    var prmSecondaryServerPortParameter = cmd.CreateParameter();
                    prmSecondaryServerPortParameter.ParameterName = @"prm_secondary_server_port";
                    prmSecondaryServerPortParameter.Direction = ParameterDirection.Input;
                    prmSecondaryServerPortParameter.DbType = DbType.String;
                    prmSecondaryServerPortParameter.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmSecondaryServerPort != null)
                        prmSecondaryServerPortParameter.Value = prmSecondaryServerPort;

                    else
                    {
                        prmSecondaryServerPortParameter.Size = -1;
                        prmSecondaryServerPortParameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmSecondaryServerPortParameter);


                    var prmUserDnParameter = cmd.CreateParameter();
                    prmUserDnParameter.ParameterName = @"prm_user_dn";
                    prmUserDnParameter.Direction = ParameterDirection.Input;
                    prmUserDnParameter.DbType = DbType.String;
                    prmUserDnParameter.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmUserDn != null)
                        prmUserDnParameter.Value = prmUserDn;

                    else
                    {
                        prmUserDnParameter.Size = -1;
                        prmUserDnParameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmUserDnParameter);


                    var prmUserBaseSearchDnParameter = cmd.CreateParameter();
                    prmUserBaseSearchDnParameter.ParameterName = @"prm_user_base_search_dn";
                    prmUserBaseSearchDnParameter.Direction = ParameterDirection.Input;
                    prmUserBaseSearchDnParameter.DbType = DbType.String;
                    prmUserBaseSearchDnParameter.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmUserBaseSearchDn != null)
                        prmUserBaseSearchDnParameter.Value = prmUserBaseSearchDn;

                    else
                    {
                        prmUserBaseSearchDnParameter.Size = -1;
                        prmUserBaseSearchDnParameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmUserBaseSearchDnParameter);


                    // prm_base_search_dn is a separate parameter from prm_user_base_search_dn
                    // above; swapping the two arguments would store each value in the other's
                    // slot, since nothing here checks them.
                    var prmBaseSearchDnParameter = cmd.CreateParameter();
                    prmBaseSearchDnParameter.ParameterName = @"prm_base_search_dn";
                    prmBaseSearchDnParameter.Direction = ParameterDirection.Input;
                    prmBaseSearchDnParameter.DbType = DbType.String;
                    prmBaseSearchDnParameter.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmBaseSearchDn != null)
                        prmBaseSearchDnParameter.Value = prmBaseSearchDn;

                    else
                    {
                        prmBaseSearchDnParameter.Size = -1;
                        prmBaseSearchDnParameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmBaseSearchDnParameter);


                    var prmDisplayNameParameter = cmd.CreateParameter();
                    prmDisplayNameParameter.ParameterName = @"prm_display_name";
                    prmDisplayNameParameter.Direction = ParameterDirection.Input;
                    prmDisplayNameParameter.DbType = DbType.String;
                    prmDisplayNameParameter.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmDisplayName != null)
                        prmDisplayNameParameter.Value = prmDisplayName;

                    else
                    {
                        prmDisplayNameParameter.Size = -1;
                        prmDisplayNameParameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmDisplayNameParameter);


                    var prmAuthenticationTypeParameter = cmd.CreateParameter();
                    prmAuthenticationTypeParameter.ParameterName = @"prm_authentication_type";
                    prmAuthenticationTypeParameter.Direction = ParameterDirection.Input;
                    // The authentication type is an Int32, not citext; like prmId it is sent as a
                    // plain integer or as NULL.
                    prmAuthenticationTypeParameter.DbType = DbType.Int32;
                    if (prmAuthenticationType != null)
                        prmAuthenticationTypeParameter.Value = prmAuthenticationType.Value;

                    else
                    {
                        prmAuthenticationTypeParameter.Size = -1;
                        prmAuthenticationTypeParameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmAuthenticationTypeParameter);


                    var prmGroupObjectClassesParameter = cmd.CreateParameter();
                    prmGroupObjectClassesParameter.ParameterName = @"prm_group_object_classes";
                    prmGroupObjectClassesParameter.Direction = ParameterDirection.Input;
                    prmGroupObjectClassesParameter.DbType = DbType.String;
                    prmGroupObjectClassesParameter.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmGroupObjectClasses != null)
                        prmGroupObjectClassesParameter.Value = prmGroupObjectClasses;

                    else
                    {
                        prmGroupObjectClassesParameter.Size = -1;
                        prmGroupObjectClassesParameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmGroupObjectClassesParameter);


                    var prmGroupUidAttributeParameter = cmd.CreateParameter();
                    prmGroupUidAttributeParameter.ParameterName = @"prm_group_uid_attribute";
                    prmGroupUidAttributeParameter.Direction = ParameterDirection.Input;
                    prmGroupUidAttributeParameter.DbType = DbType.String;
                    prmGroupUidAttributeParameter.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmGroupUidAttribute != null)
                        prmGroupUidAttributeParameter.Value = prmGroupUidAttribute;

                    else
                    {
                        prmGroupUidAttributeParameter.Size = -1;
                        prmGroupUidAttributeParameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmGroupUidAttributeParameter);


                    var prmGroupScopeParameter = cmd.CreateParameter();
                    prmGroupScopeParameter.ParameterName = @"prm_group_scope";
                    prmGroupScopeParameter.Direction = ParameterDirection.Input;
                    prmGroupScopeParameter.DbType = DbType.String;
                    prmGroupScopeParameter.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmGroupScope != null)
                        prmGroupScopeParameter.Value = prmGroupScope;

                    else
                    {
                        prmGroupScopeParameter.Size = -1;
                        prmGroupScopeParameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmGroupScopeParameter);


                    // Sent as citext like the other strings; the value is not parsed or checked
                    // here.
                    var prmUserSecurityIdParameter = cmd.CreateParameter();
                    prmUserSecurityIdParameter.ParameterName = @"prm_user_security_id";
                    prmUserSecurityIdParameter.Direction = ParameterDirection.Input;
                    prmUserSecurityIdParameter.DbType = DbType.String;
                    prmUserSecurityIdParameter.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmUserSecurityId != null)
                        prmUserSecurityIdParameter.Value = prmUserSecurityId;

                    else
                    {
                        prmUserSecurityIdParameter.Size = -1;
                        prmUserSecurityIdParameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmUserSecurityIdParameter);


                    var prmUserAccountNameAttributeParameter = cmd.CreateParameter();
                    prmUserAccountNameAttributeParameter.ParameterName = @"prm_user_account_name_attribute";
                    prmUserAccountNameAttributeParameter.Direction = ParameterDirection.Input;
                    prmUserAccountNameAttributeParameter.DbType = DbType.String;
                    prmUserAccountNameAttributeParameter.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmUserAccountNameAttribute != null)
                        prmUserAccountNameAttributeParameter.Value = prmUserAccountNameAttribute;

                    else
                    {
                        prmUserAccountNameAttributeParameter.Size = -1;
                        prmUserAccountNameAttributeParameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmUserAccountNameAttributeParameter);


                    var prmUserDistinguishedNameAttributeParameter = cmd.CreateParameter();
                    prmUserDistinguishedNameAttributeParameter.ParameterName = @"prm_user_distinguished_name_attribute";
                    prmUserDistinguishedNameAttributeParameter.Direction = ParameterDirection.Input;
                    prmUserDistinguishedNameAttributeParameter.DbType = DbType.String;
                    prmUserDistinguishedNameAttributeParameter.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmUserDistinguishedNameAttribute != null)
                        prmUserDistinguishedNameAttributeParameter.Value = prmUserDistinguishedNameAttribute;

                    else
                    {
                        prmUserDistinguishedNameAttributeParameter.Size = -1;
                        prmUserDistinguishedNameAttributeParameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmUserDistinguishedNameAttributeParameter);


                    var prmUserNameAttributeParameter = cmd.CreateParameter();
                    prmUserNameAttributeParameter.ParameterName = @"prm_user_name_attribute";
                    prmUserNameAttributeParameter.Direction = ParameterDirection.Input;
                    prmUserNameAttributeParameter.DbType = DbType.String;
                    prmUserNameAttributeParameter.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmUserNameAttribute != null)
                        prmUserNameAttributeParameter.Value = prmUserNameAttribute;

                    else
                    {
                        prmUserNameAttributeParameter.Size = -1;
                        prmUserNameAttributeParameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmUserNameAttributeParameter);


                    var prmUserGroupMembershipAttributeParameter = cmd.CreateParameter();
                    prmUserGroupMembershipAttributeParameter.ParameterName = @"prm_user_group_membership_attribute";
                    prmUserGroupMembershipAttributeParameter.Direction = ParameterDirection.Input;
                    prmUserGroupMembershipAttributeParameter.DbType = DbType.String;
                    prmUserGroupMembershipAttributeParameter.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmUserGroupMembershipAttribute != null)
                        prmUserGroupMembershipAttributeParameter.Value = prmUserGroupMembershipAttribute;

                    else
                    {
                        prmUserGroupMembershipAttributeParameter.Size = -1;
                        prmUserGroupMembershipAttributeParameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmUserGroupMembershipAttributeParameter);


                    var prmUserEmailAttributeParameter = cmd.CreateParameter();
                    prmUserEmailAttributeParameter.ParameterName = @"prm_user_email_attribute";
                    prmUserEmailAttributeParameter.Direction = ParameterDirection.Input;
                    prmUserEmailAttributeParameter.DbType = DbType.String;
                    prmUserEmailAttributeParameter.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmUserEmailAttribute != null)
                        prmUserEmailAttributeParameter.Value = prmUserEmailAttribute;

                    else
                    {
                        prmUserEmailAttributeParameter.Size = -1;
                        prmUserEmailAttributeParameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmUserEmailAttributeParameter);


                    var prmUserBusinessphoneAttributeParameter = cmd.CreateParameter();
                    prmUserBusinessphoneAttributeParameter.ParameterName = @"prm_user_businessphone_attribute";
                    prmUserBusinessphoneAttributeParameter.Direction = ParameterDirection.Input;
                    prmUserBusinessphoneAttributeParameter.DbType = DbType.String;
                    prmUserBusinessphoneAttributeParameter.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmUserBusinessphoneAttribute != null)
                        prmUserBusinessphoneAttributeParameter.Value = prmUserBusinessphoneAttribute;

                    else
                    {
                        prmUserBusinessphoneAttributeParameter.Size = -1;
                        prmUserBusinessphoneAttributeParameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmUserBusinessphoneAttributeParameter);


                    var prmUserScopeParameter = cmd.CreateParameter();
                    prmUserScopeParameter.ParameterName = @"prm_user_scope";
                    prmUserScopeParameter.Direction = ParameterDirection.Input;
                    prmUserScopeParameter.DbType = DbType.String;
                    prmUserScopeParameter.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
                    if (prmUserScope != null)
                        prmUserScopeParameter.Value = prmUserScope;

                    else
                    {
                        prmUserScopeParameter.Size = -1;
                        prmUserScopeParameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmUserScopeParameter);


                    var prmUseSslParameter = cmd.CreateParameter();
                    prmUseSslParameter.ParameterName = @"prm_use_ssl";
                    prmUseSslParameter.Direction = ParameterDirection.Input;
                    // prmUseSsl is typed Boolean; a null value sends NULL rather than false, so an
                    // unset flag stays distinguishable from false.
                    prmUseSslParameter.DbType = DbType.Boolean;
                    if (prmUseSsl != null)
                        prmUseSslParameter.Value = prmUseSsl.Value;

                    else
                    {
                        prmUseSslParameter.Size = -1;
                        prmUseSslParameter.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmUseSslParameter);

                    // The return parameter is added after all 22 inputs, so adding a new input
                    // means inserting it before this point.
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);
                    // Prepared only after all 22 inputs and the return parameter have been added.
                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                    // As in the other methods, a NULL result yields 0 and any other value must
                    // unbox to int.
                    if (!(returnValueParameter.Value is DBNull))
                        __result = (int)returnValueParameter.Value;

                    return __result;
                }
            }
            finally
            {
                // The connection is closed only when this call opened it, so a connection the
                // caller left open stays open for later work.
                if (needClose)
                    connection.Close();
            }
        }
        /// <summary>
        /// Applies the same timeout pattern to the token-taking LimitedUseTokensDeleteExpiredAsync:
        /// it builds a source from GetCommandTimeout(), awaits the inner call, and only then
        /// disposes the source.
        /// </summary>
        public async Task<int> LimitedUseTokensDeleteExpiredAsync()
        {
            using var cancellationTokenSource = new CancellationTokenSource(GetCommandTimeout());
            return await LimitedUseTokensDeleteExpiredAsync(cancellationTokenSource.Token).ConfigureAwait(false);
        }
    }
    #endregion
}
