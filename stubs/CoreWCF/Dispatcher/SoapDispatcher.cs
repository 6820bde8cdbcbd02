// Stand-in for CoreWCF (not served on NuGet for net48): the request handling behind UseServiceModel.
// It answers SOAP 1.1 (BasicHttpBinding, text encoding, no addressing headers) posts to the endpoint
// addresses: the operation is found from SOAPAction (else from the body's wrapper element), the
// in-parameters are read and the result and out-parameters written with DataContractSerializer, the
// message inspectors and error handlers that the service behaviours added are run, and each call gets
// a new instance of the implementation type.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using CoreWCF.Channels;
using Microsoft.AspNetCore.Http;

namespace CoreWCF.Dispatcher
{
    internal sealed class SoapDispatcher
    {
        private const string DefaultContractNamespace = "http://tempuri.org/";
        private const string DispatcherFaultNamespace = "http://schemas.microsoft.com/net/2005/12/windowscommunicationfoundation/dispatcher";
        private const int WriteChunkSize = 81920;

        private readonly List<EndpointEntry> _endpoints = new List<EndpointEntry>();

        public SoapDispatcher(IEnumerable<ServiceHostBase> hosts)
        {
            foreach (var host in hosts)
            {
                foreach (var channelDispatcher in host.ChannelDispatchers.OfType<ChannelDispatcher>())
                {
                    var listenUri = channelDispatcher.Endpoint.ListenUri;
                    _endpoints.Add(new EndpointEntry
                    {
                        Host = host,
                        ChannelDispatcher = channelDispatcher,
                        Binding = channelDispatcher.Endpoint.Binding as BasicHttpBinding ?? new BasicHttpBinding(),
                        Path = NormalizePath(listenUri.IsAbsoluteUri ? listenUri.AbsolutePath : listenUri.OriginalString),
                        Operations = GetOperations(channelDispatcher.Endpoint.Contract),
                    });
                }
            }
        }

        public async Task HandleAsync(HttpContext context, RequestDelegate next)
        {
            string soapAction = context.Request.Headers["SOAPAction"].ToString().Trim().Trim('"');
            var endpoint = FindEndpoint(context.Request, soapAction);
            if (endpoint == null)
            {
                await next(context);
                return;
            }

            byte[] body = await ReadBodyAsync(context.Request, endpoint.Binding.MaxReceivedMessageSize);
            if (body == null)
            {
                context.Response.StatusCode = StatusCodes.Status413PayloadTooLarge;
                return;
            }

            var remoteEndpoint = new RemoteEndpointMessageProperty(context.Connection.RemoteIpAddress?.ToString(), context.Connection.RemotePort);

            // Inspectors and the operation run in this one synchronous call, so values that an
            // inspector puts into the logical call context are seen by the operation.
            var reply = Dispatch(endpoint, body, soapAction, remoteEndpoint);

            context.Response.StatusCode = reply.StatusCode;
            if (reply.Body != null)
            {
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.ContentLength = reply.Body.Length;
                // Written in pieces: Kestrel 2.3 on Mono drops the connection when one write exceeds 4 MiB.
                for (int offset = 0; offset < reply.Body.Length; offset += WriteChunkSize)
                    await context.Response.Body.WriteAsync(reply.Body, offset, Math.Min(WriteChunkSize, reply.Body.Length - offset));
            }
        }

        private EndpointEntry FindEndpoint(HttpRequest request, string soapAction)
        {
            if (!HttpMethods.IsPost(request.Method))
                return null;

            // A client given a URL address posts to "<address path>/wcf/<name>" (often with "//").
            string path = NormalizePath(request.PathBase.Add(request.Path).Value);
            var endpoints = _endpoints.Where(e =>
                (string.Equals(path, e.Path, StringComparison.OrdinalIgnoreCase) || path.EndsWith("/wcf" + e.Path, StringComparison.OrdinalIgnoreCase))
                && (e.Binding.Security.Mode != BasicHttpSecurityMode.Transport || request.IsHttps)).ToList();
            // Several contracts of one service may share an address: the one with the operation the SOAPAction names answers.
            return endpoints.FirstOrDefault(e => e.Operations.Any(o => o.Action == soapAction)) ?? endpoints.FirstOrDefault();
        }

        private static string NormalizePath(string path)
        {
            var segments = (path ?? string.Empty).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            return "/" + string.Join("/", segments);
        }

        private static async Task<byte[]> ReadBodyAsync(HttpRequest request, long maxSize)
        {
            if (request.ContentLength > maxSize)
                return null;

            using (var buffer = new MemoryStream())
            {
                var chunk = new byte[81920];
                int read;
                while ((read = await request.Body.ReadAsync(chunk, 0, chunk.Length)) > 0)
                {
                    if (buffer.Length + read > maxSize)
                        return null;
                    buffer.Write(chunk, 0, read);
                }
                return buffer.ToArray();
            }
        }

        private Reply Dispatch(EndpointEntry endpoint, byte[] body, string soapAction, RemoteEndpointMessageProperty remoteEndpoint)
        {
            var version = endpoint.Binding.MessageVersion;
            var inspectors = new IDispatchMessageInspector[0];
            var correlationStates = new object[0];
            var previousContext = OperationContext.Current;
            try
            {
                var request = ReadMessage(body, endpoint.Binding, version, remoteEndpoint);
                var operation = FindOperation(endpoint, soapAction, request.Body);

                OperationContext.Current = new OperationContext(request);
                var instanceContext = new InstanceContext(endpoint.Host);
                inspectors = endpoint.ChannelDispatcher.Endpoints.Snapshot().SelectMany(e => e.DispatchRuntime.MessageInspectors.Snapshot()).ToArray();
                correlationStates = new object[inspectors.Length];
                for (int i = 0; i < inspectors.Length; i++)
                    correlationStates[i] = inspectors[i].AfterReceiveRequest(ref request, null, instanceContext);

                object[] arguments = ReadParameters(operation, request.Body);
                object result = Invoke(endpoint, instanceContext, operation, arguments);

                var replyMessage = new Message(version, new MessageHeaders(), new MessageProperties(), null);
                for (int i = inspectors.Length - 1; i >= 0; i--)
                    inspectors[i].BeforeSendReply(ref replyMessage, correlationStates[i]);

                if (operation.IsOneWay)
                    return new Reply(StatusCodes.Status202Accepted, null);
                return new Reply(StatusCodes.Status200OK, WriteResponse(version, operation, result, arguments));
            }
            catch (Exception error)
            {
                var fault = ProvideFault(endpoint.ChannelDispatcher, error, version);
                for (int i = inspectors.Length - 1; i >= 0; i--)
                    inspectors[i].BeforeSendReply(ref fault, correlationStates[i]);
                return new Reply(StatusCodes.Status500InternalServerError, WriteFault(version, fault.Fault));
            }
            finally
            {
                OperationContext.Current = previousContext;
            }
        }

        private static object Invoke(EndpointEntry endpoint, InstanceContext instanceContext, OperationEntry operation, object[] arguments)
        {
            instanceContext.Instance = Activator.CreateInstance(endpoint.Host.Description.ServiceType);
            try
            {
                return operation.Method.Invoke(instanceContext.Instance, arguments);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            finally
            {
                (instanceContext.Instance as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Every error handler may provide the fault (each sees the one before it), then they are asked to
        /// handle the error until one says it did. Without a provided fault, a FaultException keeps its own
        /// code and reason, and any other exception gives an internal service fault that carries the
        /// exception's message only when IncludeExceptionDetailInFaults is set.
        /// </summary>
        private static Message ProvideFault(ChannelDispatcher channelDispatcher, Exception error, MessageVersion version)
        {
            Message fault = null;
            foreach (var handler in channelDispatcher.ErrorHandlers.ToArray())
                handler.ProvideFault(error, version, ref fault);
            foreach (var handler in channelDispatcher.ErrorHandlers.ToArray())
            {
                if (handler.HandleError(error))
                    break;
            }

            if (fault != null && fault.IsFault)
                return fault;
            if (error is FaultException faultException)
                return Message.CreateMessage(version, faultException.CreateMessageFault(), faultException.Action);
            var reason = channelDispatcher.IncludeExceptionDetailInFaults
                ? error.Message
                : "The server was unable to process the request due to an internal error.";
            return Message.CreateMessage(version, new MessageFault(new FaultCode("InternalServiceFault", DispatcherFaultNamespace), new FaultReason(reason)), null);
        }

        private static Message ReadMessage(byte[] body, BasicHttpBinding binding, MessageVersion version, RemoteEndpointMessageProperty remoteEndpoint)
        {
            var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            using (var reader = XmlDictionaryReader.CreateTextReader(body, 0, body.Length, binding.ReaderQuotas))
            {
                document.Load(reader);
            }

            string envelopeNamespace = version.EnvelopeNamespace;
            var envelope = document.DocumentElement;
            if (envelope == null || envelope.LocalName != "Envelope" || envelope.NamespaceURI != envelopeNamespace)
                throw new ProtocolException(string.Format("The request is not a SOAP 1.1 envelope ({0}).", envelopeNamespace));

            var headers = new MessageHeaders();
            var header = ChildElements(envelope).FirstOrDefault(e => e.LocalName == "Header" && e.NamespaceURI == envelopeNamespace);
            if (header != null)
            {
                foreach (var element in ChildElements(header))
                    headers.Add(new MessageHeaderInfo(element, envelopeNamespace));
            }

            var bodyElement = ChildElements(envelope).FirstOrDefault(e => e.LocalName == "Body" && e.NamespaceURI == envelopeNamespace)
                ?? throw new ProtocolException("The SOAP envelope has no body.");

            var properties = new MessageProperties { [RemoteEndpointMessageProperty.Name] = remoteEndpoint };
            return new Message(version, headers, properties, ChildElements(bodyElement).FirstOrDefault());
        }

        private static IEnumerable<XmlElement> ChildElements(XmlElement element)
        {
            return element.ChildNodes.OfType<XmlElement>();
        }

        private static OperationEntry FindOperation(EndpointEntry endpoint, string soapAction, XmlElement body)
        {
            OperationEntry operation = null;
            if (!string.IsNullOrEmpty(soapAction))
                operation = endpoint.Operations.FirstOrDefault(o => o.Action == soapAction);
            if (operation == null && body != null)
                operation = endpoint.Operations.FirstOrDefault(o => o.Name == body.LocalName && o.Namespace == body.NamespaceURI);
            if (operation == null)
                throw new ActionNotSupportedException(string.Format("No operation at '{0}' answers the action '{1}' (body element '{2}').", endpoint.Path, soapAction, body?.Name));
            return operation;
        }

        private static object[] ReadParameters(OperationEntry operation, XmlElement wrapper)
        {
            var parameters = operation.Method.GetParameters();
            var arguments = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                var parameter = parameters[i];
                var type = ValueType(parameter.ParameterType);
                arguments[i] = type.IsValueType ? Activator.CreateInstance(type) : null;
                if (parameter.IsOut && parameter.ParameterType.IsByRef || wrapper == null)
                    continue;

                var element = ChildElements(wrapper).FirstOrDefault(e => e.LocalName == parameter.Name);
                if (element == null)
                    continue;

                var serializer = new DataContractSerializer(type, parameter.Name, element.NamespaceURI);
                using (var reader = new XmlNodeReader(element))
                {
                    arguments[i] = serializer.ReadObject(reader, false);
                }
            }
            return arguments;
        }

        private static byte[] WriteResponse(MessageVersion version, OperationEntry operation, object result, object[] arguments)
        {
            return WriteEnvelope(version, writer =>
            {
                writer.WriteStartElement(operation.Name + "Response", operation.Namespace);
                if (operation.Method.ReturnType != typeof(void))
                    new DataContractSerializer(operation.Method.ReturnType, operation.Name + "Result", operation.Namespace).WriteObject(writer, result);

                var parameters = operation.Method.GetParameters();
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (!parameters[i].ParameterType.IsByRef)
                        continue;
                    new DataContractSerializer(ValueType(parameters[i].ParameterType), parameters[i].Name, operation.Namespace).WriteObject(writer, arguments[i]);
                }
                writer.WriteEndElement();
            });
        }

        private static byte[] WriteFault(MessageVersion version, MessageFault fault)
        {
            return WriteEnvelope(version, writer =>
            {
                writer.WriteStartElement("s", "Fault", version.EnvelopeNamespace);
                writer.WriteStartElement("faultcode", string.Empty);
                string ns = fault.Code.Namespace;
                if (string.IsNullOrEmpty(ns))
                {
                    writer.WriteString(fault.Code.Name);
                }
                else if (ns == version.EnvelopeNamespace)
                {
                    writer.WriteString("s:" + fault.Code.Name);
                }
                else
                {
                    writer.WriteAttributeString("xmlns", "a", null, ns);
                    writer.WriteString("a:" + fault.Code.Name);
                }
                writer.WriteEndElement();
                writer.WriteStartElement("faultstring", string.Empty);
                writer.WriteAttributeString("xml", "lang", null, "en-US");
                writer.WriteString(fault.Reason.ToString());
                writer.WriteEndElement();
                writer.WriteEndElement();
            });
        }

        private static byte[] WriteEnvelope(MessageVersion version, Action<XmlDictionaryWriter> writeBody)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = XmlDictionaryWriter.CreateTextWriter(stream, new UTF8Encoding(false), false))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("s", "Envelope", version.EnvelopeNamespace);
                    writer.WriteStartElement("s", "Body", version.EnvelopeNamespace);
                    writeBody(writer);
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
                return stream.ToArray();
            }
        }

        private static Type ValueType(Type parameterType)
        {
            return parameterType.IsByRef ? parameterType.GetElementType() : parameterType;
        }

        /// <summary>
        /// The operations of a contract and of the contracts it extends. A contract's name and
        /// namespace come from its ServiceContract attribute (default: the interface name and
        /// http://tempuri.org/), an operation's name and action from its OperationContract attribute
        /// (default: the method name and namespace + contract + "/" + name). The attributes are taken
        /// by name, so System.ServiceModel's and CoreWCF's both count; a contract without any
        /// OperationContract attribute offers all its methods.
        /// </summary>
        private static List<OperationEntry> GetOperations(Type contract)
        {
            var operations = new List<OperationEntry>();
            foreach (var type in new[] { contract }.Concat(contract.GetInterfaces()))
            {
                var contractAttribute = FindAttribute(type, "ServiceContractAttribute");
                string contractName = GetString(contractAttribute, "Name") ?? type.Name;
                string contractNamespace = GetString(contractAttribute, "Namespace") ?? DefaultContractNamespace;
                var methods = type.GetMethods();
                bool marked = methods.Any(m => FindAttribute(m, "OperationContractAttribute") != null);
                foreach (var method in methods)
                {
                    var operationAttribute = FindAttribute(method, "OperationContractAttribute");
                    if (marked && operationAttribute == null)
                        continue;
                    string name = GetString(operationAttribute, "Name") ?? method.Name;
                    string action = GetString(operationAttribute, "Action")
                        ?? contractNamespace + (contractNamespace.EndsWith("/") ? string.Empty : "/") + contractName + "/" + name;
                    bool isOneWay = operationAttribute?.GetType().GetProperty("IsOneWay")?.GetValue(operationAttribute) as bool? ?? false;
                    operations.Add(new OperationEntry { Method = method, Name = name, Namespace = contractNamespace, Action = action, IsOneWay = isOneWay });
                }
            }
            return operations;
        }

        private static object FindAttribute(MemberInfo member, string attributeName)
        {
            return member.GetCustomAttributes(false).FirstOrDefault(a => a.GetType().Name == attributeName);
        }

        private static string GetString(object attribute, string property)
        {
            var value = attribute?.GetType().GetProperty(property)?.GetValue(attribute) as string;
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private sealed class EndpointEntry
        {
            public ServiceHostBase Host;
            public ChannelDispatcher ChannelDispatcher;
            public BasicHttpBinding Binding;
            public string Path;
            public List<OperationEntry> Operations;
        }

        private sealed class OperationEntry
        {
            public MethodInfo Method;
            public string Name;
            public string Namespace;
            public string Action;
            public bool IsOneWay;
        }

        private sealed class Reply
        {
            public Reply(int statusCode, byte[] body)
            {
                StatusCode = statusCode;
                Body = body;
            }

            public int StatusCode { get; }

            public byte[] Body { get; }
        }
    }

    /// <summary>
    /// The request is not a SOAP message the endpoint can read.
    /// </summary>
    internal sealed class ProtocolException : Exception
    {
        public ProtocolException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// No operation of the endpoint answers the request's action.
    /// </summary>
    internal sealed class ActionNotSupportedException : Exception
    {
        public ActionNotSupportedException(string message) : base(message)
        {
        }
    }
}
