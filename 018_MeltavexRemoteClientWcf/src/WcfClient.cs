/*
 * Builds and caches WCF client proxies for remote service interfaces. GetRemoteObject turns a
 * service name and connection into an endpoint URI and builds a BasicHttpBinding from defaults or
 * config files. It keeps one proxy wrapper per endpoint-and-interface pair until Close disposes
 * them all. Each proxy has two layers: an outer PropertyInterceptor maps property accessors to
 * Get/Set methods, and an inner WcfChannelProxy creates a ChannelFactory lazily and invokes each
 * call on a fresh channel. The inner layer retries over plain HTTP when a security binding
 * mismatch is reported, and checks certificates with MeltavexCertificateValidator unless
 * validation is disabled.
 */
using System;
using System.Configuration;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.ServiceModel.Channels;
using System.Security.Cryptography.X509Certificates;
using CoreWCF.Configuration;

namespace Meltavex.Remote.Client.Wcf
{
    public class WcfClient : IRemotingHelper
    {
        private bool _useSSL;
        private bool _disableCertificateValidation;
        /// <summary>
        /// 30,000,000 is the cap for received message size, buffer size, array length and string
        /// content length, unless a config file supplies values.
        /// </summary>
        private const int DefaultMaxSizes = 30000000;
        private bool _allowHttpFallback = true;

        /// <summary>
        /// Guards the check-then-insert on the cache, Close, and binding resolution, so only one
        /// proxy is created per key even under concurrent calls.
        /// </summary>
        private object _lock = new object();

        public WcfClient(bool useSSL, bool allowHttpFallback, bool disableCertificateValidation)
        {
            _useSSL = useSSL;
            _disableCertificateValidation = disableCertificateValidation;
            _allowHttpFallback = allowHttpFallback;

        }

        /// <summary>
        /// Holds one wrapper per endpoint address and interface type. Values are stored as
        /// IDisposable so Close can dispose them without knowing their generic type.
        /// </summary>
        private ConcurrentDictionary<(EndpointAddress address, Type type), IDisposable> ChannelProxyDictionary = new ConcurrentDictionary<(EndpointAddress address, Type type), IDisposable>();

        /// <summary>
        /// Get a remote object from the remote server. 
        /// </summary>
        /// <typeparam name="TRequestedInterface">Interface you are requesting.</typeparam>
        /// <param name="serviceName">Service Name.</param>
        /// <param name="connection">Server Connection.</param>
        /// <returns>WCF object of the requested interface type.</returns>
        public TRequestedInterface GetRemoteObject<TRequestedInterface>(string serviceName, IConnectionInfo connection) where TRequestedInterface : class
        {
            try
            {
                // isSSL is taken from the parsed address scheme when the address is absolute; see
                // the private overload.
                EndpointAddress epa = new EndpointAddress(this.GetRemoteObjectUri(serviceName, connection, out var isSSL));
                Type typeInterface = typeof(TRequestedInterface);

                (EndpointAddress address, Type type) mappingTuple = (epa, typeInterface);

                lock (_lock)
                {
                    if (ChannelProxyDictionary.TryGetValue(mappingTuple, out var proxyWrapper))
                    {
                        // The key includes typeof(TRequestedInterface), and this method is the
                        // only writer, so the stored wrapper always has the matching generic type.
                        return (proxyWrapper as ProxyWrapper<TRequestedInterface>).Proxy;
                    }

                    // Each new proxy gets its own binding built for this address's SSL setting, so
                    // a later HTTP fallback on one proxy does not change another proxy's binding.
                    var newProxy = WcfClientChannelProxy.MakeProxy<TRequestedInterface>(ResolveBinding(isSSL), epa, _allowHttpFallback, _disableCertificateValidation);
                    ChannelProxyDictionary[mappingTuple] = newProxy;
                    return newProxy.Proxy;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Get the Remote Object Uri.
        /// </summary>
        public string GetRemoteObjectUri(string objectName, IConnectionInfo connection)
        {
            // Public form of the lookup; it discards the SSL flag.
            var res = this.GetRemoteObjectUri(objectName, connection, out _);
            return res;
        }

        private string GetRemoteObjectUri(string objectName, IConnectionInfo connection, out bool isSSL)
        {
            // The connection must be a ConnectPoint; for any other type vtConnection is null and
            // the next dereference throws.
            var vtConnection = connection as ConnectPoint;
            string baseScheme = _useSSL ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
            var didParseAndAddress = Uri.TryCreate(vtConnection.Address, UriKind.Absolute, out var receivedUri);
            string remoteUri =  didParseAndAddress 
                ? string.Format("{0}://{1}:{2}/{3}/wcf/{4}", receivedUri.Scheme, receivedUri.DnsSafeHost, vtConnection.Port, receivedUri.LocalPath, objectName) 
                : string.Format("{0}://{1}:{2}/{3}", baseScheme, vtConnection.Address, vtConnection.Port, objectName);

            isSSL = didParseAndAddress ? receivedUri.Scheme == Uri.UriSchemeHttps : _useSSL;
            return remoteUri;
        }

        /// <summary>
        /// Gets the Server's Version.
        /// </summary>
        /// <param name="versionServiceName">Name of the Server's version service.</param>
        /// <param name="connection">Server connection</param>
        /// <returns>Server's version</returns>
        public System.Version ReadServerVersion(string versionServiceName, IConnectionInfo connection)
        {
            try
            {
                // Any failure, including a transport error or an unreachable server, is swallowed
                // and falls through to the default version.
                var versionService = this.GetRemoteObject<IVersionData>(versionServiceName, connection);
                if (versionService != null)
                    return versionService.ReadVersion();
            }
            catch (Exception) { }

            // default return is the lowest possible.
            return new System.Version(0, 0);
        }

        /// <summary>
        /// Get the value from the call context for the specified name.
        /// </summary>
        /// <param name="name">Name that identifies the object you wish to get.</param>
        /// <returns>The data Object in string format that was sent with the client message.</returns>
        public String GetContextData(String name)
        {
            // A stored value that is not a string comes back as null because of the as cast.
            return RemotingCallContext.GetData(name) as String;
        }

        /// <summary>
        /// Set the object data.
        /// </summary>
        /// <param name="name">Identifier for the data Object.</param>
        /// <param name="data">The data.  The Object must be serializable.</param>
        public void SetContextData(String name, String data)
        {
            RemotingCallContext.SetData(name, data);
        }

        /// <summary>
        /// Closes any connections.
        /// </summary>
        public void Close()
        {
            // After disposing every cached wrapper the cache is emptied, so later GetRemoteObject
            // calls build new proxies and bindings.
            lock (_lock)
            {
                foreach (var proxy in ChannelProxyDictionary.Values)
                {
                    proxy.Dispose();
                }

                ChannelProxyDictionary.Clear();
            }

        }

        private BasicHttpBinding ResolveBinding(bool isSSL)
        {
            lock (_lock)
            {
                // GetEntryAssembly can return null; the executing assembly's folder is used to
                // find the config files then.
                var assembly = Assembly.GetEntryAssembly();
                if (assembly == null)
                {
                    assembly = Assembly.GetExecutingAssembly();
                }
                var directory = new FileInfo(assembly.Location).DirectoryName;
                ServiceModelSectionGroup serviceModelSectionGroup = null;
                string machineConfigPath = Path.Combine(directory, "CoreWCF.machine.config");
                string wcfConfigPath = Path.Combine(directory,  "client_wcf.config");
                // Both files must sit beside the assembly. If either is missing, only the
                // hard-coded defaults below apply.
                if (File.Exists(machineConfigPath) && File.Exists(wcfConfigPath))
                {
                    var fileMap = new ExeConfigurationFileMap
                    {
                        MachineConfigFilename = machineConfigPath,
                        ExeConfigFilename = wcfConfigPath
                    };
                    serviceModelSectionGroup = ServiceModelSectionGroup.GetSectionGroup(ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None));
                }

                var bindingsSection = serviceModelSectionGroup?.Bindings;
                var bindings = new BasicHttpBinding();
                bindings.MaxReceivedMessageSize = DefaultMaxSizes;
                bindings.MaxBufferSize = DefaultMaxSizes;
                bindings.ReaderQuotas.MaxArrayLength = DefaultMaxSizes;
                bindings.ReaderQuotas.MaxStringContentLength = DefaultMaxSizes;
                bindings.SendTimeout = new TimeSpan(0, 5, 0);//5 minutes
                bindings.ReceiveTimeout = new TimeSpan(0, 5, 0); //5 minutes
                bindings.OpenTimeout = new TimeSpan(0, 5, 0); //5 minutes
                bindings.CloseTimeout = new TimeSpan(0, 5, 0); //5 minutes
                // BasicHttpBinding defaults to security mode None; Transport means HTTPS.
                if (isSSL)
                    bindings.Security.Mode = BasicHttpSecurityMode.Transport;
                if (bindingsSection != null)
                {
                    // Only the first configured BasicHttpBinding entry is used, because the loop
                    // returns on its first pass. Its eight values overwrite the defaults,
                    // including the timeouts. With no entries, the defaults are returned.
                    foreach (CoreWCF.Configuration.BasicHttpBindingElement bindingSettings in bindingsSection.BasicHttpBinding.Bindings)
                    {
                        bindings.MaxReceivedMessageSize = bindingSettings.MaxReceivedMessageSize;
                        bindings.MaxBufferSize = bindingSettings.MaxBufferSize;
                        bindings.ReaderQuotas.MaxArrayLength = bindingSettings.ReaderQuotas.MaxArrayLength;
                        bindings.ReaderQuotas.MaxStringContentLength = bindingSettings.ReaderQuotas.MaxStringContentLength;
                        bindings.SendTimeout = bindingSettings.SendTimeout;
                        bindings.ReceiveTimeout = bindingSettings.ReceiveTimeout;
                        bindings.OpenTimeout = bindingSettings.OpenTimeout;
                        bindings.CloseTimeout = bindingSettings.CloseTimeout;
                        return bindings;
                    }
                }


                return bindings;
            }
        }
    }


    /// <summary>
    /// Builds the two-layer proxy for an interface and returns the outer proxy together with the
    /// inner interceptor that owns the channel factory.
    /// </summary>
    internal static class WcfClientChannelProxy
    {
        private static readonly Castle.DynamicProxy.ProxyGenerator Generator = new Castle.DynamicProxy.ProxyGenerator();
        public static ProxyWrapper<T> MakeProxy<T>(BasicHttpBinding binding, EndpointAddress endpointAddress, bool allowHttpFallback, bool disableCertificateValidation)
        {
            var propertyInterceptor = new WcfChannelProxy<T>(binding, endpointAddress, allowHttpFallback, disableCertificateValidation);
            // The inner Castle proxy has no target, so every call reaches WcfChannelProxy. The
            // outer PropertyRedirectionProxy wraps it, so accessor calls are redirected before
            // they reach the channel.
            var propertyProxy = PropertyRedirectionProxy.MakeProxy((T)Generator.CreateInterfaceProxyWithoutTarget(typeof(T), propertyInterceptor));
            return new ProxyWrapper<T>
            {
                Proxy = propertyProxy,
                WcfChannelProxy =  propertyInterceptor
            };
        }
    }

    /// <summary>
    /// Per-interface interceptor that owns one ChannelFactory. The factory is created lazily and
    /// rebuilt after a fault or on HTTP fallback. The fallback permanently changes this instance's
    /// binding and address for all later calls.
    /// </summary>
    internal class WcfChannelProxy<T> : Castle.DynamicProxy.IInterceptor
    {
        private ChannelFactory<T> _channelFactory;

        private BasicHttpBinding _binding;
        private EndpointAddress _endpointAddress;
        private bool _disableCertificateValidation;
        private bool _allowHttpFallback = true;
        private readonly Object _channelFactoryLock = new object();

        public WcfChannelProxy(BasicHttpBinding binding, EndpointAddress endpointAddress, bool allowHttpFallback, bool disableCertificateValidation)
        {
            _binding = binding;
            _endpointAddress = endpointAddress;
            _channelFactory = null;
            _disableCertificateValidation = disableCertificateValidation;
            _allowHttpFallback = allowHttpFallback;
        }

        /// <summary>
        /// Interceptor for the method call.
        /// </summary>
        /// <param name="invocation">Method Info.</param>
        public void Intercept(Castle.DynamicProxy.IInvocation invocation)
        {
            try
            {
                // InvokeRemoteFunction uses MethodInfo.Invoke, so channel errors arrive wrapped in
                // TargetInvocationException.
                this.InvokeRemoteFunction(invocation);
            }
            catch (TargetInvocationException tEx)
            {
                Exception connectionException = tEx?.InnerException ?? tEx;
                if (this.ShouldFallBackToHttp(connectionException))
                {
                    // Only one retry is made. Exceptions from this retry propagate without the
                    // fault conversion below.
                    this.InvokeRemoteFunction(invocation, revertToHttp: true);
                    return;
                }
                try
                {
                    FaultException faultException = tEx.InnerException as FaultException;
                    if (faultException != null) //This case is for the Fallback method access system.
                    {
                        // Same conversion as in PropertyInterceptor: a resolvable Exception type
                        // named by the fault code namespace, built with the fault message,
                        // replaces the inner exception.
                        Type exceptionType = Type.GetType(faultException.Code.Namespace);
                        if (exceptionType != null && typeof(Exception).IsAssignableFrom(exceptionType))
                        {
                            connectionException = (Exception)Activator.CreateInstance(exceptionType, faultException.Message);
                        }
                    }
                }
                catch (Exception) { } //An attempt to modify the exception failed, rely on what we have as a backup.

                throw connectionException;
            }
        }

        private bool ShouldFallBackToHttp(Exception connectionException)
        {
            // All four conditions must hold. Because the first fallback sets Mode to None, a later
            // mismatch never triggers a second fallback.
            return _allowHttpFallback && _binding.Security.Mode != BasicHttpSecurityMode.None
                                      && (connectionException is CommunicationException)
                                      && connectionException.Message.Contains("mismatch of the security binding");
        }

        private void InvokeRemoteFunction(Castle.DynamicProxy.IInvocation invocation, bool revertToHttp = false)
        {
            lock (_channelFactoryLock)
            {
                // The factory is rebuilt on first use, after it has faulted, or when falling back
                // to HTTP.
                if (this._channelFactory == null || this._channelFactory.State == CommunicationState.Faulted || revertToHttp)
                {
                    if (revertToHttp && _binding.Security.Mode != BasicHttpSecurityMode.None)
                    {
                        _binding.Security.Mode = BasicHttpSecurityMode.None;
                        _endpointAddress = new EndpointAddress(_endpointAddress.Uri.OriginalString.Replace("https", "http"));                        
                    }

                    // The previous factory is closed before a new one replaces it.
                    if (this._channelFactory != null)
                        this._channelFactory.Close();

                    this._channelFactory = new ChannelFactory<T>(_binding, _endpointAddress);

                    try
                    {
                    // With validation disabled no server certificate check is made. Otherwise
                    // MeltavexCertificateValidator decides. Revocation is not checked in either
                    // mode.
                    if (_disableCertificateValidation)
                    {
                        this._channelFactory.Credentials.ServiceCertificate.SslCertificateAuthentication = new System.ServiceModel.Security.X509ServiceCertificateAuthentication() { CertificateValidationMode = X509CertificateValidationMode.None, RevocationMode = X509RevocationMode.NoCheck };
                    }
                    else
                    {
                        this._channelFactory.Credentials.ServiceCertificate.SslCertificateAuthentication = new System.ServiceModel.Security.X509ServiceCertificateAuthentication() { CertificateValidationMode = X509CertificateValidationMode.Custom, RevocationMode = X509RevocationMode.NoCheck, CustomCertificateValidator = new MeltavexCertificateValidator() };
                    }
                    }
                    catch (NotImplementedException) // Mono's WCF lacks SslCertificateAuthentication; its HTTPS transport asks ServicePointManager
                    {
                        // ServicePointManager's callback is process-wide, so it applies to every
                        // HTTPS request in the process. A certificate passes when validation is
                        // disabled, there are no SSL policy errors, or
                        // MeltavexCertificateValidator accepts it.
                        System.Net.ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => _disableCertificateValidation || errors == System.Net.Security.SslPolicyErrors.None || IsValidMeltavexCertificate(certificate);
                    }
                    // Only freshly built factories get the inspector, so each factory receives it
                    // exactly once.
                    this._channelFactory.Endpoint.EndpointBehaviors.Add(new TokenAttachBehavior());
                }

            }

                // A new channel is created for every call, outside the lock, so calls on this
                // proxy run concurrently.
                T channel = _channelFactory.CreateChannel();

            try
            {
                // The channel is closed after a successful call, so channels are never reused.
                invocation.ReturnValue = invocation.Method.Invoke(channel, invocation.Arguments);


                (channel as IClientChannel).Close();
            }
            catch
            {
                // Closing a faulted WCF channel throws, so a faulted channel is aborted instead
                // before the original exception is rethrown.
                if ((channel as IClientChannel).State == CommunicationState.Faulted)
                {
                    (channel as IClientChannel).Abort();
                }
                throw;
            }

        }

        /// <summary>
        /// Adapts the validator to the ServicePointManager callback by turning any exception into
        /// false.
        /// </summary>
        private static bool IsValidMeltavexCertificate(X509Certificate certificate)
        {
            try
            {
                new MeltavexCertificateValidator().Validate(new X509Certificate2(certificate));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Closes any connections.
        /// </summary>
        public void Close()
        {
            // Closes the current factory if one has been created.
            if (this._channelFactory != null)
                this._channelFactory.Close();
        }
        
    }
}
