/*
 * Declares a WCF service contract for reading and setting each product's active server, checking
 * recovery state, promoting, recording lost time and listing candidate servers as serializable
 * BackupCandidate records.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Meltavex.SiteManagement.DatabaseManagement;

[Serializable]
[DataContract]
public class BackupCandidate(string server, string product, DateTime lastReported)
{
    [DataMember]
    public readonly string Product = product;
    [DataMember]
    public readonly string Server = server;
    [DataMember]
    public readonly DateTime LastReported = lastReported;
}

[ServiceContract]
public interface IActiveServerManagement
{
    [OperationContract]
    string GetActiveServerName(string product);
    [OperationContract]
    void SetActiveServerName(string product, string serverName);
    [OperationContract]
    bool IsInRecovery();
    [OperationContract]
    void Promote();
    [OperationContract]
    void AuditDataLoss(string userName, string machineName, TimeSpan timeLost);
    /// <summary>
    /// Returns candidates as an array, each pairing a server with a product and its last report
    /// time.
    /// </summary>
    [OperationContract]
    BackupCandidate[] GetActiveServerCandidates(string productName);
}
