namespace Meltavex.Common.Remoting
{
  /// <summary>
  /// This static class defines the name under which the Proxy service is hosted
  /// </summary>
  public static class Proxy
  {
    /// <summary>
    /// Hosts and clients must use the same name for the service to be found.
    /// </summary>
    public readonly static string IProxyMoniker = "IProxyHost";
  }
}
