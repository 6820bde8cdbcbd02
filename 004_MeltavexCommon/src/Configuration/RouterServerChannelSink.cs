/*
 * Implements a .NET Remoting server channel sink that forwards incoming calls to another remoting
 * endpoint instead of dispatching them locally. RouterServerChannelSinkProvider reads the
 * destination from its properties, either a product name resolved through ConnectPointManager or a
 * fixed address and port, and builds a RouterServerChannelSink for each channel. For each call
 * carrying a __Uri, the sink rewrites that URI to the destination and sends the message through
 * the first registered sender channel that accepts it, then returns the reply. Calls without a URI
 * pass to the next sink in the chain.
 */
using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using Meltavex.Common.Remoting;

namespace Meltavex.Common.Configuration
{
    public class RouterServerChannelSinkProvider : IServerChannelSinkProvider
    {
        #region Declarations
        /// <summary>
        /// Set by remoting through Next when providers are chained.
        /// </summary>
        private IServerChannelSinkProvider destinationProvider;
        readonly string _destinationAddress;
        readonly int _destinationPort;
        readonly string _destinationProduct;
        #endregion

        #region Setup
        public RouterServerChannelSinkProvider()
        {
        }
        /// <summary>
        /// Leaves the product unset, so the sink routes to this fixed address and port.
        /// </summary>
        public RouterServerChannelSinkProvider(string destinationAddress, int destinationPort)
        {
            _destinationAddress = destinationAddress;
            _destinationPort = destinationPort;
        }

        public RouterServerChannelSinkProvider(IDictionary properties)
            : this(properties, null)
        {
        }

        /// <summary>
        /// Keys come from the channel's remoting configuration; providerData is not used. A
        /// destinationProduct alone is enough; otherwise both destinationAddress and
        /// destinationPort must be non-empty, for example "host" and "9000".
        /// </summary>
        public RouterServerChannelSinkProvider(IDictionary properties, ICollection providerData)
        {
            if (properties.Contains("destinationProduct"))
            {
                _destinationProduct = Convert.ToString(properties["destinationProduct"]);
            }

            if (properties.Contains("destinationAddress"))
            {
                _destinationAddress = Convert.ToString(properties["destinationAddress"]);
            }

            string destinationPort = null;
            if (properties.Contains("destinationPort"))
            {
                destinationPort = Convert.ToString((properties["destinationPort"]));
            }

            if (string.IsNullOrEmpty(_destinationProduct))
            {
                if (string.IsNullOrEmpty(_destinationAddress) || string.IsNullOrEmpty(destinationPort))
                {
                    throw new ArgumentException("Invalid router channel destination configuration.");
                }
            }

            // The port is parsed whenever it is present, even alongside a product, and a
            // non-numeric value throws FormatException.
            if (properties.Contains("destinationPort"))
            {
                _destinationPort = int.Parse(destinationPort);
            }
        }
        #endregion
        #region Accessors
        public string DestinationAddress
        {
            get
            {
                return _destinationAddress;
            }
        }

        public int DestinationPort
        {
            get
            {
                return _destinationPort;
            }
        }

        public string DestinationProduct
        {
            get
            {
                return _destinationProduct;
            }
        }

        public IServerChannelSinkProvider Next
        {
            get
            {
                return destinationProvider;
            }
            set
            {
                destinationProvider = value;
            }
        }
        #endregion
        #region Core methods

        /// <summary>
        /// The router publishes no channel data.
        /// </summary>
        public void GetChannelData(IChannelDataStore channelData)
        {
        }

        /// <summary>
        /// If the next provider yields no sink, no router sink is created. With no next provider,
        /// the router sink ends the chain with a null destination sink.
        /// </summary>
        public IServerChannelSink CreateSink(IChannelReceiver channel)
        {
            IServerChannelSink destinationSink = null;

            if (destinationProvider != null)
            {
                destinationSink = destinationProvider.CreateSink(channel);
                if (destinationSink == null)
                {
                    return null;
                }
            }

            return new RouterServerChannelSink(this, destinationSink);
        }
        #endregion
    }

    public class RouterServerChannelSink : BaseChannelObjectWithProperties, IServerChannelSink
    {
        #region Declarations
        IServerChannelSink destinationSink;

        RouterServerChannelSinkProvider provider;
        #endregion

        #region Setup
        public RouterServerChannelSink(IServerChannelSinkProvider provider, IServerChannelSink next)
        {
            // The as cast yields null when any other provider type is passed in.
            this.provider = provider as RouterServerChannelSinkProvider;
            destinationSink = next;
        }
        #endregion
        #region Accessors
        public IServerChannelSink NextChannelSink
        {
            get
            {
                return destinationSink;
            }
            set
            {
                destinationSink = value;
            }
        }
        #endregion
        #region Core methods

        /// <summary>
        /// A routed call finishes as Complete, or as OneWay for one-way methods. Response headers
        /// and stream stay null because the reply travels as a message object.
        /// </summary>
        public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMsg, ITransportHeaders requestHeaders, Stream requestStream, out IMessage responseMsg, out ITransportHeaders responseHeaders, out Stream responseStream)
        {
            ServerProcessing serverProcessing = ServerProcessing.Complete;
            responseHeaders = null;
            responseStream = null;

            // ProcessOutbound returns null only when there is no message or no __Uri, and only
            // then does the call go to the next sink.
            responseMsg = ProcessOutbound(requestMsg);
            if (responseMsg == null)
            {
                serverProcessing = destinationSink.ProcessMessage(sinkStack, requestMsg, requestHeaders, requestStream, out responseMsg, out responseHeaders, out responseStream);
            }
            else if (RemotingServices.IsOneWay((requestMsg as IMethodCallMessage).MethodBase))
            {
                serverProcessing = ServerProcessing.OneWay;
            }

            return serverProcessing;
        }

        /// <summary>
        /// Routing always completes inside ProcessMessage, so there is no asynchronous response
        /// work to do here.
        /// </summary>
        public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers, Stream stream)
        { }

        public Stream GetResponseStream(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers)
        {
            return null;
        }
        #endregion
        #region Utility methods
        private IMessage ProcessOutbound(IMessage inboundMsg)
        {
            IMessage ret = null;
            if ((inboundMsg != null) && (inboundMsg.Properties["__Uri"] != null))
            {
                // "/ConfigurationStore" becomes "ConfigurationStore" before it is combined with
                // the destination address.
                string remoteSinkName = inboundMsg.Properties["__Uri"].ToString();

                // Get rid of the '/' this value comes back with
                if (remoteSinkName.StartsWith("/"))
                {
                    remoteSinkName = remoteSinkName.Remove(0, 1);
                }

                // Modify the URI etc., to point to the destination where the
                // message should be directed.

                if (provider.DestinationProduct != null)
                {
                    // Resolved on every message, so a change in the preferred connect point
                    // affects the next call.
                    ConnectPoint cp = ConnectPointManager.GetPreferredConnectPoint(provider.DestinationProduct);
                    ret = RouteMessage(inboundMsg, RemotingHelper.GetRemoteObjectUri(remoteSinkName, cp.Address, cp.Port));
                }
                else
                {
                    ret = RouteMessage(inboundMsg, RemotingHelper.GetRemoteObjectUri(remoteSinkName, provider.DestinationAddress, provider.DestinationPort));
                }
            }

            return ret;
        }

        /// <summary>
        /// Rewrites the message's URI in place before any channel is chosen, so the sender channel
        /// sees the destination address.
        /// </summary>
        private IMessage RouteMessage(IMessage inboundMsg, string destinationUri)
        {
            IMessage returnMsg = null;

            // Ensure that the destination Uri is the Uri the message is actually sent to.
            inboundMsg.Properties["__Uri"] = destinationUri;

            IMessageSink messageSink = null;
            string outChannelUri = null;
            // Channels are tried in registration order, and the first one that returns a sink for
            // the URI is used.
            foreach (IChannel channel in ChannelServices.RegisteredChannels)
            {
                if (channel is IChannelSender)
                {
                    messageSink = (channel as IChannelSender).CreateMessageSink(destinationUri, null, out outChannelUri);
                    if (messageSink != null)
                    {
                        // found appropriate channel
                        break;
                    }
                }
            }

            if (messageSink != null)
            {
                if (RemotingServices.IsOneWay((inboundMsg as IMethodCallMessage).MethodBase))
                {
                    // One-way calls are sent with no reply sink, and the caller gets an empty
                    // ReturnMessage straight away.
                    messageSink.AsyncProcessMessage(inboundMsg, null);
                    returnMsg = new ReturnMessage(null, null, 0, null, inboundMsg as IMethodCallMessage);
                }
                else
                {
                    returnMsg = messageSink.SyncProcessMessage(inboundMsg);
                }
            }
            else
            {
                // The failure is returned as a message carrying the exception instead of being
                // thrown, so the remote caller receives it as the call's error.
                returnMsg = new ReturnMessage(new Exception(String.Format("Unable to route messages to the configured destination. A supported channel could not be found for {0}.",
                    destinationUri)), (inboundMsg as IMethodCallMessage));
            }

            return returnMsg;
        }
        #endregion
    }

    public class RouterStub : MarshalByRefObject
    {
    }
}
