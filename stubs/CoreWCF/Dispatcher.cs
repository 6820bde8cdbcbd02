// Stand-in for CoreWCF (not served on NuGet for net48): the CoreWCF.Dispatcher members that
// 020_MeltavexRemotingServerWcf calls, written from those callers.
using System;
using System.Collections.ObjectModel;
using CoreWCF.Channels;
using CoreWCF.Collections.Generic;
using CoreWCF.Description;

namespace CoreWCF.Dispatcher
{
    /// <summary>
    /// Turns an exception thrown while a call was dispatched into a fault (ProvideFault) and
    /// records it (HandleError).
    /// </summary>
    public interface IErrorHandler
    {
        bool HandleError(Exception error);

        void ProvideFault(Exception error, MessageVersion version, ref Message fault);
    }

    /// <summary>
    /// Sees each request after it was read and before the operation runs, and each reply before it is sent.
    /// </summary>
    public interface IDispatchMessageInspector
    {
        object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext);

        void BeforeSendReply(ref Message reply, object correlationState);
    }

    public abstract class ChannelDispatcherBase
    {
    }

    /// <summary>
    /// Dispatches the requests that arrive at one listen address to its endpoints.
    /// </summary>
    public class ChannelDispatcher : ChannelDispatcherBase
    {
        internal ChannelDispatcher(ServiceHostBase host, ServiceEndpoint endpoint)
        {
            Host = host;
            Endpoint = endpoint;
            Endpoints.Add(new EndpointDispatcher(endpoint));
        }

        internal ServiceHostBase Host { get; }

        internal ServiceEndpoint Endpoint { get; }

        public Collection<IErrorHandler> ErrorHandlers { get; } = new Collection<IErrorHandler>();

        public SynchronizedCollection<EndpointDispatcher> Endpoints { get; } = new SynchronizedCollection<EndpointDispatcher>();

        internal bool IncludeExceptionDetailInFaults { get; set; }
    }

    public class EndpointDispatcher
    {
        internal EndpointDispatcher(ServiceEndpoint endpoint)
        {
            ContractType = endpoint.Contract;
        }

        internal Type ContractType { get; }

        public DispatchRuntime DispatchRuntime { get; } = new DispatchRuntime();
    }

    public sealed class DispatchRuntime
    {
        internal DispatchRuntime()
        {
        }

        public SynchronizedCollection<IDispatchMessageInspector> MessageInspectors { get; } = new SynchronizedCollection<IDispatchMessageInspector>();
    }
}
