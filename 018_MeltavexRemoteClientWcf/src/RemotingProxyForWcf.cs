/*
 * Castle interceptor that turns each call on a proxied interface into a RemoteMethodInfo and hands
 * it to a caller-supplied handler. The handler's result becomes the call's return value unless the
 * method returns void.
 */
using System;
using System.Linq;
using Castle.DynamicProxy;

namespace Meltavex.Remote.Client.Wcf
{
    internal class RemotingProxyForWcf : IInterceptor
    {
        private string ServiceName { get; }
        private Func<Object, Object> ProcessMessageHandler { get; }

        public RemotingProxyForWcf(string serviceName, Func<Object, Object> processMessageHandler)
        {
            this.ServiceName = serviceName;
            // The handler is required, so a null one fails here at construction rather than at the
            // first intercepted call.
            this.ProcessMessageHandler = processMessageHandler ?? throw new ArgumentNullException("processMessageHandler");
        }

        /// <summary>
        /// Interceptor for the method call.
        /// </summary>
        /// <param name="invocation">Method Info.</param>
        public void Intercept(IInvocation invocation)
        {
            RemoteMethodInfo remoteMethodInfo = new RemoteMethodInfo
            {
                InterfaceTypeString = invocation.Method.DeclaringType.AssemblyQualifiedName,
                ServiceType = this.ServiceName,
                MethodName = invocation.Method.Name,
                MethodParameters = invocation.Arguments.Select((a, i) => new ParameterWrapper { ParameterType = (a?.GetType() ?? invocation.Method.GetParameters()[i].ParameterType).AssemblyQualifiedName, ParameterValue = a }).ToArray(),
                MethodCallMessage = invocation.Method.ReturnParameter.ParameterType.AssemblyQualifiedName,
            };

            var deserializedData = this.ProcessMessageHandler(remoteMethodInfo);

            // For void methods the handler still runs, but its result is discarded.
            if (invocation.Method.ReturnType != typeof(void))
            {
                invocation.ReturnValue = deserializedData;
            }
        }
    }
}
