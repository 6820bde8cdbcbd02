/*
 * Holds the settings for reaching and searching one LDAP directory. These cover primary and
 * secondary server and port, UserDN, the search bases, the SSL flag, and the attribute and
 * object-class names used for users and groups. Every setting but RootDN is a data member. RootDN
 * is computed from BaseSearchDN on each read and is not serialized.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class LdapDirectoryInfo
    {
        #region Public Properties

        [DataMember]
        public int ID { get; set; }

        [DataMember]
        public string ServerAddress { get; set; }

        /// <summary>
        /// Ports are kept as strings, and no numeric check is made on them here.
        /// </summary>
        [DataMember]
        public string ServerPort { get; set; }

        [DataMember]
        public string UserDN { get; set; }

        [DataMember]
        public string BaseSearchDN { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public int AuthenticationType { get; set; }

        [DataMember]
        public DateTime ModifiedTimeUTC { get; set; }

        [DataMember]
        public string SecondaryServerAddress { get; set; }

        [DataMember]
        public string SecondaryServerPort { get; set; }

        [DataMember]
        public string UserBaseSearchDN { get; set; }

        [DataMember]
        public string GroupObjectClasses { get; set; }

        [DataMember]
        public string GroupUidAttribute { get; set; }

        [DataMember]
        public string GroupScope { get; set; }

        [DataMember]
        public string UserSecurityId { get; set; }

        [DataMember]
        public string UserAccountNameAttribute { get; set; }

        [DataMember]
        public string UserDistinguishedNameAttribute { get; set; }

        [DataMember]
        public string UserNameAttribute { get; set; }

        [DataMember]
        public string UserGroupMembershipAttribute { get; set; }

        [DataMember]
        public string UserEmailAttribute { get; set; }

        [DataMember]
        public string UserBusinessphoneAttribute { get; set; }

        [DataMember]
        public string UserScope { get; set; }

        [DataMember]
        public bool UseSsl { get; set; }

        /// <summary>
        /// The root (naming context) of the directory: the "DC=" part of <see cref="BaseSearchDN"/>,
        /// e.g. "DC=example,DC=com" for "OU=Users,DC=example,DC=com"; the whole base DN when it has no "DC=" part.
        /// </summary>
        public string RootDN
        {
            get
            {
                // A null or empty base DN yields an empty string, not null.
                if (string.IsNullOrEmpty(BaseSearchDN))
                    return string.Empty;
                int index = BaseSearchDN.IndexOf("DC=", StringComparison.OrdinalIgnoreCase);
                // The search ignores case and takes the first match, keeping everything from there
                // to the end. For example, "OU=Users,dc=corp,dc=local" gives "dc=corp,dc=local".
                return index >= 0 ? BaseSearchDN.Substring(index) : BaseSearchDN;
            }
        }

        #endregion
    }
}
