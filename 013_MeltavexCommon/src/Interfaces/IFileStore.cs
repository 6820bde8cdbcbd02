using System;


namespace Meltavex.Common.Interfaces {

  /// <summary>
  ///   Provides capability of moving files to and from a machine's file store.
  /// </summary>
  public interface IFileStore {

    /// <summary>
    ///   Gets a file from the machine's file store.
    /// </summary>
    byte[] GetFile(string machineSID, string file, TimeSpan? maxTimeWait, int page, out int totalPages);

    /// <summary>
    ///   Gets a file from the machine's file store.
    /// </summary>
    byte[] GetFile(string machineSID, string file, VersionQualifier versionQualifier, TimeSpan? maxTimeWait, int page, out int totalPages);

    /// <summary>
    ///   Gets information about a file in the machine's file store.
    /// </summary>
    FileInformation GetFileInformation(string machineSID, string file);

    /// <summary>
    ///   Gets information about a file in the machine's file store.
    /// </summary>
    FileInformation GetFileInformation(string machineSID, string file, VersionQualifier versionQualifier);

    /// <summary>
    ///   Sends a file to the machine's file store.
    /// </summary>
    void UploadFile(Guid sendingSite, string product, string file, int page, int totalPages, byte[] data);

  }

}
