/*
 * Serializable result of a replication query: replication flag, optional lag and server UTC time.
 */
using System;
using System.Runtime.Serialization;

namespace Meltavex.Database.Management.PostgreSql;

[DataContract]
[Serializable]
public class ReplicationStateInfo
{
    [DataMember]
    public bool IsReplicating;
    [DataMember]
    public long? Lag;
    [DataMember]
    public DateTime ServerTimeUtc;
}
