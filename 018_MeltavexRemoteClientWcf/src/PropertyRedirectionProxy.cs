/*
 * Wraps a target in a Castle interface proxy of T whose calls all pass through a
 * PropertyInterceptor, so accessors are redirected to Get/Set methods on the target.
 */
using Castle.DynamicProxy;

namespace Meltavex.Remote.Client.Wcf
{
    internal static class PropertyRedirectionProxy
    {
        private static readonly ProxyGenerator Generator = new ProxyGenerator();
        public static T MakeProxy<T>(T target)
        {
            PropertyInterceptor propertyInterceptor = new PropertyInterceptor(typeof(T), target);
            return (T)Generator.CreateInterfaceProxyWithoutTarget(typeof(T), propertyInterceptor);
        }
    }
}
