/*
 * Sends a directory's settings together with its password, in encrypted form, as one serializable
 * object; no encryption or decryption happens in this class.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    /// <summary>
    /// Contains LdapDirectoryInfo plus encrypted password
    /// </summary>
    [Serializable]
    [DataContract]
    public class LdapDirectoryInfoPassword
    {
        #region Public Properties

        [DataMember]
        public LdapDirectoryInfo DirectoryInfo { get; set; }

        [DataMember]
        public string EncryptedPassword { get; set; }

        #endregion
    }
}
