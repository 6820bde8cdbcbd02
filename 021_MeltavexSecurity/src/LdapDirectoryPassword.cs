/*
 * Carries only a directory ID and its encrypted password, so the password can be sent without the
 * rest of the directory settings.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    /// <summary>
    /// Used to transport the encrypted password
    /// </summary>
    [Serializable]
    [DataContract]
    public class LdapDirectoryPassword
    {
        #region Public Properties

        [DataMember]
        public int ID { get; set; }

        [DataMember]
        public string EncryptedPassword { get; set; }

        #endregion
    }
}
