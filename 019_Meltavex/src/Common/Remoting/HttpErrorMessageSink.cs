using System.Collections;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;

namespace Meltavex.Common.Remoting
{
  /// <summary>
  /// Client channel sink between the binary formatter and the HTTP transport. It hands every call on
  /// to the next sink; when the server answers with a text page (such as a web server's error page)
  /// instead of a remoting message, it throws a RemotingException carrying that text, where the
  /// binary formatter would only report an invalid binary format.
  /// </summary>
  public class HttpErrorMessageSink : IClientChannelSink
  {
    private readonly IClientChannelSink _next;

    public HttpErrorMessageSink(IClientChannelSink next)
    {
      _next = next;
    }

    public IClientChannelSink NextChannelSink
    {
      get { return _next; }
    }

    public IDictionary Properties
    {
      get { return _next.Properties; }
    }

    public void ProcessMessage(IMessage msg, ITransportHeaders requestHeaders, Stream requestStream, out ITransportHeaders responseHeaders, out Stream responseStream)
    {
      _next.ProcessMessage(msg, requestHeaders, requestStream, out responseHeaders, out responseStream);
      ThrowOnTextResponse(responseHeaders, responseStream);
    }

    public void AsyncProcessRequest(IClientChannelSinkStack sinkStack, IMessage msg, ITransportHeaders headers, Stream stream)
    {
      sinkStack.Push(this, null);
      _next.AsyncProcessRequest(sinkStack, msg, headers, stream);
    }

    public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack, object state, ITransportHeaders headers, Stream stream)
    {
      try
      {
        ThrowOnTextResponse(headers, stream);
      }
      catch (RemotingException e)
      {
        sinkStack.DispatchException(e);
        return;
      }
      sinkStack.AsyncProcessResponse(headers, stream);
    }

    public Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
    {
      return _next.GetRequestStream(msg, headers);
    }

    private static void ThrowOnTextResponse(ITransportHeaders headers, Stream stream)
    {
      string contentType = headers == null ? null : headers["Content-Type"] as string;
      if (contentType == null || !contentType.StartsWith("text/", System.StringComparison.OrdinalIgnoreCase) || stream == null)
      {
        return;
      }

      string text;
      using (var reader = new StreamReader(stream))
      {
        text = reader.ReadToEnd();
      }
      throw new RemotingException(string.Format("The server answered with {0} {1} ({2}) instead of a remoting message: {3}",
        headers["__StatusCode"], headers["__StatusText"], contentType, text));
    }
  }
}
