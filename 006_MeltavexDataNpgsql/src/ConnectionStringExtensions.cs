/*
 * Converts connection-string options that use other key names into keywords that
 * NpgsqlConnectionStringBuilder accepts, and picks an SSL mode for an Npgsql builder based on
 * whether its host is this machine. The connection string sources call
 * CleanConnectionStringOptions before their options reach an Npgsql builder.
 * NpgsqlFixedConnectionStringSource calls it only when IsDevartConnectionString reports a
 * "unicode" key. AddSSLModeForNonLocalHost runs while a builder is being assembled and uses
 * ConnectionStringHelper.Current for the host test.
 */
using Meltavex.Data;
using Npgsql;
using System;
using System.Data.Common;

namespace Meltavex.Data.Npgsql
{
	internal static class ConnectionStringExtensions
	{
		/// <summary>
		/// Returns true when the parsed string has a "unicode" key; text that does not parse as
		/// key/value pairs makes the builder throw instead.
		/// </summary>
		public static bool IsDevartConnectionString(this string connectionString)
		{
			return new DbConnectionStringBuilder { ConnectionString = connectionString }.ContainsKey("unicode");
		}

		/// <summary>
		/// Keys that are neither among the six renamed ones nor in the supported list are dropped,
		/// so the result holds only Npgsql keywords. Example: "ApplicationName=App;User
		/// Id=bob;Foo=1" yields Application Name=App and Username=bob, and Foo is lost.
		/// </summary>
		public static string CleanConnectionStringOptions(this string connectionStringOptions)
		{
			var sourceBuilder = new DbConnectionStringBuilder();
			var targetBuilder = new DbConnectionStringBuilder();
			sourceBuilder.ConnectionString = connectionStringOptions;

			if (sourceBuilder.ContainsKey("ApplicationName"))
			{
				targetBuilder["Application Name"] = sourceBuilder["ApplicationName"];
			}

			if (sourceBuilder.ContainsKey("Connection Timeout"))
			{
				targetBuilder["Timeout"] = sourceBuilder["Connection Timeout"];
			}

			if (sourceBuilder.ContainsKey("Default Command Timeout"))
			{
				targetBuilder["Command Timeout"] = sourceBuilder["Default Command Timeout"];
			}

			if (sourceBuilder.ContainsKey("Keep Alive"))
			{
				targetBuilder["Keepalive"] = sourceBuilder["Keep Alive"];
			}

			if (sourceBuilder.ContainsKey("Max Pool Size"))
			{
				targetBuilder["Maximum Pool Size"] = sourceBuilder["Max Pool Size"];
			}

			if (sourceBuilder.ContainsKey("User Id"))
			{
				targetBuilder["Username"] = sourceBuilder["User Id"];
			}

			// These keys are copied after the renames, so a key given under both spellings, such
			// as Timeout and Connection Timeout, ends up with the value copied here.
			string[] supportedOptions = new[]
				{
					"Application Name",
					"Auto Prepare Min Usages",
					"Check Certificate Revocation",
					"Client Certificate",
					"Client Encoding",
					"Command Timeout",
					"Connection Idle Lifetime",
					"Connection Pruning Interval",
					"Database",
					"Enlist",
					"Host",
					"Internal Command Timeout",
					"Integrated Security",
					"Keepalive",
					"Max Auto Prepare",
					"Maximum Pool Size",
					"Passfile",
					"Password",
					"Persist Security Info",
					"Port",
					"Read Buffer Size",
					"Socket Receive Buffer Size",
					"Socket Send Buffer Size",
					"SSL Mode",
					"Timeout",
					"Trust Server Certificate",
					"Use Perf Counters",
					"Username",
					"Write Buffer Size",
				};

			foreach (var option in supportedOptions)
			{
				if (sourceBuilder.ContainsKey(option))
				{
					targetBuilder[option] = sourceBuilder[option];
				}
			}

			return targetBuilder.ConnectionString;
		}

		/// <summary>
		/// A local host gets SSL disabled, and any other host gets Prefer, which still allows an
		/// unencrypted connection if the server refuses SSL. A certificate source is only checked
		/// for existence, and a missing certificate throws before any mode is set.
		/// </summary>
		public static NpgsqlConnectionStringBuilder AddSSLModeForNonLocalHost(this NpgsqlConnectionStringBuilder builder, ICertificateSource clientCertificateSource = null)
		{
			if (ConnectionStringHelper.Current.IsHostLocalMachine(builder.Host))
			{
				builder.SslMode = SslMode.Disable;
			}
			else
			{
				if (clientCertificateSource != null && !clientCertificateSource.CertificateExists())
				{
					throw new ArgumentException(@"The client certificate doesn't exist.");
				}

				builder.SslMode = SslMode.Prefer;
			}

			return builder;
		}
	}
}
