// Stand-in for CoreWCF (not served on NuGet for net48): the CoreWCF.Description members that
// 020_MeltavexRemotingServerWcf calls, written from those callers.
using System;
using System.Collections.ObjectModel;
using CoreWCF.Channels;
using CoreWCF.Collections.Generic;
using CoreWCF.Dispatcher;

namespace CoreWCF.Description
{
    /// <summary>
    /// Changes how a service is hosted: its behaviours are run once, when the host is built.
    /// </summary>
    public interface IServiceBehavior
    {
        void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters);

        void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase);

        void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase);
    }

    /// <summary>
    /// One implementation type with its behaviours (one of each type) and endpoints.
    /// </summary>
    public class ServiceDescription
    {
        internal ServiceDescription(Type serviceType)
        {
            ServiceType = serviceType;
        }

        internal Type ServiceType { get; }

        public KeyedByTypeCollection<IServiceBehavior> Behaviors { get; } = new KeyedByTypeCollection<IServiceBehavior>();

        internal Collection<ServiceEndpoint> Endpoints { get; } = new Collection<ServiceEndpoint>();
    }

    /// <summary>
    /// A contract offered at an address with a binding.
    /// </summary>
    public class ServiceEndpoint
    {
        internal ServiceEndpoint(Type contract, Binding binding, Uri address, Uri listenUri)
        {
            Contract = contract;
            Binding = binding;
            Address = address;
            ListenUri = listenUri ?? address;
        }

        internal Type Contract { get; }

        internal Binding Binding { get; }

        internal Uri Address { get; }

        internal Uri ListenUri { get; }
    }

    /// <summary>
    /// Whether faults made for unhandled exceptions carry the exception's message.
    /// </summary>
    public class ServiceDebugBehavior : IServiceBehavior
    {
        public bool IncludeExceptionDetailInFaults { get; set; }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (var dispatcher in serviceHostBase.ChannelDispatchers)
            {
                if (dispatcher is ChannelDispatcher channelDispatcher)
                    channelDispatcher.IncludeExceptionDetailInFaults = IncludeExceptionDetailInFaults;
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }
}
