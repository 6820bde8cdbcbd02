/*
 * Turns exceptions thrown while serving a request into a log entry and a SOAP fault. HandleError
 * writes the exception to Serilog with its Data entries flattened into text. ProvideFault replaces
 * the outgoing reply with a fault that carries the exception's message and type.
 */
namespace Meltavex.Remoting.Server.Wcf
{
    using System.Collections;
    using System.Linq;
    using CoreWCF;
    using CoreWCF.Channels;
    using CoreWCF.Dispatcher;
    using Serilog;

    internal class ErrorHandler : IErrorHandler
    {
        public bool HandleError(System.Exception error)
        {
            string data = this.CreateExceptionDataStr(error);

            // Empty Data leaves the log message without a suffix; otherwise the suffix reads,
            // e.g., " | Exception Data: Id=5; User=bob".
            if (string.IsNullOrEmpty(data) == false)
            {
                data = " | Exception Data: " + data;
            }
            else
            {
                data = string.Empty;
            }

            Log.Error(error, "An error occurred while processing the request.{ExceptionDataMsg}", data);

            // Setting the 'handled' flag to true means that we've dealt with this
            // appropriately and don't want any other handlers to be engaged in
            return true;
        }

        public void ProvideFault(System.Exception error, MessageVersion version, ref Message fault)
        {
            var exceptionType = error.GetType();
            // The fault code uses the short type name, with the assembly-qualified name as its
            // namespace, so clients can tell exception types apart; only the message travels as
            // the reason.
            var faultException = new FaultException(new FaultReason(error.Message), new FaultCode(exceptionType.Name, exceptionType.AssemblyQualifiedName));
            var messageFault = faultException.CreateMessageFault();
            fault = Message.CreateMessage(version, messageFault, faultException.Action);
        }

        private string CreateExceptionDataStr(System.Exception ex)
        {
            string data;

            if (ex.Data.Count > 0)
            {
                // Keys come from the non-generic IDictionary and are cast to object, then joined
                // as key=value pairs separated by "; ".
                data = string.Join("; ", ((IEnumerable)ex.Data.Keys)
                    .Cast<object>()
                    .Select(key => string.Format("{0}={1}", key, ex.Data[key])));
            }
            else
            {
                data = string.Empty;
            }

            return data;
        }
    }
}
