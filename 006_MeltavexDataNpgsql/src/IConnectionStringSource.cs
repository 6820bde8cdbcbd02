namespace Meltavex.Data
{
	/// <summary>
	/// Supplies the connection strings of the main database and of the local database beside it.
	/// </summary>
	public interface IConnectionStringSource
	{
		/// <summary>
		/// Returns the local database's string when local is true, else the main database's.
		/// </summary>
		string GetConnectionString(bool local);
	}
}
