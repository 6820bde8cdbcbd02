/*
 * WCF contract that returns replication state for the given standby addresses. The out-parameter
 * overload is marked obsolete as an error, so any call to it fails to compile.
 */
using System;
using System.Net;
using System.ServiceModel;

namespace Meltavex.Database.Management.PostgreSql;

[ServiceContract]
public interface IDatabaseReplication
{
    [OperationContract]
    ReplicationStateInfo GetReplicationLagInBytes(IPAddress[] standByIps);

    [Obsolete("Use GetReplicationLagInBytes with ReplicationStateInfo return type instead", true)]
    void GetReplicationLagInBytes(IPAddress[] standByIps, out bool isReplicating, out long? lag, out DateTime serverTimeUtc);
}
