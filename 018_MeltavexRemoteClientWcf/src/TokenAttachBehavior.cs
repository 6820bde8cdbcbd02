/*
 * Endpoint behavior that only acts on the client side. It adds a TokenAttachInspector to the
 * client runtime so that each outgoing request carries the call-context data as headers. The other
 * IEndpointBehavior members are empty.
 */
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Meltavex.Remote.Client.Wcf
{
    internal class TokenAttachBehavior : IEndpointBehavior
    {
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {

        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            clientRuntime.MessageInspectors.Add(new TokenAttachInspector());
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {

        }
    }
}
