/*
 * Holds one directory server record as a plain data class: primary and secondary address and port
 * strings, several DN strings, attribute-name strings for users and groups, an authentication type
 * number, an SSL flag and a modification time. Each property wraps a private field, and each
 * setter assigns only when the new value differs, with no other side effect. ModifiedTimeUTC alone
 * transforms its input, converting non-UTC values so that the stored value always has Utc kind
 * once it has been set. No property validates format or range.
 */
using System;

namespace Meltavex.Security.Data.Internal
{
    public class LdapDirectoryEntity
    {
        /// <summary>
        /// Until set, every field keeps its type default: strings are null, ints are 0, the bool is
        /// false, and the DateTime is DateTime.MinValue with Unspecified kind.
        /// </summary>
        private int _ID = default(int);
        private string _ServerAddress = default(string);
        private string _ServerPort = default(string);
        private string _SecondaryServerAddress = default(string);
        private string _SecondaryServerPort = default(string);
        private string _UserDN = default(string);
        private string _UserBaseSearchDN = default(string);
        private string _BaseSearchDN = default(string);
        private string _DisplayName = default(string);
        private int _AuthenticationType = default(int);
        private DateTime _ModifiedTimeUTC = default(DateTime);
        private string _GroupObjectClasses = default(string);
        private string _GroupUidAttribute = default(string);
        private string _GroupScope = default(string);
        private string _UserSecurityId = default(string);
        private string _UserAccountNameAttribute = default(string);
        private string _UserDistinguishedNameAttribute = default(string);
        private string _UserNameAttribute = default(string);
        private string _UserGroupMembershipAttribute = default(string);
        private string _UserEmailAttribute = default(string);
        private string _UserBusinessphoneAttribute = default(string);
        private string _UserScope = default(string);
        private bool _UseSsl = default(bool);

        /// <summary>
        /// The parameterless constructor sets nothing, so an instance materialized by EF Core or
        /// created in code gets all its state through the property setters.
        /// </summary>
        public LdapDirectoryEntity()
        {
        }

        /// <summary>
        /// Any int is stored, including 0 and negatives; no check ties it to other rows.
        /// </summary>
        public int ID
        {
            get
            {
                return _ID;
            }
            set
            {
                if (_ID != value)
                {
                    _ID = value;
                }
            }
        }

        public string ServerAddress
        {
            get
            {
                return _ServerAddress;
            }
            set
            {
                if (_ServerAddress != value)
                {
                    _ServerAddress = value;
                }
            }
        }

        /// <summary>
        /// Kept as a string, so no numeric parsing or port range check happens here; "636", "" and
        /// null are all stored exactly as given.
        /// </summary>
        public string ServerPort
        {
            get
            {
                return _ServerPort;
            }
            set
            {
                if (_ServerPort != value)
                {
                    _ServerPort = value;
                }
            }
        }

        /// <summary>
        /// The secondary address and port are independent of the primary ones; nothing here
        /// requires both or neither to be set.
        /// </summary>
        public string SecondaryServerAddress
        {
            get
            {
                return _SecondaryServerAddress;
            }
            set
            {
                if (_SecondaryServerAddress != value)
                {
                    _SecondaryServerAddress = value;
                }
            }
        }

        public string SecondaryServerPort
        {
            get
            {
                return _SecondaryServerPort;
            }
            set
            {
                if (_SecondaryServerPort != value)
                {
                    _SecondaryServerPort = value;
                }
            }
        }

        /// <summary>
        /// DN strings here and below are stored verbatim, without any syntax check or case
        /// normalization.
        /// </summary>
        public string UserDN
        {
            get
            {
                return _UserDN;
            }
            set
            {
                if (_UserDN != value)
                {
                    _UserDN = value;
                }
            }
        }

        public string UserBaseSearchDN
        {
            get
            {
                return _UserBaseSearchDN;
            }
            set
            {
                if (_UserBaseSearchDN != value)
                {
                    _UserBaseSearchDN = value;
                }
            }
        }

        public string BaseSearchDN
        {
            get
            {
                return _BaseSearchDN;
            }
            set
            {
                if (_BaseSearchDN != value)
                {
                    _BaseSearchDN = value;
                }
            }
        }

        public string DisplayName
        {
            get
            {
                return _DisplayName;
            }
            set
            {
                if (_DisplayName != value)
                {
                    _DisplayName = value;
                }
            }
        }

        /// <summary>
        /// A plain int with no range check; this type does not interpret its value.
        /// </summary>
        public int AuthenticationType
        {
            get
            {
                return _AuthenticationType;
            }
            set
            {
                if (_AuthenticationType != value)
                {
                    _AuthenticationType = value;
                }
            }
        }

        /// <summary>
        /// Reading returns exactly what the setter stored; the kind stays Unspecified only while
        /// the default MinValue has never been replaced.
        /// </summary>
        public DateTime ModifiedTimeUTC
        {
            get
            {
                return _ModifiedTimeUTC;
            }
            set
            {
                // A Local value is shifted to UTC: 10:00 Local at UTC+2 becomes 08:00 Utc. An
                // Unspecified value is treated as UTC by ToLocalTime, so the round trip returns
                // the same clock time with Utc kind: 10:00 Unspecified becomes 10:00 Utc.
                if (value.Kind != DateTimeKind.Utc)
                {
                    value = value.ToLocalTime().ToUniversalTime();
                }

                // DateTime equality compares ticks only and ignores kind, which is why the
                // comparison is made after normalization, on the UTC value.
                if (_ModifiedTimeUTC != value)
                {
                    _ModifiedTimeUTC = value;
                }
            }
        }

        /// <summary>
        /// Held as a single string; this type does not split or parse it.
        /// </summary>
        public string GroupObjectClasses
        {
            get
            {
                return _GroupObjectClasses;
            }
            set
            {
                if (_GroupObjectClasses != value)
                {
                    _GroupObjectClasses = value;
                }
            }
        }

        public string GroupUidAttribute
        {
            get
            {
                return _GroupUidAttribute;
            }
            set
            {
                if (_GroupUidAttribute != value)
                {
                    _GroupUidAttribute = value;
                }
            }
        }

        public string GroupScope
        {
            get
            {
                return _GroupScope;
            }
            set
            {
                if (_GroupScope != value)
                {
                    _GroupScope = value;
                }
            }
        }

        /// <summary>
        /// Stored as a plain string like the attribute-name properties below; none of them is
        /// checked against a directory schema.
        /// </summary>
        public string UserSecurityId
        {
            get
            {
                return _UserSecurityId;
            }
            set
            {
                if (_UserSecurityId != value)
                {
                    _UserSecurityId = value;
                }
            }
        }

        public string UserAccountNameAttribute
        {
            get
            {
                return _UserAccountNameAttribute;
            }
            set
            {
                if (_UserAccountNameAttribute != value)
                {
                    _UserAccountNameAttribute = value;
                }
            }
        }

        public string UserDistinguishedNameAttribute
        {
            get
            {
                return _UserDistinguishedNameAttribute;
            }
            set
            {
                if (_UserDistinguishedNameAttribute != value)
                {
                    _UserDistinguishedNameAttribute = value;
                }
            }
        }

        public string UserNameAttribute
        {
            get
            {
                return _UserNameAttribute;
            }
            set
            {
                if (_UserNameAttribute != value)
                {
                    _UserNameAttribute = value;
                }
            }
        }

        public string UserGroupMembershipAttribute
        {
            get
            {
                return _UserGroupMembershipAttribute;
            }
            set
            {
                if (_UserGroupMembershipAttribute != value)
                {
                    _UserGroupMembershipAttribute = value;
                }
            }
        }

        public string UserEmailAttribute
        {
            get
            {
                return _UserEmailAttribute;
            }
            set
            {
                if (_UserEmailAttribute != value)
                {
                    _UserEmailAttribute = value;
                }
            }
        }

        public string UserBusinessphoneAttribute
        {
            get
            {
                return _UserBusinessphoneAttribute;
            }
            set
            {
                if (_UserBusinessphoneAttribute != value)
                {
                    _UserBusinessphoneAttribute = value;
                }
            }
        }

        public string UserScope
        {
            get
            {
                return _UserScope;
            }
            set
            {
                if (_UserScope != value)
                {
                    _UserScope = value;
                }
            }
        }

        /// <summary>
        /// False until explicitly set, so a record that never assigns this property reads as not
        /// using SSL.
        /// </summary>
        public bool UseSsl
        {
            get 
            {
                return _UseSsl;
            }
            set
            {
                if (_UseSsl != value)
                {
                    _UseSsl = value;
                }
            }
        }
    }
}
