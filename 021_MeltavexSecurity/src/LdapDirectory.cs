/*
 * Pairs a directory ID with a filter string as a serializable data contract.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class LdapDirectory
    {
        #region Public Properties

        [DataMember]
        public int ID { get; set; }

        [DataMember]
        public string Filter { get; set; }

        #endregion
    }
}
