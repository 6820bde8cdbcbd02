namespace Meltavex.Remoting.Server.Wcf
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Security.Authentication;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;

    using CoreWCF;
    using CoreWCF.Configuration;
    using CoreWCF.Description;

    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Server.Kestrel.Core;
    using Microsoft.AspNetCore.Server.Kestrel.Https;

    using Serilog;

    /// <summary>
    /// <para>Static class that represents a WCF service that can be hosted to allow remote access from .NET clients.</para>
    /// </summary>
    public static class RemotingServer
    {
        /// <summary>
        /// Contains key/value data that will be passed from client to server, and
        /// can be accessed by the server-side implementation.
        /// </summary>
        internal static Dictionary<string, string> Context { get; }

        /// <summary>
        /// Represents the Kestrel HTTP/S server instance that hosts the underlying ASP.NET Core application
        /// providing remoting capabilities.
        /// </summary>
        private static IWebHost _webHost;

        /// <summary>
        /// <para>The maximum allowed size of the request body.</para>
        /// <para>Defines the total size in bytes of all combined request body chunks.</para>
        /// <para>If the app attempts to read data beyond this limit, an exception that indicates to Kestrel that a 413 Payload Too Large response should be set on the response will be thrown.</para>
        /// </summary>
        /// <remarks>
        /// 1717986918 bytes is equivalent to 1.6GB.
        /// </remarks>
        private const long MaxRequestBodySizeValue = 1717986918;

        /// <summary>
        /// Runs once per process, so every caller shares the same Context dictionary.
        /// </summary>
        static RemotingServer()
        {
            Context = new Dictionary<string, string>();
        }

        /// <summary>
        /// Makes the specified type available as a remotely-hosted object.
        /// </summary>
        /// <typeparam name="HostedService">
        /// The type of service being hosted.
        /// </typeparam>
        /// <typeparam name="ServiceImplemtation">
        /// The type of class providing implementations of the service.
        /// </typeparam>
        /// <param name="objectName">The name that clients will use to identify the object being hosted.</param>
        public static void HostObjectForRemoteAccess<HostedService, ServiceImplemtation>(string objectName)
        {
            // The registration only goes to Startup. It must come before StartHost, because the
            // host built there uses Startup.
            Startup.AddService<HostedService>(typeof(ServiceImplemtation), objectName);
        }

        /// <summary>
        /// <para>Attempts to make the application remotely accessible by configuring it
        /// to accept requests from clients via the Kestrel HTTP/S server.</para>
        /// <para>Should be called after <see cref="HostObjectForRemoteAccess{HostedService, ServiceImplemtation}(string)"/>.</para>
        /// </summary>
        /// <param name="port">The port number to listen for client connections.</param>
        /// <param name="allowRemoteConnections">Specify <see langword="true"/> to allow client connections from remote computers.</param>
        /// <param name="sslCertificate">The SSL certificate; HTTPS is currently not enabled.</param>
        /// <param name="tracked">Specify <see langword="true"/> to track manual requests, otherwise specify <see langword="false" /> (default) to track automatic requests.</param>
        public static void StartHost(int port, bool allowRemoteConnections, X509Certificate2 sslCertificate, bool tracked = false)
        {
            try
            {
                // Set before the host is built, because the Kestrel options callback below reads
                // it.
                Startup.UseSsl = false;

                // Build an ASP.NET Core app on top of the Kestrel server
                // to establish a workflow for processing HTTP requests
                _webHost = new WebHostBuilder()
                    // Configures the specified Kestrel application server instance as the server for this web host to use.
                    .UseKestrel(options =>
                    {
                        // Prevent DOS attacks in .NET Core 2
                        options.Limits.MaxRequestBodySize = MaxRequestBodySizeValue;

                        var sb = new StringBuilder();

                        if (Startup.UseSsl)
                        {
                            // HTTPS
                            sb.Append($"Endpoints: https://{IPAddress.Any}:{port}");

                            // Binds every IPv4 interface on the given port, not only loopback.
                            options.Listen(IPAddress.Any, port, listenOptions => // Listen on port using TCP and HTTPS
                            {
                                // With NoCertificate, clients are never asked for a certificate.
                                // With SslProtocols.None, the operating system picks the TLS
                                // version.
                                var httpsConnectionAdapterOptions = new HttpsConnectionAdapterOptions()
                                                                    {
                                                                        ClientCertificateMode = ClientCertificateMode.NoCertificate,

                                                                        SslProtocols =
                                                                            SslProtocols.None, // Default
                                                                    };

                                listenOptions.UseHttps(httpsConnectionAdapterOptions);
                            });
                        }
                        else
                        {
                            // HTTP
                            sb.Append($"Endpoints: http://{IPAddress.Any}:{port}");

                            // Plain TCP listener on every IPv4 interface.
                            options.Listen(IPAddress.Any, port); // Listen on port using TCP (HTTP)
                        }

                        // Logs the chosen scheme and port once, when Kestrel is configured.
                        Log.Information(sb.ToString());
                    })
                    .UseStartup<Startup>() // Configures the type to be used as the services startup type for configuration
                    .Build();

                // Start listening for requests
                _webHost.Start();


                return;
            }
            catch (Exception x)
            {
                // Any failure while building or starting the host, such as a port already in use,
                // is rethrown as ApplicationException. The cause is kept as InnerException.
                throw new ApplicationException("Unable to configure this application to allow remote access via TCP.", x);
            }
        }

        /// <summary>
        /// Closes the host for incoming requests.
        /// </summary>
        public static void StopHost()
        {
            // Calling StopHost before StartHost does nothing.
            if (_webHost == null)
            {
                return;
            }

            try
            {
                // Blocks until Kestrel has finished its graceful shutdown.
                _webHost.StopAsync().GetAwaiter().GetResult();
            }
            finally
            {
                // Runs even when StopAsync throws, so the host's resources are always released.
                _webHost.Dispose();
            }
        }
    }
}
