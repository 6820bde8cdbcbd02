using System.Linq;

namespace Meltavex.Common.Remoting
{
  /// <summary>
  /// The hop count lets chained proxies see how many times the reachability check was forwarded.
  /// </summary>
  public interface IProxy
  {
    /// <summary>
    /// Verify that the proxy can be contacted from the "far" end.  
    /// <param name="currentHopCount">The number of times this method has been called on behalf of a remote proxy</param>
    /// </summary>
    void ValidateEndpointReachable(int currentHopCount);
  }
}
