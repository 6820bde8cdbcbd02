/*
 * Carries a user's ID, login and name together with an IsAuthorized flag as a serializable data
 * contract whose members go out under their property names.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class AuthorizeUserInfo
    {
        #region Public Properties

        [DataMember]
        public int UserID { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string FirstName { get; set; }

        [DataMember]
        public string LastName { get; set; }

        [DataMember]
        public bool IsAuthorized { get; set; }

        #endregion
    }
}
