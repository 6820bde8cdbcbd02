/*
 * Decides whether a host name or address refers to this machine by comparing it with loopback and
 * with the machine's own IPv4 addresses.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Meltavex.Data.Npgsql
{
	internal class ConnectionStringHelper : IConnectionStringHelper
	{
		/// <summary>
		/// A shared instance consulted by AddSSLModeForNonLocalHost; because it is a settable field
		/// of the interface type, another implementation can be put in its place.
		/// </summary>
		internal static IConnectionStringHelper Current = new ConnectionStringHelper();

		public ConnectionStringHelper()
		{
		}

		public virtual bool IsHostLocalMachine(string host)
		{
			IPAddress hostIP;
			var localMachineIPs = System.Net.Dns.GetHostEntry(string.Empty).AddressList.Where(p => p.AddressFamily == AddressFamily.InterNetwork).ToArray();
			if (IPAddress.TryParse(host, out hostIP))
			{
				return IPAddress.IsLoopback(hostIP) || localMachineIPs.Any(p => p.Equals(hostIP));
			}
			else
			{
				try
				{
					// Names are resolved through DNS on every call, and a name that cannot be
					// resolved counts as not local rather than failing.
					return System.Net.Dns.GetHostEntry(host).AddressList.Where(p => p.AddressFamily == AddressFamily.InterNetwork).ToArray().Any(x => IPAddress.IsLoopback(x) || localMachineIPs.Any(localIP => localIP.Equals(x)));
				}
				catch (SocketException)
				{
					return false;
				}
			}
		}
	}
}
