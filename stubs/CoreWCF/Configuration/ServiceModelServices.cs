// Stand-in for CoreWCF (not served on NuGet for net48): the CoreWCF.Configuration hosting members
// that 020_MeltavexRemotingServerWcf Startup calls, written from those callers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CoreWCF.Channels;
using CoreWCF.Description;
using CoreWCF.Dispatcher;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace CoreWCF.Configuration
{
    /// <summary>
    /// Collects the services and endpoints to host (inside UseServiceModel).
    /// </summary>
    public interface IServiceBuilder
    {
        /// <summary>
        /// Hosts the implementation type; calling it again for the same type adds to the same host.
        /// </summary>
        IServiceBuilder AddService(Type service, Action<ServiceOptions> options);

        /// <summary>
        /// Offers the contract of the implementation at the address (a path such as "/Name") with the binding.
        /// </summary>
        IServiceBuilder AddServiceEndpoint(Type service, Type implementedContract, Binding binding, Uri address, Uri listenUri);

        /// <summary>
        /// Runs the action on the host of the implementation type before its behaviours are applied.
        /// </summary>
        IServiceBuilder ConfigureServiceHostBase(Type service, Action<ServiceHostBase> configureServiceHost);
    }

    /// <summary>
    /// Options of one hosted service.
    /// </summary>
    public class ServiceOptions
    {
        internal ServiceOptions(ServiceHostBase host)
        {
            DebugBehavior = host.Description.Behaviors.Find<ServiceDebugBehavior>();
        }

        public ServiceDebugBehavior DebugBehavior { get; }
    }

    public static class ServiceModelServiceCollectionExtensions
    {
        /// <summary>
        /// Makes UseServiceModel available.
        /// </summary>
        public static IServiceCollection AddServiceModelServices(this IServiceCollection services)
        {
            if (services == null)
                throw new ArgumentNullException(nameof(services));
            services.AddSingleton<ServiceBuilder>();
            return services;
        }

        /// <summary>
        /// Names a configuration file with a system.serviceModel section group. The stand-in hosts
        /// only the services added in code; the file's basicHttpBinding values are read by the caller
        /// (ServiceModelSectionGroup) and given to the bindings it adds.
        /// </summary>
        public static IServiceCollection AddServiceModelConfigurationManagerFile(this IServiceCollection services, string path)
        {
            if (services == null)
                throw new ArgumentNullException(nameof(services));
            if (string.IsNullOrEmpty(path))
                throw new ArgumentNullException(nameof(path));
            services.AddSingleton(new ServiceModelConfigurationFile(path));
            return services;
        }
    }

    public static class ServiceModelApplicationBuilderExtensions
    {
        /// <summary>
        /// Lets the action add services and endpoints, builds their hosts (running the service
        /// behaviours) and answers SOAP posts to the endpoint addresses; other requests go on to the
        /// rest of the pipeline.
        /// </summary>
        public static IApplicationBuilder UseServiceModel(this IApplicationBuilder app, Action<IServiceBuilder> configureServices)
        {
            if (app == null)
                throw new ArgumentNullException(nameof(app));
            var builder = (ServiceBuilder)app.ApplicationServices.GetService(typeof(ServiceBuilder))
                ?? throw new InvalidOperationException("Call AddServiceModelServices() in ConfigureServices before UseServiceModel.");
            configureServices?.Invoke(builder);
            var dispatcher = new SoapDispatcher(builder.Build());
            app.Use(next => context => dispatcher.HandleAsync(context, next));
            return app;
        }
    }

    internal sealed class ServiceModelConfigurationFile
    {
        public ServiceModelConfigurationFile(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    internal sealed class ServiceBuilder : IServiceBuilder
    {
        private readonly Dictionary<Type, ServiceHostBase> _hosts = new Dictionary<Type, ServiceHostBase>();
        private readonly Dictionary<Type, List<Action<ServiceHostBase>>> _hostConfigurations = new Dictionary<Type, List<Action<ServiceHostBase>>>();
        private bool _built;

        public IServiceBuilder AddService(Type service, Action<ServiceOptions> options)
        {
            var host = GetHost(service);
            options?.Invoke(new ServiceOptions(host));
            return this;
        }

        public IServiceBuilder AddServiceEndpoint(Type service, Type implementedContract, Binding binding, Uri address, Uri listenUri)
        {
            if (implementedContract == null)
                throw new ArgumentNullException(nameof(implementedContract));
            if (binding == null)
                throw new ArgumentNullException(nameof(binding));
            if (address == null)
                throw new ArgumentNullException(nameof(address));
            if (!implementedContract.IsAssignableFrom(service))
                throw new ArgumentException(string.Format("{0} does not implement {1}.", service, implementedContract), nameof(implementedContract));
            GetHost(service).Description.Endpoints.Add(new ServiceEndpoint(implementedContract, binding, address, listenUri));
            return this;
        }

        public IServiceBuilder ConfigureServiceHostBase(Type service, Action<ServiceHostBase> configureServiceHost)
        {
            GetHost(service);
            if (!_hostConfigurations.TryGetValue(service, out var configurations))
                _hostConfigurations[service] = configurations = new List<Action<ServiceHostBase>>();
            configurations.Add(configureServiceHost);
            return this;
        }

        private ServiceHostBase GetHost(Type service)
        {
            if (service == null)
                throw new ArgumentNullException(nameof(service));
            if (_built)
                throw new InvalidOperationException("Services cannot be added once the service model is running.");
            if (!_hosts.TryGetValue(service, out var host))
            {
                if (service.IsAbstract || service.GetConstructor(Type.EmptyTypes) == null)
                    throw new ArgumentException(string.Format("{0} needs a public parameterless constructor to be hosted.", service), nameof(service));
                host = new ServiceHostBase(service);
                host.Description.Behaviors.Add(new ServiceDebugBehavior());
                _hosts.Add(service, host);
            }
            return host;
        }

        /// <summary>
        /// Runs the host configurations, makes one channel dispatcher per endpoint and applies the
        /// service behaviours (Validate, AddBindingParameters, ApplyDispatchBehavior).
        /// </summary>
        public IList<ServiceHostBase> Build()
        {
            _built = true;
            foreach (var host in _hosts.Values)
            {
                var description = host.Description;
                if (_hostConfigurations.TryGetValue(description.ServiceType, out var configurations))
                {
                    foreach (var configure in configurations)
                        configure?.Invoke(host);
                }

                foreach (var behavior in description.Behaviors.ToArray())
                    behavior.Validate(description, host);

                var bindingParameters = new BindingParameterCollection();
                foreach (var behavior in description.Behaviors.ToArray())
                    behavior.AddBindingParameters(description, host, new Collection<ServiceEndpoint>(description.Endpoints.ToList()), bindingParameters);

                foreach (var endpoint in description.Endpoints)
                    host.ChannelDispatchers.Add(new ChannelDispatcher(host, endpoint));

                foreach (var behavior in description.Behaviors.ToArray())
                    behavior.ApplyDispatchBehavior(description, host);
            }
            return _hosts.Values.ToList();
        }
    }
}
