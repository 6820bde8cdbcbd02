/*
 * Castle DynamicProxy interceptor that routes property accessors on a proxied interface to
 * ordinary methods on a target object. A call to set_X or get_X is sent to a public method named
 * SetX or GetX on the target's type or one of its interfaces. Any other call, or an accessor with
 * no such method, is invoked on the target by reflection. Exceptions thrown inside the target are
 * unwrapped. A FaultException whose code namespace names an Exception type is first turned into an
 * instance of that type.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Reflection;
using Castle.DynamicProxy;

namespace Meltavex.Remote.Client.Wcf
{
    internal class PropertyInterceptor : IInterceptor
    {
        private const string GetPrefix = "Get";
        private const string SetPrefix = "Set";
        private const string get_Prefix = "get_";
        private const string set_Prefix = "set_";

        private Type _type;
        private object _target;

        public PropertyInterceptor(Type type, object target)
        {
            _target = target;
            _type = type;
        }

        public void Intercept(IInvocation invocation)
        {
            try
            {
                // Setters are checked before getters. When TryInvokeHandler finds no matching
                // method, control falls through to the plain reflective call below.
                if (PropertyInterceptor.IsSetter(invocation.Method) && PropertyInterceptor.TryInvokeHandler(invocation, _target, set_Prefix, SetPrefix))
                {
                    return;
                }

                if (PropertyInterceptor.IsGetter(invocation.Method) && PropertyInterceptor.TryInvokeHandler(invocation, _target, get_Prefix, GetPrefix))
                {
                    return;
                }

                // MethodInfo.Invoke wraps exceptions thrown by the target in
                // TargetInvocationException, which the catch below unwraps.
                invocation.ReturnValue = invocation.Method.Invoke(_target, invocation.Arguments);
            }
            catch (TargetInvocationException tEx)
            {
                Exception realException = tEx?.InnerException ?? tEx;
                try
                {
                    FaultException faultException = tEx.InnerException as FaultException;
                    if (faultException != null) //This case is for the Fallback method access system.
                    {
                        // The fault code's namespace is read as an assembly-qualified type name.
                        // Type.GetType returns null for a name it cannot resolve, which leaves the
                        // unwrapped inner exception in place.
                        Type exceptionType = Type.GetType(faultException.Code.Namespace);
                        if (exceptionType != null && typeof(Exception).IsAssignableFrom(exceptionType))
                        {
                            // The type needs a constructor taking one string. Otherwise
                            // CreateInstance throws, the empty catch swallows that, and the
                            // original inner exception is thrown instead.
                            realException = (Exception)Activator.CreateInstance(exceptionType, faultException.Message);
                        }
                    }
                }
                catch (Exception) { } //An attempt to modify the exception failed, rely on what we have as a backup.

                throw realException;
            }
        }

        private static bool IsSetter(MethodInfo method)
        {
            return method.IsSpecialName && method.Name.StartsWith(PropertyInterceptor.set_Prefix, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsGetter(MethodInfo method)
        {
            return method.IsSpecialName && method.Name.StartsWith(PropertyInterceptor.get_Prefix, StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryInvokeHandler(IInvocation invocation, object target, string prefix, string prefixReplacement)
        {
            // Builds the handler name by prefix replacement, for example get_Count becomes
            // GetCount and set_Name becomes SetName.
            MethodInfo propertyHandler = target.GetType().GetMethod(invocation.Method.Name.Replace(prefix, prefixReplacement));

            if (propertyHandler == null)
            {
                // Falls back to the target's interfaces, whose methods are found even when the
                // type implements them explicitly. The first interface with a match wins.
                propertyHandler = target.GetType().GetInterfaces().Select(x => x.GetMethod(invocation.Method.Name.Replace(prefix, prefixReplacement))).FirstOrDefault(x => x != null);
            }

            if (propertyHandler != null)
            {
                invocation.ReturnValue = propertyHandler.Invoke(target, invocation.Arguments);
                return true;
            }

            return false;
        }
    }
}
