/*
 * Service behavior that puts a TokenValidationInspector on every endpoint dispatcher of the host.
 * Each incoming request then has its "Meltavex"-actor headers and client IP copied into
 * RemotingCallContext before the operation runs.
 */
namespace Meltavex.Remoting.Server.Wcf
{
using System.Collections.ObjectModel;

using CoreWCF;
using CoreWCF.Channels;
using CoreWCF.Description;
using CoreWCF.Dispatcher;

    internal class TokenValidationServiceBehavior : IServiceBehavior
    {
        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // The foreach variable type casts each entry directly to ChannelDispatcher, unlike the
            // as cast in ErrorHandlingBehavior.
            foreach (ChannelDispatcher dispatcher in ((CoreWCF.Collections.Generic.SynchronizedCollection<ChannelDispatcherBase>)serviceHostBase.ChannelDispatchers))
            {
                foreach (EndpointDispatcher EndPointDispatcher in dispatcher.Endpoints)
                {
                    // The inspector keeps no fields, so each endpoint gets its own instance.
                    EndPointDispatcher.DispatchRuntime.MessageInspectors.Add(new TokenValidationInspector());
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }
}
