// Stand-in for CoreWCF (not served on NuGet for net48): the CoreWCF namespace members that
// 020_MeltavexRemotingServerWcf calls, written from those callers.
using System;
using System.Threading;
using CoreWCF.Channels;
using CoreWCF.Collections.Generic;
using CoreWCF.Description;
using CoreWCF.Dispatcher;

namespace CoreWCF
{
    /// <summary>
    /// A SOAP fault: the code names the kind of error, the reason describes it.
    /// </summary>
    public class FaultException : Exception
    {
        public FaultException(FaultReason reason, FaultCode code)
            : base(reason?.ToString())
        {
            Reason = reason ?? throw new ArgumentNullException(nameof(reason));
            Code = code ?? throw new ArgumentNullException(nameof(code));
        }

        internal FaultCode Code { get; }

        internal FaultReason Reason { get; }

        /// <summary>
        /// The action of the fault message; null when none was given (SOAP 1.1 does not send it).
        /// </summary>
        public string Action { get; }

        public MessageFault CreateMessageFault()
        {
            return new MessageFault(Code, Reason);
        }
    }

    /// <summary>
    /// The text of a fault.
    /// </summary>
    public class FaultReason
    {
        private readonly string _text;

        public FaultReason(string text)
        {
            _text = text ?? throw new ArgumentNullException(nameof(text));
        }

        public override string ToString()
        {
            return _text;
        }
    }

    /// <summary>
    /// The code of a fault, a qualified name: the SOAP 1.1 faultcode element holds it as prefix:name
    /// with the prefix bound to Namespace.
    /// </summary>
    public class FaultCode
    {
        public FaultCode(string name, string ns)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));
            Name = name;
            Namespace = ns ?? string.Empty;
        }

        internal string Name { get; }

        internal string Namespace { get; }
    }

    /// <summary>
    /// The channel a request came in on, as handed to message inspectors.
    /// </summary>
    public interface IClientChannel
    {
    }

    /// <summary>
    /// The context of one service instance. Each call gets a new instance of the implementation,
    /// created after the message inspectors have run.
    /// </summary>
    public sealed class InstanceContext
    {
        internal InstanceContext(ServiceHostBase host)
        {
            Host = host;
        }

        internal ServiceHostBase Host { get; }

        internal object Instance { get; set; }
    }

    /// <summary>
    /// The context of the call being dispatched on this logical thread.
    /// </summary>
    public sealed class OperationContext
    {
        private static readonly AsyncLocal<OperationContext> _current = new AsyncLocal<OperationContext>();

        internal OperationContext(Message request)
        {
            IncomingMessageProperties = request.Properties;
        }

        public static OperationContext Current
        {
            get { return _current.Value; }
            internal set { _current.Value = value; }
        }

        /// <summary>
        /// The properties of the request, among them RemoteEndpointMessageProperty.Name.
        /// </summary>
        public MessageProperties IncomingMessageProperties { get; }
    }

    /// <summary>
    /// The host of one implementation type: its description (with the service behaviours) and one
    /// channel dispatcher for each endpoint.
    /// </summary>
    public class ServiceHostBase
    {
        internal ServiceHostBase(Type serviceType)
        {
            Description = new ServiceDescription(serviceType);
            ChannelDispatchers = new SynchronizedCollection<ChannelDispatcherBase>();
        }

        public ServiceDescription Description { get; }

        public SynchronizedCollection<ChannelDispatcherBase> ChannelDispatchers { get; }
    }

    /// <summary>
    /// None: plain HTTP. Transport: HTTPS; the dispatcher answers such an endpoint only over HTTPS.
    /// </summary>
    public enum BasicHttpSecurityMode
    {
        None,
        Transport,
    }

    /// <summary>
    /// How a client proves who it is at the transport level; the stand-in asks for no credential.
    /// </summary>
    public enum HttpClientCredentialType
    {
        None,
    }

    public sealed class HttpTransportSecurity
    {
        public HttpClientCredentialType ClientCredentialType { get; set; } = HttpClientCredentialType.None;
    }

    public sealed class BasicHttpSecurity
    {
        public BasicHttpSecurityMode Mode { get; set; } = BasicHttpSecurityMode.None;

        public HttpTransportSecurity Transport { get; } = new HttpTransportSecurity();
    }

    /// <summary>
    /// SOAP 1.1 over HTTP with text encoding. The dispatcher enforces MaxReceivedMessageSize on the
    /// request body and ReaderQuotas while reading it; Transport security means the listener is HTTPS
    /// (set up on Kestrel by the caller).
    /// </summary>
    public class BasicHttpBinding : Binding
    {
        public long MaxReceivedMessageSize { get; set; } = 65536;

        public int MaxBufferSize { get; set; } = 65536;

        public System.Xml.XmlDictionaryReaderQuotas ReaderQuotas { get; } = new System.Xml.XmlDictionaryReaderQuotas();

        public BasicHttpSecurity Security { get; } = new BasicHttpSecurity();

        internal override MessageVersion MessageVersion
        {
            get { return MessageVersion.Soap11; }
        }
    }
}
