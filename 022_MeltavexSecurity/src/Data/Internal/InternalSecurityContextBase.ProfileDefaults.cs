/*
 * Wraps PostgreSQL routines in the shared schema that archive, delete, insert or update and select
 * profile rows and profile default rows. Each method takes the connection Entity Framework Core
 * already holds, builds typed parameters, runs the routine and maps either an integer return value
 * or result rows. The overloads without a token create a timed CancellationTokenSource and forward
 * to the overload that takes one. Every token overload opens the connection only when it was not
 * already open and closes it afterwards only in that case, so a connection the caller opened stays
 * open.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using NpgsqlTypes;

namespace Meltavex.Security.Data.Internal
{
#pragma warning disable CA1515 // Because we're in a SERVER project, this context will not be exposed outside the SERVER project and thus does not require to be public
	public partial class InternalSecurityContextBase : InternalSecurityContextBase<Npgsql.NpgsqlConnection>
#pragma warning restore CA1515 // Because we're in a SERVER project, this context will not be exposed outside the SERVER project and thus does not require to be public
	{
		/// <inheritdoc cref="ProfileArchiveInsertOrUpdateAsync(int?,int?,string,byte[])" />
		public async Task<int> ProfileArchiveInsertOrUpdateAsync(int? prmUserId, int? prmProductId, string? prmPropertyName, byte[]? prmPropertyValuesBinary, CancellationToken cancellationToken)
		{
			// Stays 0 when the routine's return value comes back as DBNull.
			var result = 0;

			var rawConnection = Database.GetDbConnection();
			// The pattern check requires an Npgsql connection because the parameters below set
			// NpgsqlDbType, which only Npgsql parameters have; any other provider gets
			// NotSupportedException before anything runs.
			if (rawConnection is not Npgsql.NpgsqlConnection connection)
				throw new NotSupportedException("Unsupported database connection type.");
			// Records whether this call opened the connection, so the finally block closes only a
			// connection it opened itself.
			var needClose = false;
			if (connection!.State != ConnectionState.Open)
			{
				await connection.OpenAsync().ConfigureAwait(false);
				needClose = true;
			}

			try
			{
				using var cmd = connection.CreateCommand();
				// With CommandType.StoredProcedure, CommandText holds only the routine name;
				// Npgsql builds the call text from it and the parameters.
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.CommandText = @"shared.profile_archive_insert_or_update";
				var p = cmd.CreateParameter();
				p.ParameterName = @"prm_user_id";
				p.Direction = ParameterDirection.Input;
				p.DbType = DbType.Int32;
				// A null argument becomes DBNull.Value so the routine receives SQL NULL; Size -1
				// is set only on that branch.
				if (prmUserId == null)
				{
					p.Size = -1;
					p.Value = DBNull.Value;
				}
				else
					p.Value = prmUserId.Value;
				cmd.Parameters.Add(p);
				var p1 = cmd.CreateParameter();
				p1.ParameterName = @"prm_product_id";
				p1.Direction = ParameterDirection.Input;
				p1.DbType = DbType.Int32;
				if (prmProductId == null)
				{
					p1.Size = -1;
					p1.Value = DBNull.Value;
				}
				else
					p1.Value = prmProductId.Value;
				cmd.Parameters.Add(p1);
				var p2 = cmd.CreateParameter();
				p2.ParameterName = @"prm_property_name";
				p2.Direction = ParameterDirection.Input;
				p2.DbType = DbType.String;
				// Setting NpgsqlDbType after DbType makes the parameter citext, PostgreSQL's
				// case-insensitive text type, so the routine compares property names without
				// regard to case.
				p2.NpgsqlDbType = NpgsqlDbType.Citext;
				if (prmPropertyName == null)
				{
					p2.Size = -1;
					p2.Value = DBNull.Value;
				}
				else
					p2.Value = prmPropertyName;
				cmd.Parameters.Add(p2);
				var p3 = cmd.CreateParameter();
				p3.ParameterName = @"prm_property_values_binary";
				p3.Direction = ParameterDirection.Input;
				// Binary values set only NpgsqlDbType Bytea and no DbType; the byte array is
				// passed as it is.
				p3.NpgsqlDbType = NpgsqlDbType.Bytea;
				if (prmPropertyValuesBinary == null)
				{
					p3.Size = -1;
					p3.Value = DBNull.Value;
				}
				else
					p3.Value = prmPropertyValuesBinary;
				cmd.Parameters.Add(p3);
				var returnValueParameter = cmd.CreateParameter();
				// Takes its direction from ReturnValueParameterDirection on the base context; it
				// has no name and is read back as an Int32 after execution.
				returnValueParameter.Direction = ReturnValueParameterDirection;
				returnValueParameter.DbType = DbType.Int32;
				returnValueParameter.Size = -1;
				cmd.Parameters.Add(returnValueParameter);

				// Prepare runs after every parameter is added, because the parameter types it uses
				// come from the list built above.
				cmd.Prepare();
				await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
				// Casting only after the DBNull check keeps a NULL return from throwing; a
				// non-null value of another type would still fail the int unboxing.
				if (returnValueParameter.Value is not DBNull)
				{
					result = (int)returnValueParameter.Value;
				}
			}
			finally
			{
				// Runs even when execution throws or the token cancels, so a connection opened
				// here is not left open.
				if (needClose)
					connection.Close();
			}

			return result;
		}

		/// <see cref="ProfileDefaultsDeleteAsync(int?,string,string,CancellationToken)" />
		public async Task<int> ProfileDefaultsDeleteAsync(int? prmProductId, string? prmPropertyName, string? prmOptionalkey)
		{
			// The token cancels once GetCommandTimeout elapses; the using disposes the source only
			// after the awaited call finishes.
			using var cancellationTokenSource = new CancellationTokenSource(GetCommandTimeout());
			return await ProfileDefaultsDeleteAsync(prmProductId, prmPropertyName, prmOptionalkey, cancellationTokenSource.Token).ConfigureAwait(false);
		}
		/// <inheritdoc cref="ProfileDefaultsDeleteAsync(int?,string,string)" />
		public async Task<int> ProfileDefaultsDeleteAsync(int? prmProductId, string? prmPropertyName, string? prmOptionalkey, CancellationToken cancellationToken)
		{
			// Same flow as the archive upsert: parameters, Prepare, execute, then read the integer
			// return value.
			var result = 0;

			var rawConnection = Database.GetDbConnection();
			if (rawConnection is not Npgsql.NpgsqlConnection connection)
				throw new NotSupportedException("Unsupported database connection type.");
			var needClose = false;
			if (connection!.State != ConnectionState.Open)
			{
				await connection.OpenAsync().ConfigureAwait(false);
				needClose = true;
			}

			try
			{
				using var cmd = connection.CreateCommand();
				cmd.CommandType = CommandType.StoredProcedure;
				// Deletes default rows matched by product, property name and optional key, each of
				// which may be sent as NULL.
				cmd.CommandText = @"shared.profile_defaults_delete";
				var p = cmd.CreateParameter();
				p.ParameterName = @"prm_product_id";
				p.Direction = ParameterDirection.Input;
				p.DbType = DbType.Int32;
				if (prmProductId == null)
				{
					p.Size = -1;
					p.Value = DBNull.Value;
				}
				else
					p.Value = prmProductId.Value;
				cmd.Parameters.Add(p);
				var p1 = cmd.CreateParameter();
				p1.ParameterName = @"prm_property_name";
				p1.Direction = ParameterDirection.Input;
				p1.DbType = DbType.String;
				p1.NpgsqlDbType = NpgsqlDbType.Citext;
				if (prmPropertyName == null)
				{
					p1.Size = -1;
					p1.Value = DBNull.Value;
				}
				else
					p1.Value = prmPropertyName;
				cmd.Parameters.Add(p1);
				var p2 = cmd.CreateParameter();
				// This routine's argument is named prm_optionalkey, without the underscore that
				// the other default routines use for prm_optional_key.
				p2.ParameterName = @"prm_optionalkey";
				p2.Direction = ParameterDirection.Input;
				p2.DbType = DbType.String;
				p2.NpgsqlDbType = NpgsqlDbType.Citext;
				if (prmOptionalkey == null)
				{
					p2.Size = -1;
					p2.Value = DBNull.Value;
				}
				else
					p2.Value = prmOptionalkey;
				cmd.Parameters.Add(p2);
				var returnValueParameter = cmd.CreateParameter();
				returnValueParameter.Direction = ReturnValueParameterDirection;
				returnValueParameter.DbType = DbType.Int32;
				returnValueParameter.Size = -1;
				// The routine's integer result is the only value returned; no rows are read.
				cmd.Parameters.Add(returnValueParameter);

				cmd.Prepare();
				await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
				if (returnValueParameter.Value is not DBNull)
				{
					result = (int)returnValueParameter.Value;
				}
			}
			finally
			{
				// Closes only a connection opened at the start of this call.
				if (needClose)
					connection.Close();
			}

			return result;
		}

		/// <see cref="ProfileDefaultsInsertOrUpdateAsync(int?,string,string,string,byte[],DateTime?,CancellationToken)" />
		public async Task<int> ProfileDefaultsInsertOrUpdateAsync(int? prmProductId, string? prmPropertyName, string? prmOptionalKey, string? prmPropertyValuesString, byte[]? prmPropertyValuesBinary, DateTime? prmLastUpdatedDate)
		{
			// Same timed-token wrapper as for the delete, forwarding all six values unchanged.
			using var cancellationTokenSource = new CancellationTokenSource(GetCommandTimeout());
			return await ProfileDefaultsInsertOrUpdateAsync(prmProductId, prmPropertyName, prmOptionalKey, prmPropertyValuesString, prmPropertyValuesBinary, prmLastUpdatedDate, cancellationTokenSource.Token).ConfigureAwait(false);
		}
		/// <inheritdoc cref="ProfileDefaultsInsertOrUpdateAsync(int?,string,string,string,byte[],DateTime?)" />
		public async Task<int> ProfileDefaultsInsertOrUpdateAsync(int? prmProductId, string? prmPropertyName, string? prmOptionalKey, string? prmPropertyValuesString, byte[]? prmPropertyValuesBinary, DateTime? prmLastUpdatedDate, CancellationToken cancellationToken)
		{
			// Sends product, name, optional key, string value, binary value and last-updated date,
			// each as NULL when the argument is null.
			var result = 0;

			var rawConnection = Database.GetDbConnection();
			if (rawConnection is not Npgsql.NpgsqlConnection connection)
				throw new NotSupportedException("Unsupported database connection type.");
			var needClose = false;
			if (connection!.State != ConnectionState.Open)
			{
				await connection.OpenAsync().ConfigureAwait(false);
				needClose = true;
			}

			try
			{
				using var cmd = connection.CreateCommand();
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.CommandText = @"shared.profile_defaults_insert_or_update";
				var p = cmd.CreateParameter();
				p.ParameterName = @"prm_product_id";
				p.Direction = ParameterDirection.Input;
				p.DbType = DbType.Int32;
				if (prmProductId == null)
				{
					p.Size = -1;
					p.Value = DBNull.Value;
				}
				else
					p.Value = prmProductId.Value;
				cmd.Parameters.Add(p);
				var p1 = cmd.CreateParameter();
				p1.ParameterName = @"prm_property_name";
				p1.Direction = ParameterDirection.Input;
				p1.DbType = DbType.String;
				p1.NpgsqlDbType = NpgsqlDbType.Citext;
				if (prmPropertyName == null)
				{
					p1.Size = -1;
					p1.Value = DBNull.Value;
				}
				else
					p1.Value = prmPropertyName;
				cmd.Parameters.Add(p1);
				var p2 = cmd.CreateParameter();
				p2.ParameterName = @"prm_optional_key";
				p2.Direction = ParameterDirection.Input;
				p2.DbType = DbType.String;
				p2.NpgsqlDbType = NpgsqlDbType.Citext;
				if (prmOptionalKey == null)
				{
					p2.Size = -1;
					p2.Value = DBNull.Value;
				}
				else
					p2.Value = prmOptionalKey;
				cmd.Parameters.Add(p2);
				var p3 = cmd.CreateParameter();
				p3.ParameterName = @"prm_property_values_string";
				p3.Direction = ParameterDirection.Input;
				p3.DbType = DbType.String;
				// The string value is also sent as citext, not plain text.
				p3.NpgsqlDbType = NpgsqlDbType.Citext;
				if (prmPropertyValuesString == null)
				{
					p3.Size = -1;
					p3.Value = DBNull.Value;
				}
				else
					p3.Value = prmPropertyValuesString;
				cmd.Parameters.Add(p3);
				var p4 = cmd.CreateParameter();
				p4.ParameterName = @"prm_property_values_binary";
				p4.Direction = ParameterDirection.Input;
				// The binary payload goes as bytea, like the archive's binary value.
				p4.NpgsqlDbType = NpgsqlDbType.Bytea;
				if (prmPropertyValuesBinary == null)
				{
					p4.Size = -1;
					p4.Value = DBNull.Value;
				}
				else
					p4.Value = prmPropertyValuesBinary;
				cmd.Parameters.Add(p4);
				var p5 = cmd.CreateParameter();
				p5.ParameterName = @"prm_last_updated_date";
				p5.Direction = ParameterDirection.Input;
				// The date goes as DbType.DateTime; a null date is sent as NULL.
				p5.DbType = DbType.DateTime;
				if (prmLastUpdatedDate == null)
				{
					p5.Size = -1;
					p5.Value = DBNull.Value;
				}
				else
					p5.Value = prmLastUpdatedDate.Value;
				cmd.Parameters.Add(p5);
				var returnValueParameter = cmd.CreateParameter();
				returnValueParameter.Direction = ReturnValueParameterDirection;
				returnValueParameter.DbType = DbType.Int32;
				returnValueParameter.Size = -1;
				cmd.Parameters.Add(returnValueParameter);

				cmd.Prepare();
				await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
				if (returnValueParameter.Value is not DBNull)
				{
					// The integer return value is the method's result; 0 if the routine returned
					// NULL.
					result = (int)returnValueParameter.Value;
				}
			}
			finally
			{
				if (needClose)
					connection.Close();
			}

			return result;
		}

		/// <see cref="ProfileDefaultsSelectByNameAsync(int?,string,string,CancellationToken)" />
		public async Task<IQueryable<ProfileData>> ProfileDefaultsSelectByNameAsync(int? prmProductId, string? prmPropertyName, string? prmOptionalKey)
		{
			// Same timed-token wrapper, returning the rows from the token overload.
			using var cancellationTokenSource = new CancellationTokenSource(GetCommandTimeout());
			return await ProfileDefaultsSelectByNameAsync(prmProductId, prmPropertyName, prmOptionalKey, cancellationTokenSource.Token).ConfigureAwait(false);
		}
		/// <inheritdoc cref="ProfileDefaultsSelectByNameAsync(int?,string,string)" />
		public async Task<IQueryable<ProfileData>> ProfileDefaultsSelectByNameAsync(int? prmProductId, string? prmPropertyName, string? prmOptionalKey, CancellationToken cancellationToken)
		{
			// Rows are collected here and returned in memory once the reader is done.
			var results = new List<ProfileData>();

			var rawConnection = Database.GetDbConnection();
			if (rawConnection is not Npgsql.NpgsqlConnection connection)
				throw new NotSupportedException("Unsupported database connection type.");
			var needClose = false;
			if (connection!.State != ConnectionState.Open)
			{
				await connection.OpenAsync().ConfigureAwait(false);
				needClose = true;
			}

			try
			{
				using var cmd = connection.CreateCommand();
				cmd.CommandType = CommandType.StoredProcedure;
				// Returns the default rows for one product, property name and optional key.
				cmd.CommandText = @"shared.profile_default_select_by_name";
				var p = cmd.CreateParameter();
				p.ParameterName = @"prm_product_id";
				p.Direction = ParameterDirection.Input;
				p.DbType = DbType.Int32;
				if (prmProductId == null)
				{
					p.Size = -1;
					p.Value = DBNull.Value;
				}
				else
					p.Value = prmProductId.Value;
				cmd.Parameters.Add(p);
				var p1 = cmd.CreateParameter();
				p1.ParameterName = @"prm_property_name";
				p1.Direction = ParameterDirection.Input;
				p1.DbType = DbType.String;
				p1.NpgsqlDbType = NpgsqlDbType.Citext;
				if (prmPropertyName == null)
				{
					p1.Size = -1;
					p1.Value = DBNull.Value;
				}
				else
					p1.Value = prmPropertyName;
				cmd.Parameters.Add(p1);
				var p2 = cmd.CreateParameter();
				p2.ParameterName = @"prm_optional_key";
				p2.Direction = ParameterDirection.Input;
				p2.DbType = DbType.String;
				p2.NpgsqlDbType = NpgsqlDbType.Citext;
				if (prmOptionalKey == null)
				{
					p2.Size = -1;
					p2.Value = DBNull.Value;
				}
				else
					p2.Value = prmOptionalKey;
				cmd.Parameters.Add(p2);

				cmd.Prepare();
				// The reader is declared inside try, so it is disposed at the end of that block,
				// before finally closes the connection.
				using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
				// Each ReadAsync takes the same token, so cancellation can stop the loop between
				// rows.
				while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
				{
					var result = new ProfileData();
					// user_id and product_id are unboxed straight to int; a NULL in either column
					// throws InvalidCastException instead of mapping to a default.
					result.UserID = (int)reader.GetValue(reader.GetOrdinal("user_id"));
					result.ProductID = (int)reader.GetValue(reader.GetOrdinal("product_id"));
					// A NULL property_name becomes null, and the null-forgiving operator lets it
					// into a property typed as non-nullable.
					result.PropertyName = (reader.IsDBNull(reader.GetOrdinal("property_name")) ? null : (string)reader.GetValue(reader.GetOrdinal("property_name")))!;
					// The value is fetched once and tested for DBNull, so a NULL string or binary
					// column maps to null without a second lookup.
					var p0 = reader.GetValue(reader.GetOrdinal("property_values_string"));
					result.PropertyValuesString = p0 is DBNull ? null : (string)p0;
					var p1_ = reader.GetValue(reader.GetOrdinal("property_values_binary"));
					result.PropertyValuesBinary = p1_ is DBNull ? null : (byte[])p1_;
					// last_updated_date is unboxed to DateTime, so a NULL in this column throws.
					result.LastUpdatedDate = (DateTime)reader.GetValue(reader.GetOrdinal("last_updated_date"));
					results.Add(result);
				}
			}
			finally
			{
				if (needClose)
					connection.Close();
			}

			// AsQueryable wraps the finished list, so later LINQ operators run in memory, not in
			// the database.
			return results.AsQueryable();
		}

		/// <see cref="ProfileDefaultsSelectByProductIDAsync(int?,string,CancellationToken)" />
		public async Task<IQueryable<ProfileData>> ProfileDefaultsSelectByProductIDAsync(int? prmProductId, string? prmOptionalKey)
		{
			// Same timed-token wrapper for selecting defaults by product.
			using var cancellationTokenSource = new CancellationTokenSource(GetCommandTimeout());
			return await ProfileDefaultsSelectByProductIDAsync(prmProductId, prmOptionalKey, cancellationTokenSource.Token).ConfigureAwait(false);
		}
		/// <inheritdoc cref="ProfileDefaultsSelectByProductIDAsync(int?,string)" />
		public async Task<IQueryable<ProfileData>> ProfileDefaultsSelectByProductIDAsync(int? prmProductId, string? prmOptionalKey, CancellationToken cancellationToken)
		{
			// Same reading and mapping as the by-name select, but filtered only by product and
			// optional key.
			var results = new List<ProfileData>();

			var rawConnection = Database.GetDbConnection();
			if (rawConnection is not Npgsql.NpgsqlConnection connection)
				throw new NotSupportedException("Unsupported database connection type.");
			var needClose = false;
			if (connection!.State != ConnectionState.Open)
			{
				await connection.OpenAsync().ConfigureAwait(false);
				needClose = true;
			}

			try
			{
				using var cmd = connection.CreateCommand();
				cmd.CommandType = CommandType.StoredProcedure;
				// Leaves out the property name, so it can return several default rows for one
				// product.
				cmd.CommandText = @"shared.profile_default_select_by_product_id";
				var p = cmd.CreateParameter();
				p.ParameterName = @"prm_product_id";
				p.Direction = ParameterDirection.Input;
				p.DbType = DbType.Int32;
				if (prmProductId == null)
				{
					p.Size = -1;
					p.Value = DBNull.Value;
				}
				else
					p.Value = prmProductId.Value;
				cmd.Parameters.Add(p);
				var p1 = cmd.CreateParameter();
				p1.ParameterName = @"prm_optional_key";
				p1.Direction = ParameterDirection.Input;
				p1.DbType = DbType.String;
				p1.NpgsqlDbType = NpgsqlDbType.Citext;
				if (prmOptionalKey == null)
				{
					p1.Size = -1;
					p1.Value = DBNull.Value;
				}
				else
					p1.Value = prmOptionalKey;
				cmd.Parameters.Add(p1);

				cmd.Prepare();
				// The reader is disposed when the try block ends, before the connection closes.
				using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
				while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
				{
					var result = new ProfileData();
					// Same column mapping as the by-name select; a NULL in user_id, product_id or
					// last_updated_date throws on the cast.
					result.UserID = (int)reader.GetValue(reader.GetOrdinal("user_id"));
					result.ProductID = (int)reader.GetValue(reader.GetOrdinal("product_id"));
					result.PropertyName = (reader.IsDBNull(reader.GetOrdinal("property_name")) ? null : (string)reader.GetValue(reader.GetOrdinal("property_name")))!;
					var p0 = reader.GetValue(reader.GetOrdinal("property_values_string"));
					result.PropertyValuesString = p0 is DBNull ? null : (string)p0;
					var p1_ = reader.GetValue(reader.GetOrdinal("property_values_binary"));
					result.PropertyValuesBinary = p1_ is DBNull ? null : (byte[])p1_;
					result.LastUpdatedDate = (DateTime)reader.GetValue(reader.GetOrdinal("last_updated_date"));
					results.Add(result);
				}
			}
			finally
			{
				// Closes only a connection that this call opened.
				if (needClose)
					connection.Close();
			}

			// An empty result gives an empty queryable, not null.
			return results.AsQueryable();
		}

		/// <see cref="ProfileDeleteAsync(int?,int?,string,CancellationToken)" />
		public async Task<int> ProfileDeleteAsync(int? prmUserId, int? prmProductId, string? prmPropertyName)
		{
			// Timed-token wrapper for deleting one user's profile property for a product.
			using var cancellationTokenSource = new CancellationTokenSource(GetCommandTimeout());
			return await ProfileDeleteAsync(prmUserId, prmProductId, prmPropertyName, cancellationTokenSource.Token).ConfigureAwait(false);
		}
	}
}
