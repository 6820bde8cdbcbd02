namespace Meltavex.Remoting.Server.Wcf
{
    using CoreWCF;
    using CoreWCF.Channels;
    using CoreWCF.Dispatcher;

    using Meltavex.Remote.Client;

    /// <summary>
    /// Copies the client's custom SOAP headers and address into RemotingCallContext before each
    /// operation runs.
    /// </summary>
    internal class TokenValidationInspector : IDispatchMessageInspector
    {
        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            // Check SOAP Headers (application-specific data added to method calls)
            foreach (MessageHeaderInfo messageHeaderInfo in request.Headers)
            {
                // Only headers whose actor is exactly "Meltavex" are copied. All other headers are
                // ignored.
                if (messageHeaderInfo.Actor == "Meltavex")
                {
                    // '@' cannot appear in an XML element name, so clients send it as "_at_". For
                    // example, header "user_at_host" is stored under the key "user@host".
                    RemotingCallContext.SetData(
                        messageHeaderInfo.Name.Replace("_at_", "@"),
                        request.Headers.GetHeader<string>(
                            messageHeaderInfo.Name, // Name
                            messageHeaderInfo.Namespace, // Namespace
                            messageHeaderInfo.Actor)); // Actor
                }
            }

            // Get the IP address of the remote client
            if (OperationContext.Current.IncomingMessageProperties.TryGetValue(RemoteEndpointMessageProperty.Name, out RemoteEndpointMessageProperty property))
            {
                // Stored after the header loop, so this call comes after any header with the same
                // key. When the endpoint property is absent, no address is stored.
                RemotingCallContext.SetData("ClientIPAddress", property.Address);
            }

            // This value is used to correlate BeforeSendReply with AfterReceiveRequest calls.
            // The same object is passed to the BeforeSendReply method once the method is invoked and a return value is returned.
            // It should not matter whether or not we return null, since we're not processing the reply.
            return null;
        }

        /// <summary>
        /// The reply is sent unchanged, and the null correlation state from AfterReceiveRequest is
        /// not read.
        /// </summary>
        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            // No processing logic for sent reply
        }
    }
}
