/*
 * Builds main and local Npgsql connection strings once, at construction, from an address, a port
 * and optional credentials or options, then returns them unchanged. GetConnectionStringBuilder
 * holds the defaulting rules and is also used by DynamicConnectionStringSource. Each constructor
 * captures the main string first and then adds one to the same builder's port to get the local
 * string.
 */
using Meltavex.Data;
using Npgsql;
using System;
using System.Data.Common;

namespace Meltavex.Data.Npgsql
{
	public sealed class NpgsqlFixedConnectionStringSource : NpgsqlConnectionStringSourceBase
	{
		private string _main;
		private string _local;

		public NpgsqlFixedConnectionStringSource()
		{
		}

		public NpgsqlFixedConnectionStringSource(string ipAddress, ushort mainPort) :
			this(ipAddress, mainPort, string.Empty)
		{
		}

		public NpgsqlFixedConnectionStringSource(string ipAddress, ushort mainPort, ICertificateSource certificateFileInfo) : this(ipAddress, mainPort, string.Empty, certificateFileInfo)
		{
		}

		public NpgsqlFixedConnectionStringSource(string ipAddress, string userName, string password, ushort mainPort = 5432)
		{
			var builder = GetConnectionStringBuilder(ipAddress, (short)mainPort, userName, password, string.Empty);
			// This is set again from the final password, so the flag matches whether a password
			// ended up in the string.
			builder.IntegratedSecurity = string.IsNullOrEmpty(builder.Password);
			builder.Database = "meltavex";

			_main = builder.ConnectionString;
			builder.Port += 1;

			_local = builder.ConnectionString;
		}

		public NpgsqlFixedConnectionStringSource(string ipAddress, string userName, string password, ICertificateSource certificateFileInfo, ushort mainPort = 5432) : this(ipAddress, userName, password, mainPort)
		{
			_main = new NpgsqlConnectionStringBuilder(_main).ConnectionString;
			_local = new NpgsqlConnectionStringBuilder(_local).ConnectionString;
		}

		public NpgsqlFixedConnectionStringSource(string ipAddress, ushort mainPort, string connectionStringOptions)
		{
			// Options are cleaned only when they carry a "unicode" key; otherwise they reach the
			// Npgsql builder with their key names as given.
			if (!string.IsNullOrEmpty(connectionStringOptions) && connectionStringOptions.IsDevartConnectionString())
			{
				connectionStringOptions = connectionStringOptions.CleanConnectionStringOptions();
			}

			var builder = GetConnectionStringBuilder(ipAddress, (short)mainPort, null, null, connectionStringOptions);

			_main = builder.ConnectionString;

			builder.Port += 1;
			_local = builder.ConnectionString;
		}

		public NpgsqlFixedConnectionStringSource(string ipAddress, ushort mainPort, string connectionStringOptions, ICertificateSource certificateFileInfo) : this(ipAddress, mainPort, connectionStringOptions)
		{
			_main = new NpgsqlConnectionStringBuilder(_main).ConnectionString;
			_local = new NpgsqlConnectionStringBuilder(_local).ConnectionString;
		}

		public static string GetConnectionString(string host, short port, string userName, string password, string options)
		{
			return GetConnectionStringBuilder(host, port, userName, password, options).ConnectionString;
		}

		public static NpgsqlConnectionStringBuilder GetConnectionStringBuilder(string host, short port, string userName, string password, string options)
		{
			var builder = new NpgsqlConnectionStringBuilder(options)
			{
				Host = host,
				Port = port
			};

			if (!string.IsNullOrEmpty(userName))
			{
				builder.Username = userName;
			}

			if (string.IsNullOrWhiteSpace(builder.Username))
			{
				builder.Username = Environment.UserName.ToLower();
			}

			if (!string.IsNullOrWhiteSpace(password))
			{
				builder.Password = password;
			}

			// With no password from either the argument or the options, authentication falls back
			// to integrated security.
			if (string.IsNullOrWhiteSpace(builder.Password))
			{
				builder.IntegratedSecurity = true;
			}

			if (string.IsNullOrWhiteSpace(builder.Database))
			{
				builder.Database = "meltavex";
			}

			if (string.IsNullOrWhiteSpace(builder.ClientEncoding))
			{
				builder.ClientEncoding = "utf8";
			}

			// The raw options are checked because the builder always reports some SslMode value,
			// so only an explicitly given mode is kept. Choosing the default may involve a DNS
			// lookup of the host.
			if (!HasSslModeOption(options))
			{
				builder.AddSSLModeForNonLocalHost();
			}

			return builder;
		}

		/// <summary>
		/// Either spelling of the key counts, and null or empty options count as having no SSL
		/// mode.
		/// </summary>
		private static bool HasSslModeOption(string options)
		{
			if (string.IsNullOrEmpty(options))
			{
				return false;
			}

			var optionsBuilder = new DbConnectionStringBuilder { ConnectionString = options };
			return optionsBuilder.ContainsKey("SSL Mode") || optionsBuilder.ContainsKey("SslMode");
		}

		public override string GetConnectionString(bool local)
		{
			new NpgsqlConnectionStringBuilder(_main);

			return !local ? _main : _local;
		}
	}
}
