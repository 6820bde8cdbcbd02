using System;

namespace Meltavex.Common.Remoting
{
  /// <summary>
  /// An interface to allow testing connections to different services/applications for bandwidth/performance issues
  /// </summary>
  public interface IRemoteDiagnostics
  {
    /// <summary>
    /// Test a remote connection
    /// </summary>
    void Test();
    /// <summary>
    /// Post a bigger block of data to the server
    /// </summary>
    /// <param name="buffer">Buffer of data to test against</param>
    void Test(byte[] buffer);

  }
}
