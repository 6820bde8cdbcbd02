using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using NpgsqlTypes;

namespace Meltavex.Security.Data.Internal
{
    public partial class InternalSecurityContextBase : InternalSecurityContextBase<NpgsqlConnection>
    {
        /// <summary>
        /// Bounds the call by GetCommandTimeout. The await stays inside the using block so the
        /// token source lives until the call finishes.
        /// </summary>
        public async Task<bool?> MembershipIsUserAuthorizedAsync(int? prmUserId, string prmProductName)
        {
            TimeSpan commandTimeout = GetCommandTimeout();
            using (var cancellationTokenSource = new CancellationTokenSource(commandTimeout))
            {
                return await MembershipIsUserAuthorizedAsync(prmUserId, prmProductName, cancellationTokenSource.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls shared.membership_is_user_authorized: the enabled flag of the user's membership in
        /// the named product, or null when the user has no membership row for it.
        /// </summary>
        public async Task<bool?> MembershipIsUserAuthorizedAsync(int? prmUserId, string prmProductName, CancellationToken cancellationToken)
        {
            bool? result = null;

            DbConnection dbConnection = this.Database.GetDbConnection();
            if (!(dbConnection is NpgsqlConnection connection))
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }

            bool needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(false);
                needClose = true;
            }

            try
            {
                using (NpgsqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "shared.membership_is_user_authorized";

                    NpgsqlParameter prmUserIdParam = cmd.CreateParameter();
                    prmUserIdParam.ParameterName = "prm_user_id";
                    prmUserIdParam.Direction = ParameterDirection.Input;
                    prmUserIdParam.DbType = DbType.Int32;
                    prmUserIdParam.Value = prmUserId.HasValue ? (object)prmUserId.Value : DBNull.Value;
                    cmd.Parameters.Add(prmUserIdParam);

                    NpgsqlParameter prmProductNameParam = cmd.CreateParameter();
                    prmProductNameParam.ParameterName = "prm_product_name";
                    prmProductNameParam.Direction = ParameterDirection.Input;
                    prmProductNameParam.DbType = DbType.String;
                    prmProductNameParam.NpgsqlDbType = NpgsqlDbType.Citext;
                    prmProductNameParam.Value = (object)prmProductName ?? DBNull.Value;
                    cmd.Parameters.Add(prmProductNameParam);

                    DbParameter returnValueParameter = cmd.CreateParameter();
                    returnValueParameter.Direction = this.ReturnValueParameterDirection;
                    returnValueParameter.DbType = DbType.Boolean;
                    returnValueParameter.Size = -1;
                    cmd.Parameters.Add(returnValueParameter);

                    cmd.Prepare();
                    await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

                    // NULL (no membership row) stays null, so the caller can tell "no membership"
                    // from a disabled one.
                    if (returnValueParameter.Value != null && !(returnValueParameter.Value is DBNull))
                    {
                        result = (bool)returnValueParameter.Value;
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

        public async Task<Int32[]> UserFindByUserNameAsync(string userName, string domain, string fullUserName)
        {
            var timeout = GetCommandTimeout();
            using (CancellationTokenSource cts = new CancellationTokenSource(timeout))
            {
                return await UserFindByUserNameAsync(userName, domain, fullUserName, cts.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Calls shared.user_find_by_user_name and returns the matching user ids in the order the
        /// procedure yields them (users of the given domain first), or an empty array when none
        /// match.
        /// </summary>
        public async Task<Int32[]> UserFindByUserNameAsync(string userName, string domain, string fullUserName, CancellationToken cancellationToken)
        {
            var connection = this.Database.GetDbConnection() as NpgsqlConnection;
            if (connection == null)
            {
                throw new NotSupportedException("Unsupported database connection type.");
            }
            bool needClose = false;
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync().ConfigureAwait(false);
                needClose = true;
            }
            var userIDs = new List<Int32>();

            try
            {
                using (NpgsqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = "shared.user_find_by_user_name";

                    NpgsqlParameter prm_user_nameParam = cmd.CreateParameter();
                    prm_user_nameParam.ParameterName = "prm_user_name";
                    prm_user_nameParam.Direction = ParameterDirection.Input;
                    prm_user_nameParam.DbType = DbType.String;
                    prm_user_nameParam.NpgsqlDbType = NpgsqlDbType.Citext;
                    prm_user_nameParam.Value = (object)userName ?? DBNull.Value;
                    cmd.Parameters.Add(prm_user_nameParam);

                    NpgsqlParameter prm_domainParam = cmd.CreateParameter();
                    prm_domainParam.ParameterName = "prm_domain";
                    prm_domainParam.Direction = ParameterDirection.Input;
                    prm_domainParam.DbType = DbType.String;
                    prm_domainParam.NpgsqlDbType = NpgsqlDbType.Citext;
                    prm_domainParam.Value = (object)domain ?? DBNull.Value;
                    cmd.Parameters.Add(prm_domainParam);

                    NpgsqlParameter prm_full_user_nameParam = cmd.CreateParameter();
                    prm_full_user_nameParam.ParameterName = "prm_full_user_name";
                    prm_full_user_nameParam.Direction = ParameterDirection.Input;
                    prm_full_user_nameParam.DbType = DbType.String;
                    prm_full_user_nameParam.NpgsqlDbType = NpgsqlDbType.Citext;
                    prm_full_user_nameParam.Value = (object)fullUserName ?? DBNull.Value;
                    cmd.Parameters.Add(prm_full_user_nameParam);


                    using (var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                        {
                            userIDs.Add(reader.GetInt32(0));
                        }
                        return userIDs.ToArray();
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
        }
    }
}
