/*
 * ManagedUserInfo keeps one bit-flag integer per PlatformCategory, in an array indexed by the
 * enum's numeric value, and tests the authorized and admin bits from it. The filter class, made of
 * opt-in booleans and a user name, and the state class, made of nullable checks and identifiers,
 * are plain serializable data holders.
 */
using System;

namespace Meltavex.Integration.Site
{
    [Serializable]
    public class ManagedUserInfo
    {

        public string UserName;

        public bool HasCertificate;

        public const int IsAuthorizedFlag = 1;
        public const int IsAdminFlag = 2;

        /// <summary>
        /// The array length equals the number of PlatformCategory values and lookups use
        /// (int)product, so the enum values must stay contiguous from zero; any value outside that
        /// range throws IndexOutOfRangeException.
        /// </summary>
        private int[] _flags;

        public ManagedUserInfo()
        {
            _flags = new int[Enum.GetValues(typeof(PlatformCategory)).Length]; // all initialized to zero
        }

        public bool IsAuthorized(PlatformCategory product)
        {
            // This is a bitwise test: flags 3 sets both bits, so IsAuthorized and IsAdministrator
            // both return true, while flags 2 makes only IsAdministrator true.
            return (_flags[(int)product] & IsAuthorizedFlag) > 0;
        }

        public bool IsAdministrator(PlatformCategory product)
        {
            return (_flags[(int)product] & IsAdminFlag) > 0;
        }

        public int GetFlags(PlatformCategory product)
        {
            return _flags[(int)product];
        }

        public void SetFlags(PlatformCategory product, int flags)
        {
            if (_flags == null)
            {
                int count = Enum.GetValues(typeof(PlatformCategory)).Length;
                _flags = new int[count];
            }

            _flags[(int)product] = flags;
        }

        public enum PlatformCategory
        { Database = 0, Windows = 1, Prducts = 2, }

    }

    [Serializable]
    public class ManagedUserInfoFilter
    {
        public string MachineSID;

        public bool OnlyInstalled;
        public bool OnlyUnInstalled;

        public bool OnlyWindowsUsers;
        public bool OnlyDatabaseUsers;

        public bool OnlyAdministrators;
        public bool OnlyNonAdministrators;

        public string UserName;
    }

    [Serializable]
    public class ManagedUserState
    {

        // for DB accounts.
        public bool? PasswordIsValid;

        // for Windows accounts.
        public bool? WindowsUserInstalled;
        public bool? DatabaseUserConfigured;
        public bool? PasswordIsCurrent;

        // for PAM accounts.
        public bool? ProductAccessConfigured;

        public string WindowsPrincipalName;

        public string DomainUID;
        public string UserSID;

    }
}
