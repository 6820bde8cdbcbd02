/*
 * Pairs an alias string with the user ID and user name it belongs to.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class UserAliasInfo
    {
        [DataMember]
        public string Alias { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public int UserID { get; set; }
    }
}
