/*
 * Exposes the fixed moniker string used to name the IProxy host.
 */
namespace Meltavex.Remote.Client
{
    public static class Proxy
    {
        public static readonly string IProxyMoniker = "IProxyHost";
    }
}
