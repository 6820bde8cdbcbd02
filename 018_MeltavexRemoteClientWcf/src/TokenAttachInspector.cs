/*
 * Before each outgoing request, copies every non-null call-context entry into a SOAP header,
 * replacing any header already present with the same name, namespace and actor. Replies are left
 * untouched.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace Meltavex.Remote.Client.Wcf
{
    internal class TokenAttachInspector : IClientMessageInspector
    {
        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
            
        }

        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            foreach (var context in RemotingCallContext.GetAllData())
            {
                if (context.Data == null) continue; // a cleared entry (ClearSecurityKey) is not sent
                // XML element names cannot contain "@", so for example "user@host" becomes the
                // header name "user_at_host".
                var name = context.Name.Replace("@", "_at_");

                // The header namespace is the CLR namespace of the data's type. FindHeader returns
                // -1 when no match exists; removing an existing match first keeps one header per
                // entry.
                int position = request.Headers.FindHeader(name, context.Data.GetType().Namespace, "Meltavex");
                if (position != -1)
                {
                    request.Headers.RemoveAt(position);
                }
                request.Headers.Add(MessageHeader.CreateHeader(name, context.Data.GetType().Namespace, context.Data, false, "Meltavex"));
            }

            // No correlation state is needed because AfterReceiveReply does nothing.
            return null; 
        }
    }
}
