/*
 * GetProxiedObject creates an interface proxy whose calls become RemoteMethodInfo messages for a
 * handler. GetSerializedMethodInfo turns such a message back into a MethodInfoData, resolving the
 * interface type and deserializing each argument from JSON into its recorded type. Before any
 * argument is deserialized, the recorded types must match a method of the named interface.
 * PrepResponseData serializes a result with the imported Serialize extension.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Castle.DynamicProxy;
using Newtonsoft.Json;
using Meltavex.Utilities.Extensions;
using SerializationExtensions = Meltavex.Utilities.Extensions.SerializationExtensions;

namespace Meltavex.Remote.Client.Wcf
{
    /// <summary>
    ///  Implements the IRemotingProxy interface to create a proxy object that is capable of invoking remoting methods directly.
    /// </summary>
    public class WcfProxyClient : IRemotingProxy
    {
        private static readonly ProxyGenerator Generator = new ProxyGenerator();

        public TRequestedInterface GetProxiedObject<TRequestedInterface>(string serviceName, Func<Object, Object> processMessageHandler)
        {
            RemotingProxyForWcf remotingProxy = new RemotingProxyForWcf(serviceName, processMessageHandler);
            return (TRequestedInterface)Generator.CreateInterfaceProxyWithoutTarget(typeof(TRequestedInterface), remotingProxy);
        }

        public MethodInfoData GetSerializedMethodInfo(Object deserializedData)
        {
            // The input must be a RemoteMethodInfo, as produced by RemotingProxyForWcf; anything
            // else makes the cast throw.
            RemoteMethodInfo remoteMethodInfo = (RemoteMethodInfo)deserializedData;
            Type interfaceType = Type.GetType(remoteMethodInfo.InterfaceTypeString);
            // Type.GetType returns null for names it cannot resolve, and a null entry fails the
            // check below.
            Type[] sentTypes = remoteMethodInfo.MethodParameters.Select(p => Type.GetType(p.ParameterType)).ToArray();
            // The check runs before deserialization, so arguments are only parsed into types
            // assignable to a declared parameter of the named interface.
            if (WcfProxyClient.GetDeclaredParameterTypes(interfaceType, remoteMethodInfo.MethodName, sentTypes) == null)
            {
                throw new InvalidOperationException("The parameter types do not match a method of the requested interface.");
            }

            List<Object> methodParameters = new List<object>(remoteMethodInfo.MethodParameters.Length);
            for (int i = 0; i < remoteMethodInfo.MethodParameters.Length; i++)
            {
                ParameterWrapper parameterDescription = remoteMethodInfo.MethodParameters[i];
                Type parameterType = sentTypes[i];

                try
                {
                    // Each value is turned into a string and parsed as JSON into its recorded
                    // type, for example 42 with System.Int32 becomes "42" and then the int 42.
                    methodParameters.Add(JsonConvert.DeserializeObject(Convert.ToString(parameterDescription.ParameterValue), parameterType));
                }
                catch (JsonReaderException)
                {
                    // A value that is not valid JSON, such as a bare string like abc, is passed
                    // through unchanged.
                    methodParameters.Add(parameterDescription.ParameterValue);
                }
            }

            return new MethodInfoData
            {
                InterfaceType = interfaceType,
                ServiceType = remoteMethodInfo.ServiceType,
                MethodName = remoteMethodInfo.MethodName,
                MethodParameters = methodParameters.ToArray(),
                MethodCallMessage = remoteMethodInfo.MethodCallMessage
            };
        }

        private static Type[] GetDeclaredParameterTypes(Type interfaceType, string methodName, Type[] sentTypes)
        {
            if (interfaceType == null || !interfaceType.IsInterface)
            {
                return null;
            }

            // Searches the interface and every interface it inherits for methods with the
            // requested name.
            foreach (MethodInfo method in new[] { interfaceType }.Concat(interfaceType.GetInterfaces()).SelectMany(i => i.GetMethods()).Where(m => m.Name == methodName))
            {
                // ref and out parameters are compared by their element type.
                Type[] declared = method.GetParameters().Select(p => p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType).ToArray();
                // A match needs equal parameter counts and each sent type to be non-null and
                // assignable to the declared type; for example, a declared object parameter
                // accepts System.String. The first matching overload wins.
                if (declared.Length == sentTypes.Length && declared.Zip(sentTypes, (d, s) => s != null && d.IsAssignableFrom(s)).All(x => x))
                {
                    return declared;
                }
            }

            return null;
        }

        public Byte[] PrepResponseData(Object responseData, Object methodCallMessage)
        {
            return responseData.Serialize();
        }
    }
}
