using Meltavex.Common.Installation;


namespace Meltavex.Common.Interfaces {

  /// <summary>
  ///   Provides access to installation information about machines.
  /// </summary>
  public interface IInstallationStore {

    /// <summary>
    ///   Registers a new machine.
    /// </summary>
    void Register(MachineIdentifier machineIdentifier);

    /// <summary>
    ///   Registers a new machine.
    /// </summary>
    [System.Obsolete("Use the overload of Register that takes a machineIdentifier instead.", false)]
    void Register(string computerSID, string computerName, string siteCode);

    /// <summary>
    ///   Determines whether the machine is authorized.
    /// </summary>
    bool IsAuthorized(MachineIdentifier machineIdentifier);

    /// <summary>
    ///   Determines whether the machine is authorized.
    /// </summary>
    bool IsAuthorized(MachineIdentifier machineIdentifier, string publicKey);

    /// <summary>
    ///   Determines whether the machine is authorized.
    /// </summary>
    [System.Obsolete("Use the overload of IsAuthorized that takes a machineIdentifier instead.", false)]
    bool IsAuthorized(string computerSID, string computerName, string siteCode);

    /// <summary>
    ///   Attempts to get the site code for the given machine
    /// </summary>
    bool TryGetSiteCode(MachineIdentifier machineIdentifier, out string siteCode);


    /// <summary>
    ///   Updates the status of an installation.
    /// </summary>
    void UpdateInstallationStatus(InstallationResult result);


    /// <summary>
    ///   Updates the status of an installation.
    /// </summary>
    void UpdateInstallationStatus(MachineIdentifier machineID, InstallationManifest status);

    /// <summary>
    ///   Authorizes the machine with an activation key and returns the site it belongs to.
    /// </summary>
    TelbevexPostAuthInstallInfo Authorize(MachineInfo machineInfo, string activationKey);

  }

}
