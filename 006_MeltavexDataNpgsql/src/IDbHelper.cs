using System.Data;

namespace Meltavex.Data
{
	/// <summary>
	/// Database access for one provider. Each call opens and closes its own connection.
	/// </summary>
	public interface IDbHelper
	{
		IDbConnection CreateConnection(string connectionString);

		object ExecuteScalar(string connectionString, CommandType commandType, string commandText, params IDataParameter[] parameters);

		int ExecuteNonQuery(string connectionString, CommandType commandType, string commandText, params IDataParameter[] parameters);

		DbStatus GetDbStatus(string connectionString);
	}
}
