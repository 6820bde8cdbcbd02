/*
 * Runs PostgreSQL stored procedures in the shared schema over the context's own Npgsql connection:
 * two that delete or upsert a user alias and return an integer, and authentication calls (by
 * certificate, by user id and password, or by a Guid) that return session rows as UserSessionData.
 * Each token-taking method follows one path: it borrows the connection, opens it if needed, builds
 * a stored-procedure command with one typed input per argument, executes it, reads back either a
 * return value or rows, and closes the connection only if it opened it. The overloads without a
 * token build a cancellation source from GetCommandTimeout and delegate, so that timeout bounds
 * the whole call.
 */
#pragma warning disable 1591

using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace Meltavex.Security.Data.Internal
{
	public partial class InternalSecurityContextBase : Meltavex.Security.Data.Internal.InternalSecurityContextBase<Npgsql.NpgsqlConnection>
	{
		/// <summary>
		/// Calls shared.user_aliases_delete with the user id and alias and returns the procedure's
		/// integer return value, or 0 when that value comes back as DBNull; callers pass their own
		/// cancellation token.
		/// </summary>
		public async System.Threading.Tasks.Task<int> UserAliasesDeleteAsync(int? prmUserId, string prmAlias, System.Threading.CancellationToken cancellationToken)
		{
			// Stays 0 unless the return parameter holds a non-null value, so a caller sees 0 both
			// for a NULL result and for a procedure that really returns 0.
			int __result = default;

			// The context's connection is reused rather than a new one created, and any provider
			// other than Npgsql is rejected before any state changes, because the parameters below
			// set NpgsqlDbType.
			var conn = Database.GetDbConnection();
			if (!(conn is Npgsql.NpgsqlConnection connection))
				throw new System.NotSupportedException("Unsupported database connection type.");
			// needClose records whether this method opened the connection, so a connection that
			// was already open, by the caller or by Entity Framework, is left open afterwards.
			var needClose = false;
			if (connection.State != System.Data.ConnectionState.Open)
			{
				// OpenAsync is not given the cancellation token, so opening is not cut short by
				// it; only execution and reading are.
				await connection.OpenAsync().ConfigureAwait(false);
				needClose = true;
			}
			try
			{
				// The command is declared with using inside the try, so it is disposed at the end
				// of that block, before the finally closes the connection.
				using var cmd = connection.CreateCommand();
				cmd.CommandType = System.Data.CommandType.StoredProcedure;
				cmd.CommandText = "shared.user_aliases_delete";

				var prm_user_id = cmd.CreateParameter();
				prm_user_id.ParameterName = "prm_user_id";
				prm_user_id.Direction = System.Data.ParameterDirection.Input;
				prm_user_id.DbType = System.Data.DbType.Int32;
				// A null id is sent as DBNull with Size -1, so the procedure receives SQL NULL for
				// that argument instead of the parameter being left without a value.
				if (prmUserId != null)
					prm_user_id.Value = prmUserId;
				else
				{
					prm_user_id.Size = -1;
					prm_user_id.Value = System.DBNull.Value;
				}
				cmd.Parameters.Add(prm_user_id);

				var prm_alias = cmd.CreateParameter();
				prm_alias.ParameterName = "prm_alias";
				prm_alias.Direction = System.Data.ParameterDirection.Input;
				prm_alias.DbType = System.Data.DbType.String;
				// Citext is PostgreSQL's case-insensitive text type, so comparisons the procedure
				// makes against this value ignore case, for example "Admin" equals "admin".
				prm_alias.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
				if (prmAlias != null)
					prm_alias.Value = prmAlias;
				else
				{
					prm_alias.Size = -1;
					prm_alias.Value = System.DBNull.Value;
				}
				cmd.Parameters.Add(prm_alias);

				// The unnamed return-value parameter takes its direction from the base's
				// ReturnValueParameterDirection; after execution its Value carries what the
				// procedure returned.
				var returnValueParameter = cmd.CreateParameter();
				returnValueParameter.Direction = ReturnValueParameterDirection;
				returnValueParameter.DbType = System.Data.DbType.Int32;
				returnValueParameter.Size = -1;
				cmd.Parameters.Add(returnValueParameter);

				// Prepare is called only after every parameter has been added, since their types
				// are part of what gets prepared.
				cmd.Prepare();
				await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

				// The cast to int throws InvalidCastException if the procedure returns a value not
				// boxed as Int32, such as a bigint boxed as long.
				if (!(returnValueParameter.Value is System.DBNull))
				{
					__result = ((int)returnValueParameter.Value);
				}
			}
			finally
			{
				// Only a connection opened above is closed, and this runs even when execution
				// throws or the token cancels.
				if (needClose)
					connection.Close();
			}


			return __result;
		}

		/// <summary>
		/// Without a token, the call is bounded by a source that cancels itself after
		/// GetCommandTimeout; the await sits inside the using scope, so the source is disposed only
		/// after the delegated call has finished.
		/// </summary>
		public async System.Threading.Tasks.Task<int> UserAliasesInsertOrUpdateAsync(int? prmUserId, string prmAlias)
		{
			using var cancellationTokenSource = new System.Threading.CancellationTokenSource(GetCommandTimeout());
			return await UserAliasesInsertOrUpdateAsync(prmUserId, prmAlias, cancellationTokenSource.Token).ConfigureAwait(false);
		}
		/// <summary>
		/// Same flow as UserAliasesDeleteAsync but against shared.user_aliases_insert_or_update;
		/// the integer result is again 0 when the procedure returns NULL.
		/// </summary>
		public async System.Threading.Tasks.Task<int> UserAliasesInsertOrUpdateAsync(int? prmUserId, string prmAlias, System.Threading.CancellationToken cancellationToken)
		{
			int __result = default;

			var conn = Database.GetDbConnection();
			if (!(conn is Npgsql.NpgsqlConnection connection))
				throw new System.NotSupportedException("Unsupported database connection type.");
			var needClose = false;
			if (connection.State != System.Data.ConnectionState.Open)
			{
				await connection.OpenAsync().ConfigureAwait(false);
				needClose = true;
			}
			try
			{
				using var cmd = connection.CreateCommand();
				cmd.CommandType = System.Data.CommandType.StoredProcedure;
				cmd.CommandText = "shared.user_aliases_insert_or_update";

				var prm_user_id = cmd.CreateParameter();
				prm_user_id.ParameterName = "prm_user_id";
				prm_user_id.Direction = System.Data.ParameterDirection.Input;
				prm_user_id.DbType = System.Data.DbType.Int32;
				if (prmUserId != null)
					prm_user_id.Value = prmUserId;
				else
				{
					prm_user_id.Size = -1;
					prm_user_id.Value = System.DBNull.Value;
				}
				cmd.Parameters.Add(prm_user_id);

				var prm_alias = cmd.CreateParameter();
				prm_alias.ParameterName = "prm_alias";
				prm_alias.Direction = System.Data.ParameterDirection.Input;
				prm_alias.DbType = System.Data.DbType.String;
				prm_alias.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
				if (prmAlias != null)
					prm_alias.Value = prmAlias;
				else
				{
					prm_alias.Size = -1;
					prm_alias.Value = System.DBNull.Value;
				}
				cmd.Parameters.Add(prm_alias);

				var returnValueParameter = cmd.CreateParameter();
				returnValueParameter.Direction = ReturnValueParameterDirection;
				returnValueParameter.DbType = System.Data.DbType.Int32;
				returnValueParameter.Size = -1;
				cmd.Parameters.Add(returnValueParameter);

				cmd.Prepare();
				await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

				if (!(returnValueParameter.Value is System.DBNull))
				{
					__result = ((int)returnValueParameter.Value);
				}
			}
			finally
			{
				if (needClose)
					connection.Close();
			}


			return __result;
		}

		/// <summary>
		/// Delegates to the token overload with a timeout-bounded token, disposing the source once
		/// that call completes.
		/// </summary>
		public async System.Threading.Tasks.Task<System.Linq.IQueryable<UserSessionData>> UsersAuthenticateCertificateAsync(string prmCertSubjectName, string prmCertIssuer, string prmCertPublicKey, string prmCertThumbprint, int? prmProductId, string prmIpAddress, System.DateTime? prmExpiration)
		{
			using var cancellationTokenSource = new System.Threading.CancellationTokenSource(GetCommandTimeout());
			return await UsersAuthenticateCertificateAsync(prmCertSubjectName, prmCertIssuer, prmCertPublicKey, prmCertThumbprint, prmProductId, prmIpAddress, prmExpiration, cancellationTokenSource.Token).ConfigureAwait(false);
		}
		/// <summary>
		/// Passes the certificate's subject name, issuer, public key and thumbprint plus product,
		/// IP address and expiration to shared.users_select_authenticate_certificate and maps each
		/// returned row to a UserSessionData.
		/// </summary>
		public async System.Threading.Tasks.Task<System.Linq.IQueryable<UserSessionData>> UsersAuthenticateCertificateAsync(string prmCertSubjectName, string prmCertIssuer, string prmCertPublicKey, string prmCertThumbprint, int? prmProductId, string prmIpAddress, System.DateTime? prmExpiration, System.Threading.CancellationToken cancellationToken)
		{
			// Rows are gathered into a list so the reader and connection can be released before
			// returning; the IQueryable built over it runs any further query in memory, not in the
			// database.
			var __result = new System.Collections.Generic.List<UserSessionData>();

			var conn = Database.GetDbConnection();
			if (!(conn is Npgsql.NpgsqlConnection connection))
				throw new System.NotSupportedException("Unsupported database connection type.");
			var needClose = false;
			if (connection.State != System.Data.ConnectionState.Open)
			{
				await connection.OpenAsync().ConfigureAwait(false);
				needClose = true;
			}
			try
			{
				using var cmd = connection.CreateCommand();
				cmd.CommandType = System.Data.CommandType.StoredProcedure;
				cmd.CommandText = "shared.users_select_authenticate_certificate";

				var prm_cert_subject_name = cmd.CreateParameter();
				prm_cert_subject_name.ParameterName = "prm_cert_subject_name";
				prm_cert_subject_name.Direction = System.Data.ParameterDirection.Input;
				prm_cert_subject_name.DbType = System.Data.DbType.String;
				prm_cert_subject_name.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
				if (prmCertSubjectName != null)
					prm_cert_subject_name.Value = prmCertSubjectName;
				else
				{
					// Every null argument, string or not, is sent as DBNull with Size -1, so the
					// procedure sees NULL for whichever certificate fields the caller leaves out.
					prm_cert_subject_name.Size = -1;
					prm_cert_subject_name.Value = System.DBNull.Value;
				}
				cmd.Parameters.Add(prm_cert_subject_name);

				var prm_cert_issuer = cmd.CreateParameter();
				prm_cert_issuer.ParameterName = "prm_cert_issuer";
				prm_cert_issuer.Direction = System.Data.ParameterDirection.Input;
				prm_cert_issuer.DbType = System.Data.DbType.String;
				prm_cert_issuer.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
				if (prmCertIssuer != null)
					prm_cert_issuer.Value = prmCertIssuer;
				else
				{
					prm_cert_issuer.Size = -1;
					prm_cert_issuer.Value = System.DBNull.Value;
				}
				cmd.Parameters.Add(prm_cert_issuer);

				var prm_cert_public_key = cmd.CreateParameter();
				prm_cert_public_key.ParameterName = "prm_cert_public_key";
				prm_cert_public_key.Direction = System.Data.ParameterDirection.Input;
				prm_cert_public_key.DbType = System.Data.DbType.String;
				prm_cert_public_key.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
				if (prmCertPublicKey != null)
					prm_cert_public_key.Value = prmCertPublicKey;
				else
				{
					prm_cert_public_key.Size = -1;
					prm_cert_public_key.Value = System.DBNull.Value;
				}
				cmd.Parameters.Add(prm_cert_public_key);

				var prm_cert_thumbprint = cmd.CreateParameter();
				prm_cert_thumbprint.ParameterName = "prm_cert_thumbprint";
				prm_cert_thumbprint.Direction = System.Data.ParameterDirection.Input;
				prm_cert_thumbprint.DbType = System.Data.DbType.String;
				prm_cert_thumbprint.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
				if (prmCertThumbprint != null)
					prm_cert_thumbprint.Value = prmCertThumbprint;
				else
				{
					prm_cert_thumbprint.Size = -1;
					prm_cert_thumbprint.Value = System.DBNull.Value;
				}
				cmd.Parameters.Add(prm_cert_thumbprint);

				var prm_product_id = cmd.CreateParameter();
				prm_product_id.ParameterName = "prm_product_id";
				prm_product_id.Direction = System.Data.ParameterDirection.Input;
				prm_product_id.DbType = System.Data.DbType.Int32;
				if (prmProductId != null)
					prm_product_id.Value = prmProductId;
				else
				{
					prm_product_id.Size = -1;
					prm_product_id.Value = System.DBNull.Value;
				}
				cmd.Parameters.Add(prm_product_id);

				var prm_ip_address = cmd.CreateParameter();
				prm_ip_address.ParameterName = "prm_ip_address";
				prm_ip_address.Direction = System.Data.ParameterDirection.Input;
				prm_ip_address.DbType = System.Data.DbType.String;
				prm_ip_address.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
				if (prmIpAddress != null)
					prm_ip_address.Value = prmIpAddress;
				else
				{
					prm_ip_address.Size = -1;
					prm_ip_address.Value = System.DBNull.Value;
				}
				cmd.Parameters.Add(prm_ip_address);

				var prm_expiration = cmd.CreateParameter();
				prm_expiration.ParameterName = "prm_expiration";
				prm_expiration.Direction = System.Data.ParameterDirection.Input;
				prm_expiration.DbType = System.Data.DbType.DateTime;
				if (prmExpiration != null)
					prm_expiration.Value = prmExpiration;
				else
				{
					prm_expiration.Size = -1;
					prm_expiration.Value = System.DBNull.Value;
				}
				cmd.Parameters.Add(prm_expiration);


				cmd.Prepare();
				// The reader is declared with using inside the try, so it is disposed before the
				// finally closes the connection.
				using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
				// Each ReadAsync observes the token, so a timeout can stop the loop midway; the
				// partly filled list is then dropped along with the exception.
				while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
				{
					var item = new UserSessionData();
					// Columns are looked up by name with GetOrdinal, so their order in the
					// procedure's result does not matter, but a missing column name throws
					// IndexOutOfRangeException.
					item.UserID = (int)reader.GetValue(reader.GetOrdinal("user_id"));
					item.UserName = reader.IsDBNull(reader.GetOrdinal("user_name")) ? null : (string)reader.GetValue(reader.GetOrdinal("user_name"));
					// session_id, expiration, the boolean columns and product_id are cast directly
					// like user_id, so a NULL in any of them throws InvalidCastException, while
					// user_name, last_password_changed_date, session_scope and limited_use_id map
					// NULL to null.
					item.SessionID = (System.Guid)reader.GetValue(reader.GetOrdinal("session_id"));
					// The value is stored in ExpirationUtc as read, with no time-zone conversion
					// applied here.
					item.ExpirationUtc = (System.DateTime)reader.GetValue(reader.GetOrdinal("expiration"));
					var __vLastPasswordChangedDate = reader.GetValue(reader.GetOrdinal("last_password_changed_date"));
					item.LastPasswordChangedDate = __vLastPasswordChangedDate is System.DBNull ? null : (System.DateTime?)__vLastPasswordChangedDate;
					item.NonHumanAccount = (bool)reader.GetValue(reader.GetOrdinal("non_human_account"));
					item.ProductID = (int)reader.GetValue(reader.GetOrdinal("product_id"));
					item.IsSystem = (bool)reader.GetValue(reader.GetOrdinal("is_system"));
					item.IsLimitedUse = (bool)reader.GetValue(reader.GetOrdinal("is_limited_use"));
					var __vSessionScope = reader.GetValue(reader.GetOrdinal("session_scope"));
					item.SessionScope = __vSessionScope is System.DBNull ? null : (string)__vSessionScope;
					var __vLimitedUseID = reader.GetValue(reader.GetOrdinal("limited_use_id"));
					// limited_use_id has to arrive boxed as a long: unboxing a boxed int to long?
					// throws InvalidCastException.
					item.LimitedUseID = __vLimitedUseID is System.DBNull ? null : (long?)__vLimitedUseID;
					__result.Add(item);
				}
			}
			finally
			{
				if (needClose)
					connection.Close();
			}


			// A procedure that returns two rows yields a two-item queryable, and one that returns
			// no rows yields an empty queryable, never null.
			return __result.AsQueryable();
		}

		public async System.Threading.Tasks.Task<System.Linq.IQueryable<UserSessionData>> UsersAuthenticateCustomAsync(int? prmUserId, int? prmProductId, string prmPassword, string prmIpAddress, System.DateTime? prmExpiration)
		{
			using var cancellationTokenSource = new System.Threading.CancellationTokenSource(GetCommandTimeout());
			return await UsersAuthenticateCustomAsync(prmUserId, prmProductId, prmPassword, prmIpAddress, prmExpiration, cancellationTokenSource.Token).ConfigureAwait(false);
		}
		/// <summary>
		/// Same connection handling and row mapping as the certificate method, but it sends user
		/// id, product id, password, IP address and expiration to
		/// shared.users_select_authenticate_custom.
		/// </summary>
		public async System.Threading.Tasks.Task<System.Linq.IQueryable<UserSessionData>> UsersAuthenticateCustomAsync(int? prmUserId, int? prmProductId, string prmPassword, string prmIpAddress, System.DateTime? prmExpiration, System.Threading.CancellationToken cancellationToken)
		{
			// As in the certificate method, results are buffered so nothing stays bound to the
			// reader or connection after return.
			var __result = new System.Collections.Generic.List<UserSessionData>();

			var conn = Database.GetDbConnection();
			if (!(conn is Npgsql.NpgsqlConnection connection))
				throw new System.NotSupportedException("Unsupported database connection type.");
			var needClose = false;
			if (connection.State != System.Data.ConnectionState.Open)
			{
				await connection.OpenAsync().ConfigureAwait(false);
				needClose = true;
			}
			try
			{
				using var cmd = connection.CreateCommand();
				cmd.CommandType = System.Data.CommandType.StoredProcedure;
				cmd.CommandText = "shared.users_select_authenticate_custom";

				var prm_user_id = cmd.CreateParameter();
				prm_user_id.ParameterName = "prm_user_id";
				prm_user_id.Direction = System.Data.ParameterDirection.Input;
				prm_user_id.DbType = System.Data.DbType.Int32;
				if (prmUserId != null)
					prm_user_id.Value = prmUserId;
				else
				{
					prm_user_id.Size = -1;
					prm_user_id.Value = System.DBNull.Value;
				}
				cmd.Parameters.Add(prm_user_id);

				var prm_product_id = cmd.CreateParameter();
				prm_product_id.ParameterName = "prm_product_id";
				prm_product_id.Direction = System.Data.ParameterDirection.Input;
				prm_product_id.DbType = System.Data.DbType.Int32;
				if (prmProductId != null)
					prm_product_id.Value = prmProductId;
				else
				{
					prm_product_id.Size = -1;
					prm_product_id.Value = System.DBNull.Value;
				}
				cmd.Parameters.Add(prm_product_id);

				var prm_password = cmd.CreateParameter();
				prm_password.ParameterName = "prm_password";
				prm_password.Direction = System.Data.ParameterDirection.Input;
				prm_password.DbType = System.Data.DbType.String;
				prm_password.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
				if (prmPassword != null)
					prm_password.Value = prmPassword;
				else
				{
					prm_password.Size = -1;
					prm_password.Value = System.DBNull.Value;
				}
				cmd.Parameters.Add(prm_password);

				var prm_ip_address = cmd.CreateParameter();
				prm_ip_address.ParameterName = "prm_ip_address";
				prm_ip_address.Direction = System.Data.ParameterDirection.Input;
				prm_ip_address.DbType = System.Data.DbType.String;
				prm_ip_address.NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Citext;
				if (prmIpAddress != null)
					prm_ip_address.Value = prmIpAddress;
				else
				{
					prm_ip_address.Size = -1;
					prm_ip_address.Value = System.DBNull.Value;
				}
				cmd.Parameters.Add(prm_ip_address);

				var prm_expiration = cmd.CreateParameter();
				prm_expiration.ParameterName = "prm_expiration";
				prm_expiration.Direction = System.Data.ParameterDirection.Input;
				prm_expiration.DbType = System.Data.DbType.DateTime;
				if (prmExpiration != null)
					prm_expiration.Value = prmExpiration;
				else
				{
					prm_expiration.Size = -1;
					prm_expiration.Value = System.DBNull.Value;
				}
				cmd.Parameters.Add(prm_expiration);


				// Prepared only once all five inputs are attached, matching the order used in the
				// other methods.
				cmd.Prepare();
				using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
				// The mapping below matches the certificate method column for column, so any
				// change to the returned columns has to be made in both places.
				while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
				{
					var item = new UserSessionData();
					item.UserID = (int)reader.GetValue(reader.GetOrdinal("user_id"));
					item.UserName = reader.IsDBNull(reader.GetOrdinal("user_name")) ? null : (string)reader.GetValue(reader.GetOrdinal("user_name"));
					item.SessionID = (System.Guid)reader.GetValue(reader.GetOrdinal("session_id"));
					item.ExpirationUtc = (System.DateTime)reader.GetValue(reader.GetOrdinal("expiration"));
					var __vLastPasswordChangedDate = reader.GetValue(reader.GetOrdinal("last_password_changed_date"));
					item.LastPasswordChangedDate = __vLastPasswordChangedDate is System.DBNull ? null : (System.DateTime?)__vLastPasswordChangedDate;
					item.NonHumanAccount = (bool)reader.GetValue(reader.GetOrdinal("non_human_account"));
					item.ProductID = (int)reader.GetValue(reader.GetOrdinal("product_id"));
					item.IsSystem = (bool)reader.GetValue(reader.GetOrdinal("is_system"));
					item.IsLimitedUse = (bool)reader.GetValue(reader.GetOrdinal("is_limited_use"));
					var __vSessionScope = reader.GetValue(reader.GetOrdinal("session_scope"));
					item.SessionScope = __vSessionScope is System.DBNull ? null : (string)__vSessionScope;
					var __vLimitedUseID = reader.GetValue(reader.GetOrdinal("limited_use_id"));
					item.LimitedUseID = __vLimitedUseID is System.DBNull ? null : (long?)__vLimitedUseID;
					__result.Add(item);
				}
			}
			finally
			{
				if (needClose)
					connection.Close();
			}


			// Returns an empty queryable when no row is read, and any exception during reading
			// leaves nothing partial for the caller.
			return __result.AsQueryable();
		}

		/// <summary>
		/// Takes a Guid instead of credentials and forwards it, with product id, IP address and
		/// expiration, to the token overload under a token that cancels after GetCommandTimeout.
		/// </summary>
		public async System.Threading.Tasks.Task<System.Linq.IQueryable<UserSessionData>> UsersAuthenticateLimitedUseAsync(System.Guid? prmParameterUid, int? prmProductId, string prmIpAddress, System.DateTime? prmExpirationUtc)
		{
			using var cancellationTokenSource = new System.Threading.CancellationTokenSource(GetCommandTimeout());
			return await UsersAuthenticateLimitedUseAsync(prmParameterUid, prmProductId, prmIpAddress, prmExpirationUtc, cancellationTokenSource.Token).ConfigureAwait(false);
		}
	}
}
#pragma warning restore 1591
