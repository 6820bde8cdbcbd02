using System;

namespace Meltavex.Remote.Client.Wcf
{
    /// <summary>
    /// A proxy handed out by WcfClient together with the interceptor that owns its channel factory;
    /// disposing it closes that factory.
    /// </summary>
    internal class ProxyWrapper<T> : IDisposable
    {
        public T Proxy { get; set; }

        public WcfChannelProxy<T> WcfChannelProxy { get; set; }

        public void Dispose()
        {
            WcfChannelProxy?.Close();
        }
    }
}
