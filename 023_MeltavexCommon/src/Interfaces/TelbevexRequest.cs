using System;
using System.Runtime.Serialization;

using Meltavex.Instrumentation;

namespace Meltavex.Common.Interfaces
{
    /// <summary>
    /// Listed so the serializer can accept these types in place of TelbevexRequest or in the
    /// object-typed Request.
    /// </summary>
    [Serializable]
    [DataContract]
    [KnownType(typeof(CertificateUserRequest))]
    [KnownType(typeof(EventFilter))]
    [KnownType(typeof(PasswordUpdateRequest))]
    public class TelbevexRequest
    {
        [DataMember]
        public long RequestID { get; set; }

        [DataMember]
        public virtual object Request { get; set; }
    }
}
