/*
 * Wraps the sink that the next provider in a client channel chain creates in an
 * HttpErrorMessageSink; RemotingHelper chains it after the binary formatter in its HTTP client
 * channel.
 */
using System.Collections;
using System.Runtime.Remoting.Channels;

namespace Meltavex.Common.Remoting
{
  public class HttpErrorMessageSinkProvider : IClientChannelSinkProvider
  {
    private IClientChannelSinkProvider _next;

    public HttpErrorMessageSinkProvider() { }

    /// <summary>
    /// Configuration properties and provider data are accepted but not used.
    /// </summary>
    public HttpErrorMessageSinkProvider(IDictionary properties, ICollection providerData) { }

    public IClientChannelSink CreateSink(IChannelSender channel, string url, object remoteChannelData)
    {
      // Next must be set before this runs, because the downstream sink is built first and then
      // wrapped.
      IClientChannelSink nextSink = _next.CreateSink(channel, url, remoteChannelData);
      return new HttpErrorMessageSink(nextSink);
    }

    public IClientChannelSinkProvider Next
    {
      get
      {
        return _next;
      }
      set
      {
        _next = value;
      }
    }
  }
}
