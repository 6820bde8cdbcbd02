using System;
using Meltavex.Common.Installation;

namespace Meltavex.Common.Interfaces
{
  /// <summary>
  /// Description of InstallationResult.
  /// </summary>
  [Serializable()]
  public class InstallationResult
  {
    /// <summary>
    /// Information about the target machine
    /// </summary>
    private MachineIdentifier _machineID;
    private string _manifestVersion;
    /// <summary>
    /// A new result reports Processing until a status is assigned.
    /// </summary>
    private Status _reportedStatus = Status.Processing;
    private string _productName;
    private string _packageName;
    private string _comment;
    private Exception _lastException;

    /// <summary>
    /// A set of well known status messages that can or may be reported by the status server.
    /// The specific item referred to here will reflect the message observed.
    /// </summary>
    public enum Status
    {
      /// <summary>
      /// The numbers are explicit so reported values keep their meaning. Reordering or renumbering
      /// would change what the server reads.
      /// </summary>
      Error = 0,
      Downloading = 1,
      Processing = 2,
      Waiting = 3,
      Installed = 4,
      // New features are detected but not installed.  This notifies indicates to the server that a reboot is required.
      Prepared = 5,
      PostProcessing = 6
    }
    /// <summary>
    /// Every constructor builds and signs a MachineIdentifier, which can query the domain, so
    /// creating a result may be slow.
    /// </summary>
    public InstallationResult()
    {
      _machineID = MachineIdentifier.GetIdentifier();
    }

    public InstallationResult(string product)
    {
      _productName = product;
      _machineID = MachineIdentifier.GetIdentifier();
    }

    public InstallationResult(string product, string package)
    {
      _productName = product;
      _packageName = package;
      _machineID = MachineIdentifier.GetIdentifier();
    }

    public MachineIdentifier MachineIdentification
    {
      get { return _machineID; }
    }

    public string ManifestVersion
    {
      get { return _manifestVersion; }
      set { _manifestVersion = value; }
    }

    public Status ReportedStatus
    {
      get { return _reportedStatus; }
      set { _reportedStatus = value; }
    }

    public string ProductName
    {
      get { return _productName; }
      set { _productName = value; }
    }

    public string PackageName
    {
      get { return _packageName; }
      set { _packageName = value; }
    }

    public string Comment
    {
      get { return _comment; }
      set { _comment = value; }
    }

    public Exception LastException
    {
      get { return _lastException; }
      set { _lastException = value; }
    }
  }
}
