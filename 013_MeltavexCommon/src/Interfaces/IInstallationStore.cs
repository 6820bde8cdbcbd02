using Meltavex.Common.Installation;
using System.ServiceModel;


namespace Meltavex.Common.Interfaces {

  /// <summary>
  ///   Provides access to installation information about machines.
  /// </summary>
  [ServiceContract]
  public interface IInstallationStore {

    /// <summary>
    ///   Registers a new machine.
    /// </summary>
    [OperationContract(Name = "Register1")]
    void Register(MachineIdentifier machineIdentifier);

    /// <summary>
    ///   Registers a new machine.
    /// </summary>
    [System.Obsolete("Use the overload of Register that takes a machineIdentifier instead.", false)]
    [OperationContract(Name = "Register2")]
    void Register(string computerSID, string computerName, string siteCode);

    /// <summary>
    ///   Determines whether the machine is authorized.
    /// </summary>
    [OperationContract(Name = "IsAuthorized1")]
    bool IsAuthorized(MachineIdentifier machineIdentifier);

    /// <summary>
    ///   Determines whether the machine is authorized.
    /// </summary>
    [OperationContract(Name = "IsAuthorized2")]
    bool IsAuthorized(MachineIdentifier machineIdentifier, string publicKey);

    /// <summary>
    ///   Determines whether the machine is authorized.
    /// </summary>
    [System.Obsolete("Use the overload of IsAuthorized that takes a machineIdentifier instead.", false)]
    [OperationContract(Name = "IsAuthorized3")]
    bool IsAuthorized(string computerSID, string computerName, string siteCode);

    /// <summary>
    ///   Attempts to get the site code for the given machine
    /// </summary>
    [OperationContract]
    bool TryGetSiteCode(MachineIdentifier machineIdentifier, out string siteCode);


    /// <summary>
    ///   Updates the status of an installation.
    /// </summary>
    [OperationContract(Name = "UpdateInstallationStatus1")]
    void UpdateInstallationStatus(InstallationResult result);


    /// <summary>
    ///   Updates the status of an installation.
    /// </summary>
    [OperationContract(Name = "UpdateInstallationStatus2")]
    void UpdateInstallationStatus(MachineIdentifier machineID, InstallationManifest status);

    /// <summary>
    ///   Authorizes the machine with an activation key and returns the site it belongs to.
    /// </summary>
    [OperationContract]
    TelbevexPostAuthInstallInfo Authorize(MachineInfo machineInfo, string activationKey);

  }

}
