// Stand-in for CoreWCF (not served on NuGet for net48): the CoreWCF.Channels members that
// 020_MeltavexRemotingServerWcf calls, written from those callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;

namespace CoreWCF.Channels
{
    /// <summary>
    /// A binding: the timeouts every binding has, and the SOAP version it speaks.
    /// </summary>
    public abstract class Binding
    {
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(1);

        public TimeSpan OpenTimeout { get; set; } = DefaultTimeout;

        public TimeSpan CloseTimeout { get; set; } = DefaultTimeout;

        public TimeSpan SendTimeout { get; set; } = DefaultTimeout;

        public TimeSpan ReceiveTimeout { get; set; } = TimeSpan.FromMinutes(10);

        internal abstract MessageVersion MessageVersion { get; }
    }

    /// <summary>
    /// Parameters that service behaviours hand to the bindings.
    /// </summary>
    public class BindingParameterCollection : Collection<object>
    {
    }

    /// <summary>
    /// The SOAP envelope version of a message. Only SOAP 1.1 without addressing (BasicHttpBinding) is spoken.
    /// </summary>
    public sealed class MessageVersion
    {
        internal static MessageVersion Soap11 { get; } = new MessageVersion("http://schemas.xmlsoap.org/soap/envelope/");

        private MessageVersion(string envelopeNamespace)
        {
            EnvelopeNamespace = envelopeNamespace;
        }

        internal string EnvelopeNamespace { get; }

        public override string ToString()
        {
            return "Soap11 (" + EnvelopeNamespace + ")";
        }
    }

    /// <summary>
    /// The code and reason of a fault, as written into a fault message.
    /// </summary>
    public class MessageFault
    {
        internal MessageFault(FaultCode code, FaultReason reason)
        {
            Code = code;
            Reason = reason;
        }

        internal FaultCode Code { get; }

        internal FaultReason Reason { get; }
    }

    /// <summary>
    /// A SOAP message: a request as read from the wire (headers, properties and body), or a fault
    /// made by an error handler.
    /// </summary>
    public class Message
    {
        internal Message(MessageVersion version, MessageHeaders headers, MessageProperties properties, XmlElement body)
        {
            Version = version;
            Headers = headers;
            Properties = properties;
            Body = body;
        }

        public MessageHeaders Headers { get; }

        public MessageProperties Properties { get; }

        internal MessageVersion Version { get; }

        internal bool IsFault
        {
            get { return Fault != null; }
        }

        /// <summary>
        /// The first element of the SOAP body of a request.
        /// </summary>
        internal XmlElement Body { get; }

        internal MessageFault Fault { get; private set; }

        internal string Action { get; private set; }

        public static Message CreateMessage(MessageVersion version, MessageFault fault, string action)
        {
            if (fault == null)
                throw new ArgumentNullException(nameof(fault));
            return new Message(version ?? MessageVersion.Soap11, new MessageHeaders(), new MessageProperties(), null) { Fault = fault, Action = action };
        }
    }

    /// <summary>
    /// What is known about one SOAP header without reading its content.
    /// </summary>
    public class MessageHeaderInfo
    {
        internal MessageHeaderInfo(XmlElement element, string envelopeNamespace)
        {
            Element = element;
            Name = element.LocalName;
            Namespace = element.NamespaceURI;
            Actor = element.GetAttribute("actor", envelopeNamespace);
            var mustUnderstand = element.GetAttribute("mustUnderstand", envelopeNamespace);
            MustUnderstand = mustUnderstand == "1" || mustUnderstand == "true";
        }

        public string Name { get; }

        public string Namespace { get; }

        /// <summary>
        /// The SOAP 1.1 actor the header is meant for; empty for the ultimate receiver.
        /// </summary>
        public string Actor { get; }

        internal bool MustUnderstand { get; }

        internal XmlElement Element { get; }
    }

    /// <summary>
    /// The headers of a message, in the order they were sent.
    /// </summary>
    public sealed class MessageHeaders : IEnumerable<MessageHeaderInfo>
    {
        private readonly List<MessageHeaderInfo> _headers = new List<MessageHeaderInfo>();

        internal void Add(MessageHeaderInfo header)
        {
            _headers.Add(header);
        }

        /// <summary>
        /// Reads the content of the header with the given name and namespace that is meant for one of
        /// the given actors (any actor when none is given) with DataContractSerializer.
        /// </summary>
        public T GetHeader<T>(string name, string ns, params string[] actors)
        {
            var header = _headers.FirstOrDefault(h => h.Name == name && h.Namespace == (ns ?? string.Empty)
                && (actors == null || actors.Length == 0 || actors.Contains(h.Actor)));
            if (header == null)
                throw new KeyNotFoundException(string.Format("The message has no header '{0}' in namespace '{1}' for actor(s) '{2}'.", name, ns, string.Join(", ", actors ?? new string[0])));

            var serializer = new DataContractSerializer(typeof(T), name, ns ?? string.Empty);
            using (var reader = new XmlNodeReader(header.Element))
            {
                return (T)serializer.ReadObject(reader, true);
            }
        }

        public IEnumerator<MessageHeaderInfo> GetEnumerator()
        {
            return _headers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Named properties of a message (not sent on the wire).
    /// </summary>
    public sealed class MessageProperties : Dictionary<string, object>
    {
        public bool TryGetValue<TProperty>(string name, out TProperty property)
        {
            if (base.TryGetValue(name, out object value) && value is TProperty typed)
            {
                property = typed;
                return true;
            }
            property = default(TProperty);
            return false;
        }
    }

    /// <summary>
    /// The address and port the request came from.
    /// </summary>
    public sealed class RemoteEndpointMessageProperty
    {
        public const string Name = "System.ServiceModel.Channels.RemoteEndpointMessageProperty";

        internal RemoteEndpointMessageProperty(string address, int port)
        {
            Address = address;
            Port = port;
        }

        public string Address { get; }

        internal int Port { get; }
    }
}
