/*
 * Hosts registered WCF services over HTTP inside ASP.NET Core using CoreWCF. Callers record
 * contract and implementation pairs with AddService. ConfigureServices then registers CoreWCF and
 * reads the binding section from wcf.config beside the entry assembly. Configure builds one
 * BasicHttpBinding through ResolveBinding and exposes each service at a relative path equal to its
 * name. UseSsl and IncludeExceptionDetailInFaults are static, so they must be set before Configure
 * runs, and they apply to every service.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using CoreWCF;
using CoreWCF.Channels;
using CoreWCF.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Hosting;
using Serilog.Extensions.Logging;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace Meltavex.Remoting.Server.Wcf
{
	/// <summary>
	/// Startup class
	/// </summary>
	public class Startup
	{
		/// <summary>
		/// Static registry of (name, contract type, implementation type) tuples, shared by all
		/// Startup instances and read when Configure builds the endpoints.
		/// </summary>
		private static List<(string, Type, Type)> _services = new List<(string, Type, Type)>();

		public static bool UseSsl { get; set; } = false;

		public static bool IncludeExceptionDetailInFaults { get; set; } = false;


        public Startup(IConfiguration configuration)
		{
			Configuration = configuration;
		}

		private BindingsSection Bindings { get; set; }

		public static void AddService<HostedType>(Type serviceType, string serviceName)
		{
			// The generic argument is stored as the contract and serviceType as the
			// implementation. Duplicates are not rejected, so registering the same tuple twice
			// yields two endpoint registrations.
			_services.Add((serviceName, typeof(HostedType), serviceType));
		}

		public IConfiguration Configuration { get; }

		/// <summary>
		/// Service configuration
		/// </summary>
		/// <param name="services">Service collection</param>
		public void ConfigureServices(IServiceCollection services)
		{
			// Add integration with Serilog
			services.AddSerilog();

			// Add CoreWCF services to the ASP.NET Core framework
			services.AddServiceModelServices();

			// This path is relative to the current working directory, while the section read below
			// comes from the assembly directory, so the two can refer to different files.
			if (File.Exists("wcf.config"))
			{ services.AddServiceModelConfigurationManagerFile("wcf.config"); }

			// GetEntryAssembly can return null, for example when called from unmanaged code, so
			// the executing assembly is the fallback for locating the directory.
			var location = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
			var dirName = new FileInfo(location.Location).DirectoryName;

			// Reference WCF bindings from wcf.config
			var customWcfConfigPath = Path.Combine(dirName, "wcf.config");
			// Opens the mapped machine and exe config files. If no service model section group is
			// found, Bindings stays null and ResolveBinding keeps its built-in defaults.
			var sectionGroup = ServiceModelSectionGroup.GetSectionGroup(System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { MachineConfigFilename = Path.Combine(dirName, "CoreWCF.machine.config"), ExeConfigFilename = customWcfConfigPath }, ConfigurationUserLevel.None));
			Bindings = sectionGroup?.Bindings;
		}

		/// <summary>
		/// Service configuration
		/// </summary>
		/// <param name="app">Application</param>
		/// <param name="env">Hosting environment</param>
		/// <param name="loggerFactory">Logger factory</param>
		public void Configure(IApplicationBuilder app, IHostingEnvironment env, ILoggerFactory loggerFactory)
		{
			// Ensure no behaviors are registered twice
			var behaviorTypes = new HashSet<Type>();

			var httpBinding = ResolveBinding();

			app.UseServiceModel(serviceBuilder =>
			{
				foreach ((var serviceName, var serviceContractType, var serviceImplementationType) in _services)
				{
					// HTTP endpoint
					serviceBuilder.AddService(serviceImplementationType, options =>
					{
						options.DebugBehavior.IncludeExceptionDetailInFaults = IncludeExceptionDetailInFaults;
					}).AddServiceEndpoint(serviceImplementationType, serviceContractType, httpBinding, new Uri($"/{serviceName}", UriKind.Relative), null);

					// When one implementation is registered under several names, it gets one
					// endpoint per name. Its host behaviors are added only once, because the host
					// is configured per implementation type.
					if (!behaviorTypes.Contains(serviceImplementationType))
					{
						serviceBuilder.ConfigureServiceHostBase(serviceImplementationType, serviceHost =>
						{
							serviceHost.Description.Behaviors.Add(new TokenValidationServiceBehavior());
							// Ensure faults are returned correctly
							serviceHost.Description.Behaviors.Add(new ErrorHandlingBehavior());
						});

						behaviorTypes.Add(serviceImplementationType);
					}
				}
			});
		}

		private BasicHttpBinding ResolveBinding()
		{
			// Define custom HTTP binding endpoint
			var basicHttpBinding = new BasicHttpBinding();

			// 30,000,000 bytes, applied alike to the message size, the buffer size and both reader
			// quotas.
			var size = 30000000; // 30 MB

			basicHttpBinding.MaxReceivedMessageSize = size;
			basicHttpBinding.MaxBufferSize = size;
			basicHttpBinding.ReaderQuotas.MaxArrayLength = size;
			basicHttpBinding.ReaderQuotas.MaxStringContentLength = size;
			basicHttpBinding.SendTimeout = new TimeSpan(0, 5, 0);
			basicHttpBinding.ReceiveTimeout = new TimeSpan(0, 5, 0);
			basicHttpBinding.OpenTimeout = new TimeSpan(0, 5, 0);
			basicHttpBinding.CloseTimeout = new TimeSpan(0, 5, 0);

			if (UseSsl)
			{
				// Transport mode makes the endpoint HTTPS-only, and with a credential type of None
				// no client credential is required at the transport level.
				basicHttpBinding.Security.Mode = BasicHttpSecurityMode.Transport;
				basicHttpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
			}

			if (Bindings != null)
			{
				// Only the first basicHttpBinding element in the config is used. Its sizes and
				// timeouts replace the defaults above, including the 30 MB limits, but the
				// security mode set for UseSsl is left as it was.
				foreach (BasicHttpBindingElement binding in Bindings.BasicHttpBinding.Bindings)
				{
					basicHttpBinding.MaxReceivedMessageSize = binding.MaxReceivedMessageSize;
					basicHttpBinding.MaxBufferSize = binding.MaxBufferSize;
					basicHttpBinding.ReaderQuotas.MaxArrayLength = binding.ReaderQuotas.MaxArrayLength;
					basicHttpBinding.ReaderQuotas.MaxStringContentLength = binding.ReaderQuotas.MaxStringContentLength;
					basicHttpBinding.SendTimeout = binding.SendTimeout;
					basicHttpBinding.ReceiveTimeout = binding.ReceiveTimeout;
					basicHttpBinding.OpenTimeout = binding.OpenTimeout;
					basicHttpBinding.CloseTimeout = binding.CloseTimeout;

					break;
				}
			}

			return basicHttpBinding;
		}
	}
}
