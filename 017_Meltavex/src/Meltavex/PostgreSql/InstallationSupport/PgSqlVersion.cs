/*
 * Wraps System.Version for PostgreSQL version numbers, accepts the bare major numbers some builds
 * report, and gives value equality, ordering and conversions to and from Version. FeatureVersion
 * and IsSameFeatureVersionAs reduce a version to its major number, the number VersionManager uses
 * to name install folders.
 */
using System;

namespace Meltavex.PostgreSql.InstallationSupport
{
	public class PgSqlVersion : IComparable, IComparable<PgSqlVersion>, IEquatable<PgSqlVersion>
	{
		private Version _version;

		public PgSqlVersion(string versionString)
		{
			// SHOW server_version may carry a suffix, as in "15.18 (Debian 15.18-0+deb12u1)"; only the first word is the version.
			versionString = versionString?.Split(' ')[0];
			// PostgreSQL doesn't always report a full version like "17.2", some report just "17" (which becomes "17.0")
			if (!Version.TryParse(versionString, out _version))
			{
				// Reached only when the word isn't a dotted version. "17" becomes 17.0, while a
				// non-numeric word makes int.Parse throw FormatException.
				var single = int.Parse(versionString);
				_version = new Version(single, 0);
			}
		}

		/// <summary>
		/// Without a build, Build and Revision both read -1; with a build, only Revision does.
		/// </summary>
		public PgSqlVersion(int major, int minor = 0, int? build = null)
		{
			if(build != null)
			{
				_version = new Version(major, minor, build.Value);
			}
			else
			{
				_version = new Version(major, minor);
			}
		}

		public PgSqlVersion(Version version)
		{
			_version = version;
		}

		public static bool TryParse(string versionString, out PgSqlVersion pgSqlVersion)
		{
			// Unlike the string constructor, nothing after a space is removed, so text such as
			// "16.4 (x)" makes this return false with a null result.
			if (System.Version.TryParse(versionString, out var version))
			{
				pgSqlVersion = new PgSqlVersion(version);
			}
			else
			{
				if(int.TryParse(versionString, out var major))
				{
					pgSqlVersion = new PgSqlVersion(major, 0, null); 
				}
				else
				{
					pgSqlVersion = null;
					return false;
				}
			}

			return true;
		}

		public int Major
		{
			get { return _version.Major; }
		}

		public int Minor
		{
			get { return _version.Minor; }
		}

		public int Build
		{
			get { return _version.Build; }
		}

		public int Revision
		{
			get { return _version.Revision; }
		}

		public string FeatureVersion
		{
			// Only the major number, so both 17.0 and 17.2 give "17".
			get { return $"{_version.Major}"; }
		}

		public bool IsSameFeatureVersionAs(PgSqlVersion pgSqlVersion)
		{
			return _version.Major == pgSqlVersion.Major;
		}

		public static implicit operator Version(PgSqlVersion v)
		{
			return v._version;
		}

		public static explicit operator PgSqlVersion(Version v)
		{
			return new PgSqlVersion(v);
		}

		public static bool operator <(PgSqlVersion e1, PgSqlVersion e2)
		{
			// A null on either side makes < and > return false instead of throwing.
			if (e1 == null || e2 == null)
			{
				return false;
			}

			return e1._version < e2._version;
		}

		public static bool operator >(PgSqlVersion e1, PgSqlVersion e2)
		{
			if (e1 == null || e2 == null)
			{
				return false;
			}

			return e1._version > e2._version;
		}

		public static bool operator <=(PgSqlVersion e1, PgSqlVersion e2)
		{
			if (e1 == e2)
			{
				return true;
			}

			return e1._version <= e2._version;
		}

		public static bool operator >=(PgSqlVersion e1, PgSqlVersion e2)
		{
			if(e1 == e2)
			{
				return true;
			}

			return e1._version >= e2._version;
		}

		public static bool operator ==(PgSqlVersion e1, PgSqlVersion e2)
		{
			if ((object)e1 == null || (object)e2 == null)
			{
				return (object)e1 == (object)e2;
			}

			// Equality follows Version, which counts components. So 17 and 17.0 are equal, but
			// 17.2 and 17.2.0 are not, because their Build values are -1 and 0.
			return e1._version == e2._version;
		}

		public static bool operator !=(PgSqlVersion e1, PgSqlVersion e2)
		{
			if ((object)e1 == null || (object)e2 == null)
			{
				return (object)e1 != (object)e2;
			}

			return e1._version != e2._version;
		}

		public override bool Equals(object obj)
		{
			var v = obj as PgSqlVersion;

			if (v != null)
			{
				return _version.Equals(v._version);
			}

			return base.Equals(obj);
		}

		public override string ToString()
		{
			return _version.ToString();
		}

		public override int GetHashCode()
		{
			return _version.GetHashCode();
		}

		public int CompareTo(object obj)
		{
			if (obj is PgSqlVersion other)
			{
				return CompareTo(other);
			}

			// Anything other than a PgSqlVersion goes to Version.CompareTo(object), which accepts
			// a Version or null and throws ArgumentException otherwise.
			return _version.CompareTo(obj);
		}

		public int CompareTo(PgSqlVersion other)
		{
			// A null other sorts first, so the result is 1.
			return _version.CompareTo(other?._version);
		}

		public bool Equals(PgSqlVersion other)
		{
			return _version.Equals(other?._version);
		}
	}
}
