/*
 * Carries one serialized flag, AllowAutoLogin, as a data contract.
 */
using System;
using Meltavex.Security;
using System.Runtime.Serialization;

namespace Meltavex.Security
{
    [Serializable]
    [DataContract]
    public class PreAuthorizationInfo
    {
        [DataMember]
        public bool AllowAutoLogin { get; set; }
    }
}
