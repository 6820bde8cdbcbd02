/*
 * Keeps a pair of connection strings built from the host that an IHostInfoSource reports: a main
 * one and a local one on the main port plus one. The pair is rebuilt at most once per
 * ExpirationInterval. GetConnectionString checks the expiry and, once it has passed, lets
 * UpdateConnectionString query the host source and rebuild. Three separate locks guard the expiry
 * time, the cached strings and the rebuild itself.
 */
using Npgsql;
using System;
using System.Data.Common;

namespace Meltavex.Data.Npgsql
{
	public class DynamicConnectionStringSource : NpgsqlConnectionStringSourceBase
	{
		/// <summary>
		/// This is static, so changing it alters the refresh period of every instance.
		/// </summary>
		public static TimeSpan ExpirationInterval { get; set; } = TimeSpan.FromSeconds(30);

		private object _keyLocker = new object();

		private readonly IHostInfoSource _hostSource;
		private readonly string _connectionStringOptions;
		private readonly ICertificateSource _certificateSource;

		private HostInfo _lastHostInfo;

		/// <summary>
		/// It starts at construction time, so the first GetConnectionString call always builds the
		/// strings.
		/// </summary>
		private DateTime _expirationUtc = DateTime.UtcNow;
		private object _expirationLocker = new object();

		private string _mainConnectionString;
		private string _localConnectionString;
		private object _connectionStringLocker = new object();

		public DynamicConnectionStringSource(IHostInfoSource hostSource, string connectionStringOptions)
		{
			_hostSource = hostSource;
			_connectionStringOptions = connectionStringOptions.CleanConnectionStringOptions();
		}

		public DynamicConnectionStringSource(IHostInfoSource hostSource, string connectionStringOptions, ICertificateSource certificateSource) : this(hostSource, connectionStringOptions)
		{
			_certificateSource = certificateSource;
		}

		public override string GetConnectionString(bool local)
		{
			DateTime expirationUtc;
			lock (_expirationLocker)
			{
				expirationUtc = _expirationUtc;
			}

			// Several threads can pass this check at once; _keyLocker inside
			// UpdateConnectionString makes their rebuilds run one at a time.
			if (expirationUtc <= DateTime.UtcNow)
			{
				UpdateConnectionString();
			}

			lock (_connectionStringLocker)
			{
				return local ? _localConnectionString : _mainConnectionString;
			}
		}

		private void UpdateConnectionString()
		{
			var hostinfo = _hostSource.GetCurrent();

			lock (_keyLocker)
			{
				// The expiry is not moved forward here, so while the source reports no host, every
				// call asks it again.
				if (hostinfo == null && _lastHostInfo == null)
				{
					return;
				}

				// Only the IP address is compared; a host with the same address just pushes the
				// expiry forward and keeps the cached strings.
				if (hostinfo != null && _lastHostInfo != null && hostinfo.IpAddress == _lastHostInfo.IpAddress)
				{
					lock (_expirationLocker)
					{
						_expirationUtc = DateTime.UtcNow.Add(ExpirationInterval);
					}
					return;
				}

				lock (_connectionStringLocker)
				{
					_lastHostInfo = hostinfo;

					if (hostinfo == null)
					{
						// Once the host disappears, callers get null for both flags until a host
						// is reported again.
						_mainConnectionString = null;
						_localConnectionString = null;
					}
					else
					{
						var builder = NpgsqlFixedConnectionStringSource.GetConnectionStringBuilder(hostinfo.IpAddress, hostinfo.Port, null, null, _connectionStringOptions);

						_mainConnectionString = builder.ConnectionString;
						builder.Port += 1;

						_localConnectionString = builder.ConnectionString;
					}
				}
				lock (_expirationLocker)
				{
					_expirationUtc = DateTime.UtcNow.Add(ExpirationInterval);
				}
			}
		}
	}
}
