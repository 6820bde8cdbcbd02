using System.Data;
using System.Linq;
using Npgsql;

namespace Meltavex.Data.Npgsql
{
	/// <summary>
	/// PostgreSQL access through Npgsql. Every call opens its own connection; no transaction spans calls.
	/// </summary>
	public class NpgsqlHelper : IDbHelper
	{
		public static int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText, params NpgsqlParameter[] parameters)
		{
			using (var connection = new NpgsqlConnection(connectionString))
			{
				connection.Open();
				using (var command = CreateCommand(connection, commandType, commandText, parameters))
				{
					return command.ExecuteNonQuery();
				}
			}
		}

		public static object ExecuteScalar(string connectionString, CommandType commandType, string commandText, params NpgsqlParameter[] parameters)
		{
			using (var connection = new NpgsqlConnection(connectionString))
			{
				connection.Open();
				using (var command = CreateCommand(connection, commandType, commandText, parameters))
				{
					return command.ExecuteScalar();
				}
			}
		}

		/// <summary>
		/// The reader owns its connection: disposing the reader closes it.
		/// </summary>
		public static NpgsqlDataReader ExecuteReader(string connectionString, CommandType commandType, string commandText, params NpgsqlParameter[] parameters)
		{
			var connection = new NpgsqlConnection(connectionString);
			try
			{
				connection.Open();
				// The command is left to the reader, which stays open after this returns.
				return CreateCommand(connection, commandType, commandText, parameters).ExecuteReader(CommandBehavior.CloseConnection);
			}
			catch
			{
				connection.Dispose();
				throw;
			}
		}

		private static NpgsqlCommand CreateCommand(NpgsqlConnection connection, CommandType commandType, string commandText, NpgsqlParameter[] parameters)
		{
			var command = new NpgsqlCommand(commandText, connection) { CommandType = commandType };
			if (parameters != null)
			{
				command.Parameters.AddRange(parameters);
			}
			return command;
		}

		private static NpgsqlParameter[] ToNpgsqlParameters(IDataParameter[] parameters)
		{
			return parameters?.Cast<NpgsqlParameter>().ToArray();
		}

		IDbConnection IDbHelper.CreateConnection(string connectionString)
		{
			return new NpgsqlConnection(connectionString);
		}

		object IDbHelper.ExecuteScalar(string connectionString, CommandType commandType, string commandText, params IDataParameter[] parameters)
		{
			return ExecuteScalar(connectionString, commandType, commandText, ToNpgsqlParameters(parameters));
		}

		int IDbHelper.ExecuteNonQuery(string connectionString, CommandType commandType, string commandText, params IDataParameter[] parameters)
		{
			return ExecuteNonQuery(connectionString, commandType, commandText, ToNpgsqlParameters(parameters));
		}

		DbStatus IDbHelper.GetDbStatus(string connectionString)
		{
			return new DbStatus
			{
				IsInRecovery = (bool)ExecuteScalar(connectionString, CommandType.Text, "SELECT pg_is_in_recovery()")
			};
		}
	}
}
