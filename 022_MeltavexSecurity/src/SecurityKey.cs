/*
 * Holds an authenticated caller's identity: user name, user ID, session GUID and option flags. It
 * round-trips that identity through one string whose fields are separated by the U+001F
 * unit-separator character. GetCurrent reads that string from remoting call-context data, keyed by
 * the authenticating system ID, and passes it to the string constructor. The parser accepts either
 * a full key or a bare session GUID and looks up the session to fill in any missing fields.
 * Equality and hashing both work on the serialized string.
 */
using System;
using System.Security;
using Meltavex.Remote.Client;
namespace Meltavex.Security
{
	public class SecurityKey
	{
		private int _userID;

		private string _userName;

		private Guid _sessionID;

		private SessionOptions _options;

		/// <summary>
		/// Bit values, so one key can combine several options.
		/// </summary>
		[Flags]
		public enum SessionOptions
		{
			None = 0,
			IsSystem = 1,
			IsProxy = 2,
			IsLimitedUse = 4
		}

		public int UserID => _userID;

		public string UserName => _userName;

		public Guid SessionID => _sessionID;

		public SessionOptions Options
		{
			get
			{
				return _options;
			}
			private set
			{
				_options = value;
			}
		}

		public static SecurityKey GetCurrent(Guid authenticatingSystemID)
		{
			string text = RemotingHelper.GetContextData(AuthenticationHelper.GetSystemCallContextName(authenticatingSystemID));
			// Missing or empty context data means there is no authenticated caller for this system
			// ID.
			if (string.IsNullOrEmpty(text))
			{
				throw new SecurityException("Only authenticated users can perform this operation.");
			}
			return new SecurityKey(text);
		}

		public SecurityKey(int userID, string userName, Guid sessionID, SessionOptions options)
		{
			_userID = userID;
			_userName = userName;
			_sessionID = sessionID;
			_options = options;
		}

		public SecurityKey(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				throw new SecurityException("Invalid securityKey - null reference");
			}
			string[] array = value.Split('\u001f');
			// Three or more fields means name, ID and session, with an optional fourth field for
			// options. Without that field the options come from the stored session, and only one
			// flag is set: IsSystem wins over IsLimitedUse, which wins over IsProxy.
			if (array.Length > 2)
			{
				try
				{
					_userName = array[0];
					_userID = int.Parse(array[1]);
					_sessionID = new Guid(array[2]);
					if (array.Length > 3)
					{
						Options = (SessionOptions)int.Parse(array[3]);
						return;
					}
					AuthenticatedUserInformation userInformation = AuthenticationSessionProvider.Current.GetSessionByID(_sessionID.ToString()).UserInformation;
					Options = (userInformation.IsSystem ? SessionOptions.IsSystem : (userInformation.IsLimitedUse ? SessionOptions.IsLimitedUse : (userInformation.IsProxy ? SessionOptions.IsProxy : SessionOptions.None)));
					return;
				}
				catch (Exception)
				{
					// A bad integer, a bad GUID or a failed session lookup all surface as this one
					// SecurityException.
					throw new SecurityException("Invalid securityKey - invalid data in key.");
				}
			}
			// A single field is read as a bare session GUID. Exactly two fields falls through to
			// the unrecognized-format error.
			if (array.Length == 1)
			{
				if (!Guid.TryParse(array[0], out _sessionID))
				{
					throw new SecurityException("Invalid securityKey - \"" + array[0] + "\" is not a valid session id.");
				}
				AuthenticationSession sessionByID = AuthenticationSessionProvider.Current.GetSessionByID(_sessionID.ToString());
				_userName = sessionByID.UserInformation.UserName;
				_userID = sessionByID.UserInformation.UserID;
				Options = SessionOptions.None;
				return;
			}
			throw new SecurityException("Invalid securityKey - unrecognized format.");
		}

		public override string ToString()
		{
			// Always writes four fields, for example "admin␟5␟{guid}␟1". Parsing it back therefore
			// takes the options branch and needs no session lookup.
			return $"{_userName}{'\u001f'}{_userID}{'\u001f'}{_sessionID}{'\u001f'}{(int)Options}";
		}

		public override bool Equals(object obj)
		{
			// Any object whose ToString output matches compares equal, not only another
			// SecurityKey.
			if (obj != null && ToString().Equals(obj.ToString()))
			{
				return true;
			}
			return false;
		}

		public override int GetHashCode()
		{
			return ToString().GetHashCode();
		}
	}
}
