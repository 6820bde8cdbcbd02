using System;
using System.ServiceModel;


namespace Meltavex.Common.Interfaces {

  /// <summary>
  ///   Provides capability of moving files to and from a machine's file store.
  /// </summary>
  [ServiceContract]
  public interface IFileStore {

    /// <summary>
    ///   Gets a file from the machine's file store.
    /// </summary>
    [OperationContract(Name = "GetFile1")]
    byte[] GetFile(string machineSID, string file, TimeSpan? maxTimeWait, int page, out int totalPages);

    /// <summary>
    ///   Gets a file from the machine's file store.
    /// </summary>
    [OperationContract(Name = "GetFile2")]
    byte[] GetFile(string machineSID, string file, VersionQualifier versionQualifier, TimeSpan? maxTimeWait, int page, out int totalPages);

    /// <summary>
    ///   Gets information about a file in the machine's file store.
    /// </summary>
    [OperationContract(Name = "GetFileInformation1")]
    FileInformation GetFileInformation(string machineSID, string file);

    /// <summary>
    ///   Gets information about a file in the machine's file store.
    /// </summary>
    [OperationContract(Name = "GetFileInformation2")]
    FileInformation GetFileInformation(string machineSID, string file, VersionQualifier versionQualifier);

    /// <summary>
    ///   Sends a file to the machine's file store.
    /// </summary>
    [OperationContract]
    void UploadFile(Guid sendingSite, string product, string file, int page, int totalPages, byte[] data);

  }

}
