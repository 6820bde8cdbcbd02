namespace Meltavex.Data
{
	/// <summary>
	/// Address and main port of a database server.
	/// </summary>
	public class HostInfo
	{
		public string IpAddress { get; set; }

		public short Port { get; set; }
	}
}
