/*
 * Service behavior that adds a new ErrorHandler to each channel dispatcher when the host applies
 * dispatch behaviors, so failures on every endpoint are logged and returned as faults.
 */
namespace Meltavex.Remoting.Server.Wcf
{
    using System.Collections.ObjectModel;
    using CoreWCF;
    using CoreWCF.Channels;
    using CoreWCF.Description;
    using CoreWCF.Dispatcher;

    internal class ErrorHandlingBehavior : IServiceBehavior
    {
        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcherBase channelDispatcherBase in ((CoreWCF.Collections.Generic.SynchronizedCollection<ChannelDispatcherBase>)serviceHostBase.ChannelDispatchers))
            {
                // Entries that are not ChannelDispatcher give null from the as cast and are
                // skipped.
                var dispatcher = channelDispatcherBase as ChannelDispatcher;
                dispatcher?.ErrorHandlers.Add(new ErrorHandler());
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }
}
