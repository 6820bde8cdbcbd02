/*
 * Runs stored procedures in the database's shared schema over the Npgsql connection owned by the
 * EF Core context, and returns each procedure's integer return value. The methods that take a
 * CancellationToken share one shape: borrow the context's connection, open it only if it is not
 * already open, build a stored-procedure command from named input parameters plus one unnamed
 * return-value parameter, prepare and execute it, read the return value (0 when it comes back
 * NULL), and close the connection only if they opened it. The overloads without a token create a
 * CancellationTokenSource from the base class's GetCommandTimeout and pass its token to a
 * token-taking overload, so that timeout limits how long execution may run. Because the connection
 * belongs to the context, a caller that already has it open finds it still open after these calls.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NpgsqlTypes;
using Npgsql;
using System.Runtime.CompilerServices;
using System.Data.Common;
using System.Threading.Tasks;

namespace Meltavex.Security.Data.Internal
{
    //****************************
    #region InternalSecurityContextBase

    public partial class InternalSecurityContextBase : InternalSecurityContextBase<NpgsqlConnection>
    {
        //****************************
        #region MembershipUpdateLicenseAcceptanceByUserAndProduct

        public async Task<Int32> MembershipUpdateLicenseAcceptanceByUserAndProductAsync(Int32? prmUserId, Int32? prmProductId, Boolean? prmAcceptedLicense, CancellationToken cancellationToken)
        {
            // Stays 0 unless the procedure hands back a non-NULL return value, so a caller cannot
            // tell a returned 0 from a returned NULL.
            var returnValue = 0;

            // Reuses the connection that belongs to the EF Core context instead of creating one.
            // With a provider other than Npgsql, the as-cast yields null and the method throws
            // NotSupportedException before any database work.
            var connection = Database.GetDbConnection() as NpgsqlConnection;
            if (connection == null)
                throw new NotSupportedException("Unsupported database connection type.");

            // needClose records whether this method did the opening, so the finally block below
            // closes only a connection opened here and leaves a connection the caller had open
            // exactly as it was.
            var needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(false);
                needClose = true;
            }
            // The try begins only after a successful open, so a failed open never reaches the
            // finally block. From here on, an exception from building, preparing or executing the
            // command still closes a connection this method opened.
            try
            {
                using (var cmd = connection.CreateCommand())
                {
                    // With CommandType.StoredProcedure, Npgsql builds the call from CommandText
                    // and the parameter list, so the schema-qualified name and the parameter names
                    // below must correspond to the database routine and its argument names.
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "shared.membership_update_license_acceptance_by_user_and_product";

                    // Each of the three inputs follows the same pattern: a nullable argument that
                    // has a value is sent as that value, and a null argument is sent as
                    // DBNull.Value so the procedure receives SQL NULL. For example, prmUserId = 42
                    // sends 42, while prmUserId = null sends NULL.
                    var prmUserIdParam = cmd.CreateParameter();
                    prmUserIdParam.ParameterName = "prm_user_id";
                    prmUserIdParam.Direction = ParameterDirection.Input;
                    prmUserIdParam.DbType = System.Data.DbType.Int32;
                    if (prmUserId != null)
                    {
                        prmUserIdParam.Value = prmUserId.Value;
                    }
                    else
                    {
                        // Size -1 is set only on the NULL branch. It is DBNull.Value, not the
                        // size, that makes the argument NULL.
                        prmUserIdParam.Size = -1;
                        prmUserIdParam.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmUserIdParam);
                    var prmProductIdParam = cmd.CreateParameter();
                    prmProductIdParam.ParameterName = "prm_product_id";
                    prmProductIdParam.Direction = ParameterDirection.Input;
                    prmProductIdParam.DbType = System.Data.DbType.Int32;
                    if (prmProductId != null)
                    {
                        prmProductIdParam.Value = prmProductId.Value;
                    }
                    else
                    {
                        prmProductIdParam.Size = -1;
                        prmProductIdParam.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmProductIdParam);
                    var prmAcceptedLicenseParam = cmd.CreateParameter();
                    prmAcceptedLicenseParam.ParameterName = "prm_accepted_license";
                    prmAcceptedLicenseParam.Direction = ParameterDirection.Input;
                    // prmAcceptedLicense has three states: true, false, or null sent as SQL NULL,
                    // so the procedure receives NULL, not false, when no value is given.
                    prmAcceptedLicenseParam.DbType = System.Data.DbType.Boolean;
                    if (prmAcceptedLicense != null)
                    {
                        prmAcceptedLicenseParam.Value = prmAcceptedLicense.Value;
                    }
                    else
                    {
                        prmAcceptedLicenseParam.Size = -1;
                        prmAcceptedLicenseParam.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmAcceptedLicenseParam);
                    // The return-value parameter has no name and takes its direction from
                    // ReturnValueParameterDirection in the base class. Its Value is read back
                    // after execution, and it is added last, after all the inputs.
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    // Prepare runs after every parameter has been added, because preparation works
                    // from the parameter list as it stands. The prepared command is disposed with
                    // cmd when the using block ends.
                    cmd.Prepare();
                    // Only this step receives the cancellation token. Any rows the procedure
                    // produces are discarded, and only the return-value parameter is read
                    // afterwards.
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // A NULL result leaves returnValue at 0. Otherwise the object is unboxed with
                    // a direct cast, which needs the provider to have stored a boxed Int32 there.
                    if (!(returnValueParameter.Value is DBNull))
                        returnValue = (Int32)returnValueParameter.Value;
                }
            }
            finally
            {
                // Runs whether execution succeeded or threw, so the connection ends in the state
                // this method found it in.
                if (needClose)
                    connection.Close();
            }

            return returnValue;
        }

        #endregion
        //****************************

        //****************************
        #region PatientGroupsInsertOrUpdate

        public async Task<Int32> PatientGroupsInsertOrUpdateAsync(Int32? prmPatientGroupId, String prmName, String prmDescription)
        {
            // The token source cancels itself once the delay from GetCommandTimeout elapses. The
            // using block disposes it only after the awaited call completes, so the timer stays in
            // force for the whole call.
            using (var cancellationTokenSource = new CancellationTokenSource(base.GetCommandTimeout()))
            {
                return await this.PatientGroupsInsertOrUpdateAsync(prmPatientGroupId, prmName, prmDescription, cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends a nullable group id and two strings to shared.patient_group_insert_or_update and
        /// returns its integer result, or 0 when that result is NULL.
        /// </summary>
        public async Task<Int32> PatientGroupsInsertOrUpdateAsync(Int32? prmPatientGroupId, String prmName, String prmDescription, CancellationToken cancellationToken)
        {
            var returnValue = 0;

            var connection = Database.GetDbConnection() as NpgsqlConnection;
            if (connection == null)
                throw new NotSupportedException("Unsupported database connection type.");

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
                    cmd.CommandText = "shared.patient_group_insert_or_update";

                    var prmPatientGroupIdParam = cmd.CreateParameter();
                    prmPatientGroupIdParam.ParameterName = "prm_patient_group_id";
                    prmPatientGroupIdParam.Direction = ParameterDirection.Input;
                    prmPatientGroupIdParam.DbType = System.Data.DbType.Int32;
                    // A null prmPatientGroupId goes to the procedure as SQL NULL, and any non-null
                    // value, including 0, is sent as that number.
                    if (prmPatientGroupId != null)
                    {
                        prmPatientGroupIdParam.Value = prmPatientGroupId.Value;
                    }
                    else
                    {
                        prmPatientGroupIdParam.Size = -1;
                        prmPatientGroupIdParam.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmPatientGroupIdParam);
                    var prmNameParam = cmd.CreateParameter();
                    prmNameParam.ParameterName = "prm_name";
                    prmNameParam.Direction = ParameterDirection.Input;
                    prmNameParam.DbType = System.Data.DbType.String;
                    // Setting NpgsqlDbType after DbType makes the parameter citext, PostgreSQL's
                    // case-insensitive text type, so the name is sent as citext rather than plain
                    // text. For example, prmName = "Ward A" goes out as citext 'Ward A'.
                    prmNameParam.NpgsqlDbType = NpgsqlDbType.Citext;
                    // Only null takes the NULL branch, so an empty string is sent as an empty
                    // citext value, not as NULL.
                    if (prmName != null)
                    {
                        prmNameParam.Value = prmName;
                    }
                    else
                    {
                        prmNameParam.Size = -1;
                        prmNameParam.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmNameParam);
                    var prmDescriptionParam = cmd.CreateParameter();
                    prmDescriptionParam.ParameterName = "prm_description";
                    prmDescriptionParam.Direction = ParameterDirection.Input;
                    prmDescriptionParam.DbType = System.Data.DbType.String;
                    // The description is typed as citext in the same way as the name, and it is
                    // also sent as NULL only when the argument is null.
                    prmDescriptionParam.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmDescription != null)
                    {
                        prmDescriptionParam.Value = prmDescription;
                    }
                    else
                    {
                        prmDescriptionParam.Size = -1;
                        prmDescriptionParam.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmDescriptionParam);
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    // Preparation happens after the citext types are set, so the prepared
                    // statement uses citext for both string arguments.
                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    if (!(returnValueParameter.Value is DBNull))
                        returnValue = (Int32)returnValueParameter.Value;
                }
            }
            finally
            {
                if (needClose)
                    connection.Close();
            }

            return returnValue;
        }

        #endregion
        //****************************

        //****************************
        #region PatientGroupsSetDefault

        public async Task<Int32> PatientGroupsSetDefaultAsync(Int32? prmPatientGroupId)
        {
            // The token from this source is the only cancellation this overload offers; callers
            // who need their own token call the two-argument overload directly.
            using (var cancellationTokenSource = new CancellationTokenSource(base.GetCommandTimeout()))
            {
                return await this.PatientGroupsSetDefaultAsync(prmPatientGroupId, cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends one nullable group id to shared.patient_group_set_default. The command has a
        /// single input parameter plus the return value, and the method returns 0 when the
        /// procedure's result is NULL.
        /// </summary>
        public async Task<Int32> PatientGroupsSetDefaultAsync(Int32? prmPatientGroupId, CancellationToken cancellationToken)
        {
            var returnValue = 0;

            var connection = Database.GetDbConnection() as NpgsqlConnection;
            if (connection == null)
                throw new NotSupportedException("Unsupported database connection type.");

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
                    cmd.CommandText = "shared.patient_group_set_default";

                    var prmPatientGroupIdParam = cmd.CreateParameter();
                    prmPatientGroupIdParam.ParameterName = "prm_patient_group_id";
                    prmPatientGroupIdParam.Direction = ParameterDirection.Input;
                    prmPatientGroupIdParam.DbType = System.Data.DbType.Int32;
                    // prmPatientGroupId = 7 sends 7, and prmPatientGroupId = null sends SQL NULL,
                    // which the procedure receives as its only argument.
                    if (prmPatientGroupId != null)
                    {
                        prmPatientGroupIdParam.Value = prmPatientGroupId.Value;
                    }
                    else
                    {
                        prmPatientGroupIdParam.Size = -1;
                        prmPatientGroupIdParam.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmPatientGroupIdParam);
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // As in the other methods, the cast here expects a boxed Int32; a NULL result
                    // makes the method return 0.
                    if (!(returnValueParameter.Value is DBNull))
                        returnValue = (Int32)returnValueParameter.Value;
                }
            }
            finally
            {
                if (needClose)
                    connection.Close();
            }

            return returnValue;
        }

        #endregion
        //****************************

        //****************************
        #region ProductsAddUser

        public async Task<Int32> ProductsAddUserAsync(Int32? prmUserId, Int32? prmProductId)
        {
            // Passes both ids to the three-argument overload unchanged, together with a token that
            // cancels after the base class's command timeout.
            using (var cancellationTokenSource = new CancellationTokenSource(base.GetCommandTimeout()))
            {
                return await this.ProductsAddUserAsync(prmUserId, prmProductId, cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls shared.add_user_to_product with a user id and a product id. The two inputs are
        /// built independently, so either one can be NULL on its own.
        /// </summary>
        public async Task<Int32> ProductsAddUserAsync(Int32? prmUserId, Int32? prmProductId, CancellationToken cancellationToken)
        {
            var returnValue = 0;

            var connection = Database.GetDbConnection() as NpgsqlConnection;
            if (connection == null)
                throw new NotSupportedException("Unsupported database connection type.");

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
                    cmd.CommandText = "shared.add_user_to_product";

                    var prmUserIdParam = cmd.CreateParameter();
                    prmUserIdParam.ParameterName = "prm_user_id";
                    prmUserIdParam.Direction = ParameterDirection.Input;
                    prmUserIdParam.DbType = System.Data.DbType.Int32;
                    // For example, prmUserId = 5 and prmProductId = null send prm_user_id = 5 and
                    // prm_product_id = NULL. The method does not reject the null, and whatever the
                    // procedure returns for that case is passed back.
                    if (prmUserId != null)
                    {
                        prmUserIdParam.Value = prmUserId.Value;
                    }
                    else
                    {
                        prmUserIdParam.Size = -1;
                        prmUserIdParam.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmUserIdParam);
                    var prmProductIdParam = cmd.CreateParameter();
                    prmProductIdParam.ParameterName = "prm_product_id";
                    prmProductIdParam.Direction = ParameterDirection.Input;
                    prmProductIdParam.DbType = System.Data.DbType.Int32;
                    if (prmProductId != null)
                    {
                        prmProductIdParam.Value = prmProductId.Value;
                    }
                    else
                    {
                        prmProductIdParam.Size = -1;
                        prmProductIdParam.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmProductIdParam);
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    // The command is prepared and executed only after both ids and the return
                    // parameter are in the list. Adding a parameter after Prepare would leave the
                    // prepared statement out of step with the list.
                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    if (!(returnValueParameter.Value is DBNull))
                        returnValue = (Int32)returnValueParameter.Value;
                }
            }
            finally
            {
                if (needClose)
                    connection.Close();
            }

            return returnValue;
        }

        #endregion
        //****************************

        //****************************
        #region ProductsRemoveUser

        public async Task<Int32> ProductsRemoveUserAsync(Int32? prmUserId, Int32? prmProductId)
        {
            // Same timeout wrapper as the other token-free overloads: the token source lives until
            // the forwarded call completes, then the using block disposes it.
            using (var cancellationTokenSource = new CancellationTokenSource(base.GetCommandTimeout()))
            {
                return await this.ProductsRemoveUserAsync(prmUserId, prmProductId, cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls shared.remove_user_from_product with the same two nullable ids, built the same way
        /// as in ProductsAddUserAsync, and returns the procedure's integer result, or 0 for NULL.
        /// </summary>
        public async Task<Int32> ProductsRemoveUserAsync(Int32? prmUserId, Int32? prmProductId, CancellationToken cancellationToken)
        {
            var returnValue = 0;

            var connection = Database.GetDbConnection() as NpgsqlConnection;
            if (connection == null)
                throw new NotSupportedException("Unsupported database connection type.");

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
                    // Only the routine name differs from the add call; the parameter names, types
                    // and NULL handling are the same, so a change to one method's parameter
                    // handling usually needs the same change in the other.
                    cmd.CommandText = "shared.remove_user_from_product";

                    var prmUserIdParam = cmd.CreateParameter();
                    prmUserIdParam.ParameterName = "prm_user_id";
                    prmUserIdParam.Direction = ParameterDirection.Input;
                    prmUserIdParam.DbType = System.Data.DbType.Int32;
                    if (prmUserId != null)
                    {
                        prmUserIdParam.Value = prmUserId.Value;
                    }
                    else
                    {
                        prmUserIdParam.Size = -1;
                        prmUserIdParam.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmUserIdParam);
                    var prmProductIdParam = cmd.CreateParameter();
                    prmProductIdParam.ParameterName = "prm_product_id";
                    prmProductIdParam.Direction = ParameterDirection.Input;
                    prmProductIdParam.DbType = System.Data.DbType.Int32;
                    if (prmProductId != null)
                    {
                        prmProductIdParam.Value = prmProductId.Value;
                    }
                    else
                    {
                        prmProductIdParam.Size = -1;
                        prmProductIdParam.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmProductIdParam);
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // The result is read inside the using block, while cmd and its parameters are
                    // still alive.
                    if (!(returnValueParameter.Value is DBNull))
                        returnValue = (Int32)returnValueParameter.Value;
                }
            }
            finally
            {
                if (needClose)
                    connection.Close();
            }

            return returnValue;
        }

        #endregion
        //****************************

        //****************************
        #region ProductsSetActiveServer

        public async Task<Int32> ProductsSetActiveServerAsync(String prmProductName, String prmActiveServer)
        {
            // Forwards the product name and server string unchanged, together with a token that
            // cancels after the base class's command timeout.
            using (var cancellationTokenSource = new CancellationTokenSource(base.GetCommandTimeout()))
            {
                return await this.ProductsSetActiveServerAsync(prmProductName, prmActiveServer, cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends two citext strings to shared.products_set_active_server: the product name and the
        /// server value. Either one is sent as NULL when its argument is null.
        /// </summary>
        public async Task<Int32> ProductsSetActiveServerAsync(String prmProductName, String prmActiveServer, CancellationToken cancellationToken)
        {
            var returnValue = 0;

            var connection = Database.GetDbConnection() as NpgsqlConnection;
            if (connection == null)
                throw new NotSupportedException("Unsupported database connection type.");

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
                    cmd.CommandText = "shared.products_set_active_server";

                    var prmProductNameParam = cmd.CreateParameter();
                    prmProductNameParam.ParameterName = "prm_product_name";
                    prmProductNameParam.Direction = ParameterDirection.Input;
                    prmProductNameParam.DbType = System.Data.DbType.String;
                    // The product name is typed as citext, so its case is handled on the database
                    // side by citext rules rather than by this code. For example, "Portal" and
                    // "portal" arrive with their case unchanged.
                    prmProductNameParam.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmProductName != null)
                    {
                        prmProductNameParam.Value = prmProductName;
                    }
                    else
                    {
                        prmProductNameParam.Size = -1;
                        prmProductNameParam.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmProductNameParam);
                    var prmActiveServerParam = cmd.CreateParameter();
                    prmActiveServerParam.ParameterName = "prm_active_server";
                    prmActiveServerParam.Direction = ParameterDirection.Input;
                    prmActiveServerParam.DbType = System.Data.DbType.String;
                    // The active-server string is also citext. It is passed through without
                    // trimming or validation, so an empty string reaches the procedure as an empty
                    // value.
                    prmActiveServerParam.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmActiveServer != null)
                    {
                        prmActiveServerParam.Value = prmActiveServer;
                    }
                    else
                    {
                        prmActiveServerParam.Size = -1;
                        prmActiveServerParam.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmActiveServerParam);
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    if (!(returnValueParameter.Value is DBNull))
                        returnValue = (Int32)returnValueParameter.Value;
                }
            }
            finally
            {
                if (needClose)
                    connection.Close();
            }

            return returnValue;
        }

        #endregion
        //****************************

        //****************************
        #region ProductsSetPreferredBackupServer

        public async Task<Int32> ProductsSetPreferredBackupServerAsync(String prmProductName, String prmActiveServer)
        {
            // The second argument, named prmActiveServer here, is passed positionally as
            // prmBackupServer to the token-taking overload, so it is sent to the database as
            // prm_backup_server.
            using (var cancellationTokenSource = new CancellationTokenSource(base.GetCommandTimeout()))
            {
                return await this.ProductsSetPreferredBackupServerAsync(prmProductName, prmActiveServer, cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls shared.products_set_preferred_backup_server with a citext product name and a
        /// citext backup-server string, and returns the procedure's integer result, or 0 when it is
        /// NULL.
        /// </summary>
        public async Task<Int32> ProductsSetPreferredBackupServerAsync(String prmProductName, String prmBackupServer, CancellationToken cancellationToken)
        {
            var returnValue = 0;

            var connection = Database.GetDbConnection() as NpgsqlConnection;
            if (connection == null)
                throw new NotSupportedException("Unsupported database connection type.");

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
                    cmd.CommandText = "shared.products_set_preferred_backup_server";

                    var prmProductNameParam = cmd.CreateParameter();
                    prmProductNameParam.ParameterName = "prm_product_name";
                    prmProductNameParam.Direction = ParameterDirection.Input;
                    prmProductNameParam.DbType = System.Data.DbType.String;
                    prmProductNameParam.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmProductName != null)
                    {
                        prmProductNameParam.Value = prmProductName;
                    }
                    else
                    {
                        prmProductNameParam.Size = -1;
                        prmProductNameParam.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmProductNameParam);
                    var prmBackupServerParam = cmd.CreateParameter();
                    // The parameter name prm_backup_server is what identifies this argument to the
                    // routine, so renaming the C# variable has no effect on the call, but changing
                    // this string does.
                    prmBackupServerParam.ParameterName = "prm_backup_server";
                    prmBackupServerParam.Direction = ParameterDirection.Input;
                    prmBackupServerParam.DbType = System.Data.DbType.String;
                    prmBackupServerParam.NpgsqlDbType = NpgsqlDbType.Citext;
                    if (prmBackupServer != null)
                    {
                        prmBackupServerParam.Value = prmBackupServer;
                    }
                    else
                    {
                        prmBackupServerParam.Size = -1;
                        prmBackupServerParam.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(prmBackupServerParam);
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    if (!(returnValueParameter.Value is DBNull))
                        returnValue = (Int32)returnValueParameter.Value;
                }
            }
            finally
            {
                if (needClose)
                    connection.Close();
            }

            return returnValue;
        }

        #endregion
        //****************************

        //****************************
        #region ProductsSwapActiveAndBackupServer

        public async Task<Int32> ProductsSwapActiveAndBackupServerAsync()
        {
            // Has no arguments to forward; it only adds a token that cancels after the base
            // class's command timeout.
            using (var cancellationTokenSource = new CancellationTokenSource(base.GetCommandTimeout()))
            {
                return await this.ProductsSwapActiveAndBackupServerAsync(cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls shared.products_swap_active_and_backup_server with no inputs. It shares the
        /// connection handling, preparation and return-value reading of the methods above.
        /// </summary>
        public async Task<Int32> ProductsSwapActiveAndBackupServerAsync(CancellationToken cancellationToken)
        {
            var returnValue = 0;

            var connection = Database.GetDbConnection() as NpgsqlConnection;
            if (connection == null)
                throw new NotSupportedException("Unsupported database connection type.");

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
                    cmd.CommandText = "shared.products_swap_active_and_backup_server";

                    // The return-value parameter is the only parameter on this command, so the
                    // procedure is called with no arguments.
                    var returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Int32;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // As elsewhere, 0 comes back both when the procedure returns 0 and when it
                    // returns NULL.
                    if (!(returnValueParameter.Value is DBNull))
                        returnValue = (Int32)returnValueParameter.Value;
                }
            }
            finally
            {
                if (needClose)
                    connection.Close();
            }

            return returnValue;
        }

        #endregion
        //****************************

        //****************************
        #region ProfileArchiveInsertOrUpdate

        public async Task<Int32> ProfileArchiveInsertOrUpdateAsync(Int32? prmUserId, Int32? prmProductId, String prmPropertyName, Byte[] prmPropertyValuesBinary) //binary
        {
            // The trailing binary comment refers to prmPropertyValuesBinary, the byte array
            // argument. The name, the two ids and the array are forwarded unchanged to the
            // overload that takes a token.
            using (var cancellationTokenSource = new CancellationTokenSource(base.GetCommandTimeout()))
            {
                // The token source created above is disposed only after this awaited call
                // completes, so the timeout stays in force for the whole forwarded call.
                return await this.ProfileArchiveInsertOrUpdateAsync(prmUserId, prmProductId, prmPropertyName, prmPropertyValuesBinary, cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }

        #endregion
        //****************************
    }

    #endregion
    //****************************
}
