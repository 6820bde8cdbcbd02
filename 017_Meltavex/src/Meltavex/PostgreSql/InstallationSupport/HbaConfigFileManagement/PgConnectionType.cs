/*
 * Models the connection-type keywords of pg_hba.conf as a fixed set of named instances, each
 * pairing a keyword with a number, and maps text or numbers back to those instances through All.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Meltavex.PostgreSql.InstallationSupport.HbaConfigFileManagement
{
	[Serializable]
	class PgConnectionType
	{
		public readonly string Name;
		public readonly int Value;

		private PgConnectionType(string name, int value)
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
				return method.Value.Equals(Value);
			}

			// A PgConnectionType argument isn't caught by the cast above, so it lands here and
			// compares by name via ToString. A plain string such as "HOSTSSL" matches HostWithSsl
			// case-insensitively.
			return obj.ToString().Equals(Name, StringComparison.OrdinalIgnoreCase);
		}

		public override int GetHashCode()
		{
			return Name.GetHashCode();
		}

		public static PgConnectionType Local = new PgConnectionType("local", 100);
		public static PgConnectionType Host = new PgConnectionType("host", 0);
		public static PgConnectionType HostNoSsl = new PgConnectionType("hostnossl", 1);
		public static PgConnectionType HostWithSsl = new PgConnectionType("hostssl", 2);

		/// <summary>
		/// All holds Host, HostNoSsl and HostWithSsl but not Local. So no Parse or TryParse
		/// overload returns Local, Parse("local") throws, and Parse(100) throws as well.
		/// </summary>
		public static IEnumerable<PgConnectionType> All
		{
			get
			{
				return new[]
					{
						Host,
						HostNoSsl,
						HostWithSsl,
					};
			}
		}

		/// <summary>
		/// Names are distinct, so Single throws InvalidOperationException only when nothing
		/// matches; TryParse gives null and false in that case instead.
		/// </summary>
		public static PgConnectionType Parse(string name)
		{
			return All.Single(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
		}

		public static bool TryParse(string name, out PgConnectionType connectionType)
		{
			connectionType = All.SingleOrDefault(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

			return connectionType != null;
		}

		public static PgConnectionType Parse(int value)
		{
			return All.Single(e => e.Value.Equals(value));
		}

		public static bool TryParse(int value, out PgConnectionType connectionType)
		{
			connectionType = All.SingleOrDefault(e => e.Value.Equals(value));

			return connectionType != null;
		}
	}
}
