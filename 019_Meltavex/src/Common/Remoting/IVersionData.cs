using System;

namespace Meltavex.Common.Remoting
{
  /// <summary>
  /// An interface that can be applied to various objects that are supposed to support version
  /// inspection in a remote service.
  /// 
  /// </summary>
  public interface IVersionData
  {
    /// <summary>
    /// Retrieve the version of the server it is running on
    /// </summary>
    /// <returns></returns>
    Version ReadVersion();
  }
}
