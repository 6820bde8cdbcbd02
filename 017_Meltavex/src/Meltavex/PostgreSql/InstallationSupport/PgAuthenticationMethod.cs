/*
 * Represents the pg_hba.conf authentication methods as a closed set of instances. Each pairs the
 * keyword written in the file with a number from 0 to 6, and the parse methods map keywords or
 * numbers back to those instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Meltavex.PostgreSql.InstallationSupport
{
    [Serializable]
	public class PgAuthenticationMethod
	{
		public readonly string Name;
		public readonly int Value;

		private PgAuthenticationMethod(string name, int value)
		{
			Name = name;
			Value = value;
		}

		public override string ToString()
		{
			return Name;
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			var method = obj as PgAuthenticationMethod;

			if (method != null)
			{
				// Two methods are equal when their numbers match. Any other object is compared by
				// its ToString against Name ignoring case, so Md5.Equals("MD5") is true.
				return method.Value.Equals(Value);
			}

			return obj.ToString().Equals(Name, StringComparison.OrdinalIgnoreCase);
		}

		public override int GetHashCode()
		{
			return Name.GetHashCode();
		}

		public static PgAuthenticationMethod Reject = new PgAuthenticationMethod("reject", 0);
		public static PgAuthenticationMethod Sspi = new PgAuthenticationMethod("sspi", 1);
		public static PgAuthenticationMethod Md5 = new PgAuthenticationMethod("md5", 2);
		public static PgAuthenticationMethod Cert = new PgAuthenticationMethod("cert", 3);
		public static PgAuthenticationMethod Ldap = new PgAuthenticationMethod("ldap", 4);
		public static PgAuthenticationMethod Trust = new PgAuthenticationMethod("trust", 5);
		public static PgAuthenticationMethod ScramSha256 = new PgAuthenticationMethod("scram-sha-256", 6);

		public static IEnumerable<PgAuthenticationMethod> All
		{
			get
			{
				// A new array is built on every access, listed in number order.
				return new[]
					{
						Reject,
						Sspi,
						Md5,
						Cert,
						Ldap,
						Trust,
						ScramSha256
					};
			}
		}

		/// <summary>
		/// Names are unique, so Single fails only on no match, throwing InvalidOperationException.
		/// TryParse returns false with null instead, for example for "password" or 7.
		/// </summary>
		public static PgAuthenticationMethod Parse(string name)
		{
			return All.Single(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
		}

		public static bool TryParse(string name, out PgAuthenticationMethod authenticationMethod)
		{
			authenticationMethod = All.SingleOrDefault(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

			return authenticationMethod != null;
		}

		public static PgAuthenticationMethod Parse(int value)
		{
			return All.Single(e => e.Value.Equals(value));
		}

		public static bool TryParse(int value, out PgAuthenticationMethod authenticationMethod)
		{
			authenticationMethod = All.SingleOrDefault(e => e.Value.Equals(value));

			return authenticationMethod != null;
		}
	}
}
