/*
 * Serializable records that describe one intercepted interface call: the interface's
 * assembly-qualified name, the service name, the method name, each argument with its type name,
 * and the return type's name.
 */
using System;

namespace Meltavex.Remote.Client.Wcf
{
    [Serializable]
    internal class RemoteMethodInfo
    {
        public string InterfaceTypeString { get; set; }
        public string ServiceType { get; set; }
        public string MethodName { get; set; }
        public ParameterWrapper[] MethodParameters { get; set; }
        public object MethodCallMessage { get; set; }
    }

    [Serializable]
    internal class ParameterWrapper
    {
        public string ParameterType { get; set; }
        public object ParameterValue { get; set; }
    }
}
