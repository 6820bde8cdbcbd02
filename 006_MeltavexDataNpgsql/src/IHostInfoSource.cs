namespace Meltavex.Data
{
	/// <summary>
	/// Tells where the database server is now; GetCurrent returns null while no server is known.
	/// </summary>
	public interface IHostInfoSource
	{
		HostInfo GetCurrent();
	}
}
