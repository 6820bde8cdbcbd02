/*
 * Bundles a directory's connection settings, a System.DirectoryServices.Protocols SearchRequest,
 * an encrypted password and a common-name filter into one serializable request.
 */
using System;
using System.DirectoryServices.Protocols;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class ExtendedLdapDirectorySearchRequest
    {
        #region Public Properties

        [DataMember]
        public LdapDirectoryInfo DirectoryInfo { get; set; }

        [DataMember]
        public SearchRequest SearchInfo { get; set; }

        [DataMember]
        public string EncryptedPassword { get; set; }

        [DataMember]
        public string CommonNameFilter { get; set; }

        #endregion
    }
}
