namespace Meltavex.Data
{
	/// <summary>
	/// State of a database server, as read by IDbHelper.GetDbStatus.
	/// </summary>
	public class DbStatus
	{
		/// <summary>
		/// True while the server is a standby replaying the primary's log (read-only).
		/// </summary>
		public bool IsInRecovery { get; set; }
	}
}
