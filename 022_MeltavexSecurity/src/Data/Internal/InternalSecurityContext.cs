/*
 * Runs hand-built Npgsql commands against PostgreSQL over the connection that this Entity
 * Framework context owns. They cover inserting session roles, upserting a product, reading medical
 * group restrictions, finding users by name and four session-authentication routines. Each
 * operation is a pair of methods: the overload without a token makes a CancellationTokenSource
 * from GetCommandTimeout and forwards to the overload that takes a token, which does the work.
 * That worker gets the context's DbConnection and requires it to be an NpgsqlConnection. It opens
 * the connection only if it is closed, binds typed parameters, executes, maps the rows, and in a
 * finally block closes the connection only when it opened it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Meltavex.Data;
using Npgsql;
using NpgsqlTypes;

namespace Meltavex.Security.Data.Internal
{
	/// <summary>
	/// Every method here shares the one connection returned by Database.GetDbConnection, so calls
	/// on one instance run one at a time. If two overlapped, the call that opened the connection
	/// could close it while the other is still using it.
	/// </summary>
	public class InternalSecurityContext : InternalSecurityContextBase
	{
		/// <summary>
		/// Static, so one value is read by every instance in the process. When it is null or empty
		/// the default connection string source is used instead. The value is read only in the
		/// constructor, so changing it affects contexts created afterwards and not ones that
		/// already exist.
		/// </summary>
		public static string? SecurityConnectionString;
		
		/// <summary>
		/// Forwards true to the bool constructor, so both constructors choose the connection string
		/// the same way.
		/// </summary>
		public InternalSecurityContext() : this(true)
		{
		}
		
		/// <summary>
		/// Chooses the connection string once, at construction. A non-empty
		/// SecurityConnectionString wins; otherwise
		/// DbHelper.DefaultConnectionStringSource.GetConnectionString(false) supplies it. For
		/// example, if SecurityConnectionString is set to "" the default source is still used,
		/// because IsNullOrEmpty treats empty like null.
		/// </summary>
		public InternalSecurityContext(bool allowWrites) : base(String.IsNullOrEmpty(SecurityConnectionString) ? DbHelper.DefaultConnectionStringSource.GetConnectionString(false) : SecurityConnectionString)
		{
		}
		

		/// <summary>
		/// Bounds the insert by the value from GetCommandTimeout: the token source cancels itself
		/// when that delay passes. The using block disposes the source once the awaited insert
		/// completes or throws.
		/// </summary>
		public async Task ActiveSessionRolesInsertAsync(Guid prmSessionId, int[] prmRoleIds)
		{
			var timeout = GetCommandTimeout();
			using (CancellationTokenSource cts = new CancellationTokenSource(timeout))
			{
				// The token source has to outlive the awaited call, so the await sits inside the
				// using block. ConfigureAwait(false) resumes without the captured synchronization
				// context.
				await ActiveSessionRolesInsertAsync(prmSessionId, prmRoleIds, cts.Token).ConfigureAwait(false);
			}
		}


		/// <summary>
		/// Inserts one shared.active_session_roles row per element of prmRoleIds, each paired with
		/// prmSessionId. For example, prmRoleIds = {3, 7} writes (session, 3) and (session, 7). An
		/// empty array gives UNNEST no rows, so nothing is inserted and no error is raised.
		/// </summary>
		public async Task ActiveSessionRolesInsertAsync(Guid prmSessionId, int[] prmRoleIds, CancellationToken cancellationToken)
		{
			// The connection belongs to the context, not to this method, which is why it is closed
			// at most and never disposed here.
			var conn = this.Database.GetDbConnection();
			var connection = conn as NpgsqlConnection;
			// The code depends on NpgsqlCommand and NpgsqlDbType, so any other provider's
			// connection fails here with NotSupportedException before anything is opened.
			if (connection == null)
			{
				throw new NotSupportedException("Unsupported database connection type.");
			}
			// Records whether this call opened the connection, so the finally block can restore
			// the state it found. A connection that was already open, for example one the caller
			// opened, stays open after the call.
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
					// UNNEST expands the integer array into one row per element, and the SELECT
					// pairs each row with the same session id. Duplicate ids in the array are sent
					// as duplicate rows.
					cmd.CommandText = @"INSERT INTO shared.active_session_roles (session_id, role_id)
						SELECT :prm_session_id, UNNEST(:prm_role_ids);";
					cmd.CommandType = System.Data.CommandType.Text;
					
										
					// The session id is bound as a Guid, which Npgsql sends as a PostgreSQL uuid.
					NpgsqlParameter prm_session_idParam = cmd.CreateParameter();
					prm_session_idParam.ParameterName = "prm_session_id";
					prm_session_idParam.Direction = System.Data.ParameterDirection.Input;
					prm_session_idParam.DbType = System.Data.DbType.Guid;
					prm_session_idParam.Value = prmSessionId;
					cmd.Parameters.Add(prm_session_idParam);
					

										
					// Array combined with Integer tells Npgsql to send a PostgreSQL integer array.
					// The values are boxed into an object[] by Cast<object>().ToArray().
					NpgsqlParameter prm_role_idsParam = cmd.CreateParameter();
					prm_role_idsParam.ParameterName = "prm_role_ids";
					prm_role_idsParam.Direction = System.Data.ParameterDirection.Input;
					prm_role_idsParam.NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Integer;
					// A null prmRoleIds makes Cast throw ArgumentNullException before the command
					// runs. The finally block still closes the connection if this call opened it.
					prm_role_idsParam.Value = prmRoleIds.Cast<object>().ToArray();
					cmd.Parameters.Add(prm_role_idsParam);
					

					
					// Prepare is called only after both parameters are added, because their types
					// are part of the prepared statement. The statement is then executed once,
					// with no result read back.
					cmd.Prepare();
					await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
					return;
				}
			}
			finally
			{
				// Only a connection this call opened is closed, which leaves it closed so the
				// context can reopen it later.
				if (needClose)
				{
					connection.Close();
				}
			}
		}


		/// <summary>
		/// Same timeout wrapper as the other overloads; it passes the upsert's integer result
		/// straight through to the caller.
		/// </summary>
		public async Task<int> ProductsInsertOrUpdateAsync(Int32 prmProductId, string prmProductName, string? prmDescription)
		{
			var timeout = GetCommandTimeout();
			using (CancellationTokenSource cts = new CancellationTokenSource(timeout))
			{
				return await ProductsInsertOrUpdateAsync(prmProductId, prmProductName, prmDescription, cts.Token).ConfigureAwait(false);
			}
		}


		/// <summary>
		/// Calls shared.products_insert_or_update with an id, a name and an optional description.
		/// Returns the routine's integer result, or 0 when that result comes back NULL.
		/// </summary>
		public async Task<int> ProductsInsertOrUpdateAsync(Int32 prmProductId, string prmProductName, string? prmDescription, CancellationToken cancellationToken)
		{
			// Stays 0 unless the routine produces a non-NULL return value.
			int returnValue = 0;
			var conn = this.Database.GetDbConnection();
			var connection = conn as NpgsqlConnection;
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
			
			try
			{
				using (NpgsqlCommand cmd = connection.CreateCommand())
				{
					// With CommandType.StoredProcedure, CommandText holds only the routine name,
					// and Npgsql builds the call from the bound parameters.
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					cmd.CommandText = "shared.products_insert_or_update";
					
										
					NpgsqlParameter prm_product_idParam = cmd.CreateParameter();
					prm_product_idParam.ParameterName = "prm_product_id";
					prm_product_idParam.Direction = System.Data.ParameterDirection.Input;
					prm_product_idParam.DbType = System.Data.DbType.Int32;
					prm_product_idParam.Value = prmProductId;
					cmd.Parameters.Add(prm_product_idParam);
					

										
					// The name is bound with its Npgsql type set to citext, the case-insensitive
					// text type.
					NpgsqlParameter prm_product_nameParam = cmd.CreateParameter();
					prm_product_nameParam.ParameterName = "prm_product_name";
					prm_product_nameParam.Direction = System.Data.ParameterDirection.Input;
					prm_product_nameParam.DbType = System.Data.DbType.String;
					prm_product_nameParam.NpgsqlDbType = NpgsqlDbType.Citext;
					prm_product_nameParam.Value = prmProductName;
					cmd.Parameters.Add(prm_product_nameParam);
					

										
					NpgsqlParameter prm_descriptionParam = cmd.CreateParameter();
					prm_descriptionParam.ParameterName = "prm_description";
					prm_descriptionParam.Direction = System.Data.ParameterDirection.Input;
					prm_descriptionParam.DbType = System.Data.DbType.String;
					prm_descriptionParam.NpgsqlDbType = NpgsqlDbType.Citext;
					// ADO.NET represents SQL NULL with DBNull.Value, so a null description is
					// translated before binding. A non-null one is sent as is.
					if (prmDescription != null)
					{
						prm_descriptionParam.Value = prmDescription;
					}
					else
					{
						prm_descriptionParam.Size = -1;
						prm_descriptionParam.Value = DBNull.Value;
					}
					cmd.Parameters.Add(prm_descriptionParam);
					

										
					// This parameter has no name, and its direction comes from
					// ReturnValueParameterDirection. After execution its Value holds the routine's
					// result.
					NpgsqlParameter returnValueParameter = cmd.CreateParameter();
					returnValueParameter.Direction = ReturnValueParameterDirection;
					returnValueParameter.DbType = System.Data.DbType.Int32;
					returnValueParameter.Size = -1;
					cmd.Parameters.Add(returnValueParameter);
					
					
					// Prepare runs after the return-value parameter is added, so the prepared
					// statement covers all four parameters.
					cmd.Prepare();
					await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
					// The DBNull test guards the unboxing cast. For example, a NULL result leaves
					// returnValue at 0, while a boxed Int32 of 42 is unboxed to 42. A boxed value
					// of any other type would make the cast throw InvalidCastException.
					if (!(returnValueParameter.Value is DBNull))
					{
						returnValue = (Int32)returnValueParameter.Value;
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
		/// Wraps the token overload with a token source built from GetCommandTimeout, so a slow
		/// restrictions lookup is cancelled when the timeout passes.
		/// </summary>
		public async Task<MedicalGroupRestrictions?> GetMedicalGroupRestrictionsAsync(Int32 prmUserId, bool prmRestrictPeers)
		{
			var timeout = GetCommandTimeout();
			using (CancellationTokenSource cts = new CancellationTokenSource(timeout))
			{
				return await GetMedicalGroupRestrictionsAsync(prmUserId, prmRestrictPeers, cts.Token).ConfigureAwait(false);
			}
		}


		/// <summary>
		/// Reads the medical group restrictions for prmUserId from
		/// shared.get_medical_group_restrictions, passing prmRestrictPeers through. Returns null
		/// when the routine yields no row.
		/// </summary>
		public async Task<MedicalGroupRestrictions?> GetMedicalGroupRestrictionsAsync(Int32 prmUserId, bool prmRestrictPeers, CancellationToken cancellationToken)
		{
			// Stays null unless a row is read, which is how the caller tells that no restrictions
			// record exists.
			MedicalGroupRestrictions? restrictions = null;
			var conn = this.Database.GetDbConnection();
			var connection = conn as NpgsqlConnection;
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
			
			try
			{
				using (NpgsqlCommand cmd = connection.CreateCommand())
				{
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					cmd.CommandText = "shared.get_medical_group_restrictions";
					
										
					NpgsqlParameter prm_user_idParam = cmd.CreateParameter();
					prm_user_idParam.ParameterName = "prm_user_id";
					prm_user_idParam.Direction = System.Data.ParameterDirection.Input;
					prm_user_idParam.DbType = System.Data.DbType.Int32;
					prm_user_idParam.Value = prmUserId;
					cmd.Parameters.Add(prm_user_idParam);
					

										
					NpgsqlParameter prm_restrict_peersParam = cmd.CreateParameter();
					prm_restrict_peersParam.ParameterName = "prm_restrict_peers";
					prm_restrict_peersParam.Direction = System.Data.ParameterDirection.Input;
					prm_restrict_peersParam.DbType = System.Data.DbType.Boolean;
					prm_restrict_peersParam.Value = prmRestrictPeers;
					cmd.Parameters.Add(prm_restrict_peersParam);
					

					
					// CommandBehavior.SingleRow lets the provider stop after the first row. The
					// loop assigns restrictions on each read, so the result is the last row read,
					// and with SingleRow that is the first row.
					using (var reader = await cmd.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken).ConfigureAwait(false))
					{
						while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
						{
							// Columns are read by position 0 to 6, so the routine's column order
							// must match this mapping. Columns 4 and 6 are cast to int[] and
							// column 5 to string[]. The cast throws InvalidCastException if a
							// column comes back NULL (DBNull) or as a different array type.
							restrictions = new MedicalGroupRestrictions()
							{
								UserID = reader.GetInt32(0),
								RestrictFacilities = reader.GetBoolean(1),
								RestrictPatientGroups = reader.GetBoolean(2),
								RestrictPeers = reader.GetBoolean(3),
								Facilities = (int[])reader.GetValue(4),
								PatientGroups = (string[])reader.GetValue(5),
								Peers = (int[])reader.GetValue(6)
							};
						}


						// Returning inside the using blocks disposes the reader and the command
						// before the finally block closes the connection.
						return restrictions;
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


		/// <summary>
		/// Applies the GetCommandTimeout limit to the name search and returns the matching ids
		/// unchanged.
		/// </summary>
		public async Task<Int32[]> UserFindByNameAsync(string first, string last, bool strictNameMatching)
		{
			var timeout = GetCommandTimeout();
			using (CancellationTokenSource cts = new CancellationTokenSource(timeout))
			{
				return await UserFindByNameAsync(first, last, strictNameMatching, cts.Token).ConfigureAwait(false);
			}
		}


		/// <summary>
		/// Returns the ids of users that shared.user_find_by_names yields for the first and last
		/// name, in the order the routine returns them. Returns an empty array when nothing
		/// matches. strictNameMatching is passed through as is, so the routine decides how strict
		/// matching differs.
		/// </summary>
		public async Task<Int32[]> UserFindByNameAsync(string first, string last, bool strictNameMatching, CancellationToken cancellationToken)
		{
			var conn = this.Database.GetDbConnection();
			var connection = conn as NpgsqlConnection;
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
			// A list is used because the row count is unknown until the reader is exhausted.
			// ToArray copies it into the array that is returned.
			var userIDs = new List<Int32>();
			
			try
			{
				using (NpgsqlCommand cmd = connection.CreateCommand())
				{
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					cmd.CommandText = "shared.user_find_by_names";
					
										
					// Both names are bound as citext, with DataTypeName also set to CITEXT. They
					// are assigned as given, without the DBNull.Value conversion used for optional
					// values elsewhere in this class, so callers pass non-null strings.
					NpgsqlParameter prm_first_nameParam = cmd.CreateParameter();
					prm_first_nameParam.ParameterName = "prm_first_name";
					prm_first_nameParam.Direction = System.Data.ParameterDirection.Input;
					prm_first_nameParam.DbType = System.Data.DbType.String;
					prm_first_nameParam.NpgsqlDbType = NpgsqlDbType.Citext;
					prm_first_nameParam.DataTypeName = "CITEXT";
					prm_first_nameParam.Value = first;
					cmd.Parameters.Add(prm_first_nameParam);
					

										
					NpgsqlParameter prm_last_nameParam = cmd.CreateParameter();
					prm_last_nameParam.ParameterName = "prm_last_name";
					prm_last_nameParam.Direction = System.Data.ParameterDirection.Input;
					prm_last_nameParam.DbType = System.Data.DbType.String;
					prm_last_nameParam.NpgsqlDbType = NpgsqlDbType.Citext;
					prm_last_nameParam.DataTypeName = "CITEXT";
					prm_last_nameParam.Value = last;
					cmd.Parameters.Add(prm_last_nameParam);
					

										
					NpgsqlParameter prm_strict_name_matchingParam = cmd.CreateParameter();
					prm_strict_name_matchingParam.ParameterName = "prm_strict_name_matching";
					prm_strict_name_matchingParam.Direction = System.Data.ParameterDirection.Input;
					prm_strict_name_matchingParam.DbType = System.Data.DbType.Boolean;
					prm_strict_name_matchingParam.NpgsqlDbType = NpgsqlDbType.Boolean;
					prm_strict_name_matchingParam.Value = strictNameMatching;
					cmd.Parameters.Add(prm_strict_name_matchingParam);
					

					
					// Without a CommandBehavior every row is read. This differs from the
					// restrictions lookup, which asks for a single row.
					using (var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
					{
						while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
						{
							// Only column 0 is read, as an int; any further columns the routine
							// returns are ignored.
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


		/// <summary>
		/// Applies the timeout to the sid-with-roles authentication. The returned IQueryable is
		/// already fully materialized when the wrapped call completes.
		/// </summary>
		public async Task<IQueryable<UserSessionData>> UsersAuthenticateSidWithRolesAsync(Int32 prm_user_id, Int32 prm_product_id, string prm_sid, string prm_domain, string prm_ip_address, DateTime prm_expiration, bool prm_is_system, Int32[] prm_role_ids)
		{
			var timeout = GetCommandTimeout();
			using (CancellationTokenSource cts = new CancellationTokenSource(timeout))
			{
				return await UsersAuthenticateSidWithRolesAsync(prm_user_id, prm_product_id, prm_sid, prm_domain, prm_ip_address, prm_expiration, prm_is_system, prm_role_ids, cts.Token).ConfigureAwait(false);
			}
		}


		/// <summary>
		/// Runs shared.users_select_authenticate_sid_with_roles and maps every returned row into a
		/// UserSessionData. The result is an IQueryable over an in-memory list.
		/// </summary>
		public async Task<IQueryable<UserSessionData>> UsersAuthenticateSidWithRolesAsync(Int32 prm_user_id, Int32 prm_product_id, string prm_sid, string prm_domain, string prm_ip_address, DateTime prm_expiration, bool prm_is_system, Int32[] prm_role_ids, CancellationToken cancellationToken)
		{
			var conn = this.Database.GetDbConnection();
			var connection = conn as NpgsqlConnection;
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
			// The list is filled completely before the method returns, so the IQueryable handed
			// back needs no open connection. Queries on it run in memory.
			var sessionData = new List<UserSessionData>();
			
			try
			{
				using (NpgsqlCommand cmd = connection.CreateCommand())
				{
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					cmd.CommandText = "shared.users_select_authenticate_sid_with_roles";
					
										
					// These parameters are built with new NpgsqlParameter rather than
					// cmd.CreateParameter and attached together by AddRange below. DataTypeName
					// INTEGER names the PostgreSQL type explicitly.
					NpgsqlParameter prm_user_idParam = new NpgsqlParameter();
					prm_user_idParam.ParameterName = "prm_user_id";
					prm_user_idParam.Direction = System.Data.ParameterDirection.Input;
					prm_user_idParam.DbType = System.Data.DbType.Int32;
					prm_user_idParam.DataTypeName = "INTEGER";
					prm_user_idParam.Value = prm_user_id;
					

										
					NpgsqlParameter prm_product_idParam = new NpgsqlParameter();
					prm_product_idParam.ParameterName = "prm_product_id";
					prm_product_idParam.Direction = System.Data.ParameterDirection.Input;
					prm_product_idParam.DbType = System.Data.DbType.Int32;
					prm_product_idParam.DataTypeName = "INTEGER";
					prm_product_idParam.Value = prm_product_id;
					

										
					NpgsqlParameter prm_sidParam = new NpgsqlParameter();
					prm_sidParam.ParameterName = "prm_sid";
					prm_sidParam.Direction = System.Data.ParameterDirection.Input;
					prm_sidParam.DbType = System.Data.DbType.String;
					prm_sidParam.NpgsqlDbType = NpgsqlDbType.Citext;
					prm_sidParam.DataTypeName = "CITEXT";
					// sid and domain may be null and are then sent as SQL NULL through
					// DBNull.Value. The ip address below is bound without that conversion.
					if (prm_sid != null)
					{
						prm_sidParam.Value = prm_sid;
					}
					else
					{
						prm_sidParam.Size = -1;
						prm_sidParam.Value = DBNull.Value;
					}
					

										
					NpgsqlParameter prm_domainParam = new NpgsqlParameter();
					prm_domainParam.ParameterName = "prm_domain";
					prm_domainParam.Direction = System.Data.ParameterDirection.Input;
					prm_domainParam.DbType = System.Data.DbType.String;
					prm_domainParam.NpgsqlDbType = NpgsqlDbType.Citext;
					prm_domainParam.DataTypeName = "CITEXT";
					if (prm_domain != null)
					{
						prm_domainParam.Value = prm_domain;
					}
					else
					{
						prm_domainParam.Size = -1;
						prm_domainParam.Value = DBNull.Value;
					}
					

										
					NpgsqlParameter prm_ip_addressParam = new NpgsqlParameter();
					prm_ip_addressParam.ParameterName = "prm_ip_address";
					prm_ip_addressParam.Direction = System.Data.ParameterDirection.Input;
					prm_ip_addressParam.DbType = System.Data.DbType.String;
					prm_ip_addressParam.NpgsqlDbType = NpgsqlDbType.Citext;
					prm_ip_addressParam.DataTypeName = "CITEXT";
					prm_ip_addressParam.Value = prm_ip_address;
					

										
					// Expiration is bound with DataTypeName "TIMESTAMP WITHOUT TIME ZONE",
					// matching a timestamp parameter that has no zone.
					NpgsqlParameter prm_expirationParam = new NpgsqlParameter();
					prm_expirationParam.ParameterName = "prm_expiration";
					prm_expirationParam.Direction = System.Data.ParameterDirection.Input;
					prm_expirationParam.DbType = System.Data.DbType.DateTime;
					prm_expirationParam.DataTypeName = "TIMESTAMP WITHOUT TIME ZONE";
					prm_expirationParam.Value = prm_expiration;
					

										
					NpgsqlParameter prm_is_systemParam = new NpgsqlParameter();
					prm_is_systemParam.ParameterName = "prm_is_system";
					prm_is_systemParam.Direction = System.Data.ParameterDirection.Input;
					prm_is_systemParam.DbType = System.Data.DbType.Boolean;
					prm_is_systemParam.NpgsqlDbType = NpgsqlDbType.Boolean;
					prm_is_systemParam.Value = prm_is_system;
					

										
					// Roles are boxed into an object[] and sent as an integer array. A null
					// prm_role_ids throws ArgumentNullException from Cast before execution.
					NpgsqlParameter prm_rolesParam = new NpgsqlParameter();
					prm_rolesParam.ParameterName = "prm_roles";
					prm_rolesParam.Direction = System.Data.ParameterDirection.Input;
					prm_rolesParam.NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Integer;
					prm_rolesParam.Value = prm_role_ids.Cast<object>().ToArray();
					// The AddRange array fixes the order the parameters are added in. A parameter
					// left out of it is never sent, so a new parameter has to be added both in its
					// own block and here.
					cmd.Parameters.AddRange(new[]{prm_user_idParam, prm_product_idParam, prm_sidParam, prm_domainParam, prm_ip_addressParam, prm_expirationParam, prm_is_systemParam, prm_rolesParam});

					
					using (var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
					{
						// Every row becomes one UserSessionData. No row gives an empty list, not
						// null.
						while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
						{
							// Columns 0 to 9 are read by position, and only columns 4 and 9 are
							// checked for NULL. The other typed getters throw on NULL: a NULL in
							// column 4 gives LastPasswordChangedDate = null, while a NULL in
							// column 1 would throw.
							sessionData.Add(new UserSessionData {
								UserID = reader.GetInt32(0),
								UserName = reader.GetString(1),
								SessionID = reader.GetGuid(2),
								ExpirationUtc = reader.GetDateTime(3),
								LastPasswordChangedDate = reader.IsDBNull(4) ? null : reader.GetDateTime(4),
								NonHumanAccount = reader.GetBoolean(5),
								ProductID = reader.GetInt32(6),
								IsSystem = reader.GetBoolean(7),
								IsLimitedUse = reader.GetBoolean(8),
								SessionScope = reader.IsDBNull(9) ? null : reader.GetString(9),
							});
						}


						// AsQueryable wraps the list that has already been read, so the caller can
						// keep composing LINQ operators without touching the database again.
						return sessionData.AsQueryable();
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


		/// <summary>
		/// Wraps the OIDC authentication in the same GetCommandTimeout-based cancellation as the
		/// other wrappers.
		/// </summary>
		public async Task<IQueryable<UserSessionData>> UsersAuthenticateOidcWithRolesAsync(Int32 prm_user_id, Int32 prm_product_id, string prm_oid, string prm_ip_address, DateTime prm_expiration, Int32[] prm_role_ids)
		{
			var timeout = GetCommandTimeout();
			using (CancellationTokenSource cts = new CancellationTokenSource(timeout))
			{
				return await UsersAuthenticateOidcWithRolesAsync(prm_user_id, prm_product_id, prm_oid, prm_ip_address, prm_expiration, prm_role_ids, cts.Token).ConfigureAwait(false);
			}
		}


		/// <summary>
		/// Follows the same steps as the sid variant but calls
		/// shared.users_select_authenticate_oidc. It takes prm_oid instead of a sid and domain, and
		/// sends no is_system flag.
		/// </summary>
		public async Task<IQueryable<UserSessionData>> UsersAuthenticateOidcWithRolesAsync(Int32 prm_user_id, Int32 prm_product_id, string prm_oid, string prm_ip_address, DateTime prm_expiration, Int32[] prm_role_ids, CancellationToken cancellationToken)
		{
			var conn = this.Database.GetDbConnection();
			var connection = conn as NpgsqlConnection;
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
			// Collects every row before the connection is closed, so the returned IQueryable holds
			// only in-memory data.
			var sessionData = new List<UserSessionData>();
			
			try
			{
				using (NpgsqlCommand cmd = connection.CreateCommand())
				{
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					cmd.CommandText = "shared.users_select_authenticate_oidc";
					
										
					NpgsqlParameter prm_user_idParam = new NpgsqlParameter();
					prm_user_idParam.ParameterName = "prm_user_id";
					prm_user_idParam.Direction = System.Data.ParameterDirection.Input;
					prm_user_idParam.DbType = System.Data.DbType.Int32;
					prm_user_idParam.DataTypeName = "INTEGER";
					prm_user_idParam.Value = prm_user_id;
					

										
					NpgsqlParameter prm_product_idParam = new NpgsqlParameter();
					prm_product_idParam.ParameterName = "prm_product_id";
					prm_product_idParam.Direction = System.Data.ParameterDirection.Input;
					prm_product_idParam.DbType = System.Data.DbType.Int32;
					prm_product_idParam.DataTypeName = "INTEGER";
					prm_product_idParam.Value = prm_product_id;
					

										
					NpgsqlParameter prm_oidParam = new NpgsqlParameter();
					prm_oidParam.ParameterName = "prm_oid";
					prm_oidParam.Direction = System.Data.ParameterDirection.Input;
					prm_oidParam.DbType = System.Data.DbType.String;
					prm_oidParam.NpgsqlDbType = NpgsqlDbType.Citext;
					prm_oidParam.DataTypeName = "CITEXT";
					// A null prm_oid is sent as SQL NULL; the ip address that follows is bound as
					// given.
					if (prm_oid != null)
					{
						prm_oidParam.Value = prm_oid;
					}
					else
					{
						prm_oidParam.Size = -1;
						prm_oidParam.Value = DBNull.Value;
					}
					

										
					NpgsqlParameter prm_ip_addressParam = new NpgsqlParameter();
					prm_ip_addressParam.ParameterName = "prm_ip_address";
					prm_ip_addressParam.Direction = System.Data.ParameterDirection.Input;
					prm_ip_addressParam.DbType = System.Data.DbType.String;
					prm_ip_addressParam.NpgsqlDbType = NpgsqlDbType.Citext;
					prm_ip_addressParam.DataTypeName = "CITEXT";
					prm_ip_addressParam.Value = prm_ip_address;
					

										
					// Expiration is bound as timestamp without time zone, the same type the other
					// authentication methods use.
					NpgsqlParameter prm_expirationParam = new NpgsqlParameter();
					prm_expirationParam.ParameterName = "prm_expiration";
					prm_expirationParam.Direction = System.Data.ParameterDirection.Input;
					prm_expirationParam.DbType = System.Data.DbType.DateTime;
					prm_expirationParam.DataTypeName = "TIMESTAMP WITHOUT TIME ZONE";
					prm_expirationParam.Value = prm_expiration;
					

										
					NpgsqlParameter prm_rolesParam = new NpgsqlParameter();
					prm_rolesParam.ParameterName = "prm_roles";
					prm_rolesParam.Direction = System.Data.ParameterDirection.Input;
					prm_rolesParam.NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Integer;
					prm_rolesParam.Value = prm_role_ids.Cast<object>().ToArray();
					// Six parameters are added here, in this order; there is no sid, domain or
					// is_system parameter in this call.
					cmd.Parameters.AddRange(new[]{prm_user_idParam, prm_product_idParam, prm_oidParam, prm_ip_addressParam, prm_expirationParam, prm_rolesParam});

					
					using (var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
					{
						while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
						{
							// The mapping matches the other authentication methods column for
							// column. A change to the routine's result columns has to be made in
							// all four mappings.
							sessionData.Add(new UserSessionData {
								UserID = reader.GetInt32(0),
								UserName = reader.GetString(1),
								SessionID = reader.GetGuid(2),
								ExpirationUtc = reader.GetDateTime(3),
								LastPasswordChangedDate = reader.IsDBNull(4) ? null : reader.GetDateTime(4),
								NonHumanAccount = reader.GetBoolean(5),
								ProductID = reader.GetInt32(6),
								IsSystem = reader.GetBoolean(7),
								IsLimitedUse = reader.GetBoolean(8),
								SessionScope = reader.IsDBNull(9) ? null : reader.GetString(9),
							});
						}


						return sessionData.AsQueryable();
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


		/// <summary>
		/// Applies the GetCommandTimeout cancellation to the sid, roles and medical groups
		/// authentication.
		/// </summary>
		public async Task<IQueryable<UserSessionData>> UsersAuthenticateSidWithRolesAndMedicalGroupsAsync(Int32 prm_user_id, Int32 prm_product_id, string prm_sid, string prm_domain, string prm_ip_address, DateTime prm_expiration, bool prm_is_system, Int32[] prm_role_ids, Int32[] prm_medical_group_ids)
		{
			var timeout = GetCommandTimeout();
			using (CancellationTokenSource cts = new CancellationTokenSource(timeout))
			{
				return await UsersAuthenticateSidWithRolesAndMedicalGroupsAsync(prm_user_id, prm_product_id, prm_sid, prm_domain, prm_ip_address, prm_expiration, prm_is_system, prm_role_ids, prm_medical_group_ids, cts.Token).ConfigureAwait(false);
			}
		}


		/// <summary>
		/// Extends the sid variant with prm_medical_group_ids, sent as a second integer array, and
		/// calls shared.users_select_authenticate_sid_with_roles_and_medical_groups.
		/// </summary>
		public async Task<IQueryable<UserSessionData>> UsersAuthenticateSidWithRolesAndMedicalGroupsAsync(Int32 prm_user_id, Int32 prm_product_id, string prm_sid, string prm_domain, string prm_ip_address, DateTime prm_expiration, bool prm_is_system, Int32[] prm_role_ids, Int32[] prm_medical_group_ids, CancellationToken cancellationToken)
		{
			var conn = this.Database.GetDbConnection();
			var connection = conn as NpgsqlConnection;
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
			var sessionData = new List<UserSessionData>();
			
			try
			{
				using (NpgsqlCommand cmd = connection.CreateCommand())
				{
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					cmd.CommandText = "shared.users_select_authenticate_sid_with_roles_and_medical_groups";
					
										
					NpgsqlParameter prm_user_idParam = new NpgsqlParameter();
					prm_user_idParam.ParameterName = "prm_user_id";
					prm_user_idParam.Direction = System.Data.ParameterDirection.Input;
					prm_user_idParam.DbType = System.Data.DbType.Int32;
					prm_user_idParam.DataTypeName = "INTEGER";
					prm_user_idParam.Value = prm_user_id;
					

										
					NpgsqlParameter prm_product_idParam = new NpgsqlParameter();
					prm_product_idParam.ParameterName = "prm_product_id";
					prm_product_idParam.Direction = System.Data.ParameterDirection.Input;
					prm_product_idParam.DbType = System.Data.DbType.Int32;
					prm_product_idParam.DataTypeName = "INTEGER";
					prm_product_idParam.Value = prm_product_id;
					

										
					NpgsqlParameter prm_sidParam = new NpgsqlParameter();
					prm_sidParam.ParameterName = "prm_sid";
					prm_sidParam.Direction = System.Data.ParameterDirection.Input;
					prm_sidParam.DbType = System.Data.DbType.String;
					prm_sidParam.NpgsqlDbType = NpgsqlDbType.Citext;
					prm_sidParam.DataTypeName = "CITEXT";
					// The same null handling as in the sid-with-roles method: a missing sid or
					// domain reaches the routine as SQL NULL.
					if (prm_sid != null)
					{
						prm_sidParam.Value = prm_sid;
					}
					else
					{
						prm_sidParam.Size = -1;
						prm_sidParam.Value = DBNull.Value;
					}
					

										
					NpgsqlParameter prm_domainParam = new NpgsqlParameter();
					prm_domainParam.ParameterName = "prm_domain";
					prm_domainParam.Direction = System.Data.ParameterDirection.Input;
					prm_domainParam.DbType = System.Data.DbType.String;
					prm_domainParam.NpgsqlDbType = NpgsqlDbType.Citext;
					prm_domainParam.DataTypeName = "CITEXT";
					if (prm_domain != null)
					{
						prm_domainParam.Value = prm_domain;
					}
					else
					{
						prm_domainParam.Size = -1;
						prm_domainParam.Value = DBNull.Value;
					}
					

										
					NpgsqlParameter prm_ip_addressParam = new NpgsqlParameter();
					prm_ip_addressParam.ParameterName = "prm_ip_address";
					prm_ip_addressParam.Direction = System.Data.ParameterDirection.Input;
					prm_ip_addressParam.DbType = System.Data.DbType.String;
					prm_ip_addressParam.NpgsqlDbType = NpgsqlDbType.Citext;
					prm_ip_addressParam.DataTypeName = "CITEXT";
					prm_ip_addressParam.Value = prm_ip_address;
					

										
					NpgsqlParameter prm_expirationParam = new NpgsqlParameter();
					prm_expirationParam.ParameterName = "prm_expiration";
					prm_expirationParam.Direction = System.Data.ParameterDirection.Input;
					prm_expirationParam.DbType = System.Data.DbType.DateTime;
					prm_expirationParam.DataTypeName = "TIMESTAMP WITHOUT TIME ZONE";
					prm_expirationParam.Value = prm_expiration;
					

										
					NpgsqlParameter prm_is_systemParam = new NpgsqlParameter();
					prm_is_systemParam.ParameterName = "prm_is_system";
					prm_is_systemParam.Direction = System.Data.ParameterDirection.Input;
					prm_is_systemParam.DbType = System.Data.DbType.Boolean;
					prm_is_systemParam.NpgsqlDbType = NpgsqlDbType.Boolean;
					prm_is_systemParam.Value = prm_is_system;
					

										
					NpgsqlParameter prm_rolesParam = new NpgsqlParameter();
					prm_rolesParam.ParameterName = "prm_roles";
					prm_rolesParam.Direction = System.Data.ParameterDirection.Input;
					prm_rolesParam.NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Integer;
					prm_rolesParam.Value = prm_role_ids.Cast<object>().ToArray();
					

										
					// Medical group ids are boxed and sent like the role ids. A null array throws
					// ArgumentNullException from Cast, and an empty array sends an empty
					// PostgreSQL array.
					NpgsqlParameter prm_medical_groupsParam = new NpgsqlParameter();
					prm_medical_groupsParam.ParameterName = "prm_medical_groups";
					prm_medical_groupsParam.Direction = System.Data.ParameterDirection.Input;
					prm_medical_groupsParam.NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Integer;
					prm_medical_groupsParam.Value = prm_medical_group_ids.Cast<object>().ToArray();
					// Nine parameters are added in this order: the sid-with-roles set plus the
					// medical groups array at the end.
					cmd.Parameters.AddRange(new[]{prm_user_idParam, prm_product_idParam, prm_sidParam, prm_domainParam, prm_ip_addressParam, prm_expirationParam, prm_is_systemParam, prm_rolesParam, prm_medical_groupsParam});

					
					using (var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
					{
						while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
						{
							// Rows map the same ten columns as the other authentication methods;
							// columns 4 and 9 are the only nullable ones.
							sessionData.Add(new UserSessionData {
								UserID = reader.GetInt32(0),
								UserName = reader.GetString(1),
								SessionID = reader.GetGuid(2),
								ExpirationUtc = reader.GetDateTime(3),
								LastPasswordChangedDate = reader.IsDBNull(4) ? null : reader.GetDateTime(4),
								NonHumanAccount = reader.GetBoolean(5),
								ProductID = reader.GetInt32(6),
								IsSystem = reader.GetBoolean(7),
								IsLimitedUse = reader.GetBoolean(8),
								SessionScope = reader.IsDBNull(9) ? null : reader.GetString(9),
							});
						}


						// Returns the in-memory rows as an IQueryable, empty when the routine
						// yields nothing.
						return sessionData.AsQueryable();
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


		/// <summary>
		/// Wraps the LDAP authentication with a token source built from GetCommandTimeout and
		/// disposes it once the call completes.
		/// </summary>
		public async Task<IQueryable<UserSessionData>> UsersAuthenticateLdapWithRolesAndMedicalGroupsAsync(Int32 prm_user_id, Int32 prm_product_id, string prm_domain, string prm_ip_address, DateTime prm_expiration, bool prm_is_system, Int32[] prm_role_ids, Int32[] prm_medical_group_ids)
		{
			var timeout = GetCommandTimeout();
			using (CancellationTokenSource cts = new CancellationTokenSource(timeout))
			{
				return await UsersAuthenticateLdapWithRolesAndMedicalGroupsAsync(prm_user_id, prm_product_id, prm_domain, prm_ip_address, prm_expiration, prm_is_system, prm_role_ids, prm_medical_group_ids, cts.Token).ConfigureAwait(false);
			}
		}


		/// <summary>
		/// Like the sid-with-medical-groups variant, but without a sid. It sends domain, ip
		/// address, expiration, is_system, roles and medical groups to
		/// shared.users_select_authenticate_ldap_with_roles_and_medical_groups.
		/// </summary>
		public async Task<IQueryable<UserSessionData>> UsersAuthenticateLdapWithRolesAndMedicalGroupsAsync(Int32 prm_user_id, Int32 prm_product_id, string prm_domain, string prm_ip_address, DateTime prm_expiration, bool prm_is_system, Int32[] prm_role_ids, Int32[] prm_medical_group_ids, CancellationToken cancellationToken)
		{
			var conn = this.Database.GetDbConnection();
			var connection = conn as NpgsqlConnection;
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
			var sessionData = new List<UserSessionData>();
			
			try
			{
				using (NpgsqlCommand cmd = connection.CreateCommand())
				{
					cmd.CommandType = System.Data.CommandType.StoredProcedure;
					cmd.CommandText = "shared.users_select_authenticate_ldap_with_roles_and_medical_groups";
					
										
					NpgsqlParameter prm_user_idParam = new NpgsqlParameter();
					prm_user_idParam.ParameterName = "prm_user_id";
					prm_user_idParam.Direction = System.Data.ParameterDirection.Input;
					prm_user_idParam.DbType = System.Data.DbType.Int32;
					prm_user_idParam.DataTypeName = "INTEGER";
					prm_user_idParam.Value = prm_user_id;
					

										
					NpgsqlParameter prm_product_idParam = new NpgsqlParameter();
					prm_product_idParam.ParameterName = "prm_product_id";
					prm_product_idParam.Direction = System.Data.ParameterDirection.Input;
					prm_product_idParam.DbType = System.Data.DbType.Int32;
					prm_product_idParam.DataTypeName = "INTEGER";
					prm_product_idParam.Value = prm_product_id;
					

										
					NpgsqlParameter prm_domainParam = new NpgsqlParameter();
					prm_domainParam.ParameterName = "prm_domain";
					prm_domainParam.Direction = System.Data.ParameterDirection.Input;
					prm_domainParam.DbType = System.Data.DbType.String;
					prm_domainParam.NpgsqlDbType = NpgsqlDbType.Citext;
					prm_domainParam.DataTypeName = "CITEXT";
					// Domain is the only value in this call that is translated to DBNull.Value
					// when null; the ip address is bound as given.
					if (prm_domain != null)
					{
						prm_domainParam.Value = prm_domain;
					}
					else
					{
						prm_domainParam.Size = -1;
						prm_domainParam.Value = DBNull.Value;
					}
					

										
					NpgsqlParameter prm_ip_addressParam = new NpgsqlParameter();
					prm_ip_addressParam.ParameterName = "prm_ip_address";
					prm_ip_addressParam.Direction = System.Data.ParameterDirection.Input;
					prm_ip_addressParam.DbType = System.Data.DbType.String;
					prm_ip_addressParam.NpgsqlDbType = NpgsqlDbType.Citext;
					prm_ip_addressParam.DataTypeName = "CITEXT";
					prm_ip_addressParam.Value = prm_ip_address;
					

										
					NpgsqlParameter prm_expirationParam = new NpgsqlParameter();
					prm_expirationParam.ParameterName = "prm_expiration";
					prm_expirationParam.Direction = System.Data.ParameterDirection.Input;
					prm_expirationParam.DbType = System.Data.DbType.DateTime;
					prm_expirationParam.DataTypeName = "TIMESTAMP WITHOUT TIME ZONE";
					prm_expirationParam.Value = prm_expiration;
					

										
					NpgsqlParameter prm_is_systemParam = new NpgsqlParameter();
					prm_is_systemParam.ParameterName = "prm_is_system";
					prm_is_systemParam.Direction = System.Data.ParameterDirection.Input;
					prm_is_systemParam.DbType = System.Data.DbType.Boolean;
					prm_is_systemParam.NpgsqlDbType = NpgsqlDbType.Boolean;
					prm_is_systemParam.Value = prm_is_system;
					

										
					NpgsqlParameter prm_rolesParam = new NpgsqlParameter();
					prm_rolesParam.ParameterName = "prm_roles";
					prm_rolesParam.Direction = System.Data.ParameterDirection.Input;
					prm_rolesParam.NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Integer;
					prm_rolesParam.Value = prm_role_ids.Cast<object>().ToArray();
					

										
					NpgsqlParameter prm_medical_groupsParam = new NpgsqlParameter();
					prm_medical_groupsParam.ParameterName = "prm_medical_groups";
					prm_medical_groupsParam.Direction = System.Data.ParameterDirection.Input;
					prm_medical_groupsParam.NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Integer;
					prm_medical_groupsParam.Value = prm_medical_group_ids.Cast<object>().ToArray();
					// Eight parameters are added in this order, with no sid entry, so the list
					// must stay in step with the blocks above.
					cmd.Parameters.AddRange(new[]{prm_user_idParam, prm_product_idParam, prm_domainParam, prm_ip_addressParam, prm_expirationParam, prm_is_systemParam, prm_rolesParam, prm_medical_groupsParam});

					
					using (var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
					{
						while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
						{
							// Uses the same positional mapping as the other three authentication
							// methods.
							sessionData.Add(new UserSessionData {
								UserID = reader.GetInt32(0),
								UserName = reader.GetString(1),
								SessionID = reader.GetGuid(2),
								ExpirationUtc = reader.GetDateTime(3),
								LastPasswordChangedDate = reader.IsDBNull(4) ? null : reader.GetDateTime(4),
								NonHumanAccount = reader.GetBoolean(5),
								ProductID = reader.GetInt32(6),
								IsSystem = reader.GetBoolean(7),
								IsLimitedUse = reader.GetBoolean(8),
								SessionScope = reader.IsDBNull(9) ? null : reader.GetString(9),
							});
						}


						// The rows are fully read before this return, so the finally block can
						// close the connection without affecting the returned data.
						return sessionData.AsQueryable();
					}
				}
			}
			finally
			{
				// As in every method here, the connection is closed only when this call opened it,
				// so a caller-opened connection stays open.
				if (needClose)
				{
					connection.Close();
				}
			}
		}


	}
}
