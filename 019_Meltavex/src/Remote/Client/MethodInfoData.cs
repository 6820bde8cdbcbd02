/*
 * Holds one call's interface type, service name, method name, arguments and raw message, as
 * returned by GetSerializedMethodInfo.
 */
using System;

namespace Meltavex.Remote.Client
{
    public class MethodInfoData
    {
        public Type InterfaceType { get; set; }
        public string ServiceType { get; set; }
        public string MethodName { get; set; }
        public object[] MethodParameters { get; set; }
        public object MethodCallMessage { get; set; }
    }
}
