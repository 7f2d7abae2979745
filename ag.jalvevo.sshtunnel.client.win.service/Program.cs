/*
 * Runs a Windows service that starts tunnel connections and a local web app whose Razor views are
 * embedded in a separate assembly. ServiceRunner builds a Service through the factory and passes
 * start and stop calls to it. Unhandled errors are written to a timestamped file in the temp
 * directory. Start sets up Serilog and reads the port from an optional app.config. It then builds
 * the web host with ConfigureServices and takes the connector singleton from the host's container.
 * Stop uses that same host and singleton, so the host field is the state the two calls share.
 */
using System;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using PeterKottas.DotNetCore.WindowsService.Interfaces;
using PeterKottas.DotNetCore.WindowsService;
using ag.jalvevo.sshtunnel.client.win.configapp;
using ag.jalvevo.sshtunnel.client.win.connectorservice;
using System.Reflection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Mvc.Razor;
using PeterKottas.DotNetCore.WindowsService.Base;
using Serilog;
using System.IO;

namespace ag.jalvevo.sshtunnel.client.win.service
{
    public class Program
    {
        /// <summary>
        /// Name under which the service is registered with the service runner.
        /// </summary>
        public const string ServiceTechnicalName = "lanmerio-phive-ssh-client";

        public static void Main(string[] args) {
            ServiceRunner<Service>.Run(config => {
                config.SetName(Program.ServiceTechnicalName);
                config.SetDisplayName("JALVEVO.AG - Phive SSH Tunnel Client");
                config.SetDescription("");
                config.Service(serviceConfig => {
                    serviceConfig.ServiceFactory((extraArguments) => {
                        return new Service();
                    });
                    serviceConfig.OnStart((service, extraParams) => {
                        service.Start();
                    });
                    serviceConfig.OnStop(service => {
                        service.Stop();
                    });
                    serviceConfig.OnError(e => {
                        // Each error gets a file name stamped with local time to the second, so an
                        // error at 14:03:07 ends in -140307.log. Two errors in the same second
                        // append to one file.
                        string logPath = Path.Combine(Path.GetTempPath(), $"lanmerio-phive-ssh-client.{DateTime.Now.ToString("yyyyMMdd-HHmmss")}.log");
                        Console.WriteLine($"unhandled error, will write to {logPath}");
                        using (StreamWriter writer = File.AppendText(logPath))
                        {
                            writer.WriteLine($"=========");
                            writer.WriteLine($"unhandled error @ {DateTime.Now}:");
                            writer.WriteLine($"message: {e.Message}");
                            writer.WriteLine($"stacktrace: {e.StackTrace}");
                            writer.WriteLine($"=========");
                            writer.Flush();
                        }
                    });
                });
            });
        }
    }

    public class Service : MicroService, IMicroService
    {
        IWebHost host;

        public void Start()
        {
            this.StartBase();

            // The rolling-file sink expands {Date} in the path, giving one log file per day in the
            // temp directory.
            Log.Logger = new LoggerConfiguration()
                .Enrich.FromLogContext()
                .WriteTo.RollingFile(Path.Combine(Path.GetTempPath(), "lanmerio-phive-ssh-client-{Date}.log"))
                .WriteTo.LiterateConsole()
                .CreateLogger();
            Log.Information("created logger");

            // The second argument makes app.config optional, so when the file is missing the port
            // falls back to 5000.
            var config = new ConfigurationBuilder()
                .AddXmlFile("app.config", true)
                .Build();
            string portAsString = config.GetValue<string>("port", "5000");

            int port;
            // A value that fails to parse leaves the service running with no web host or
            // connections.
            if (int.TryParse(portAsString, out port))
            {
                host = new WebHostBuilder()
                .UseKestrel()
                .UseStartup<Startup>()
                .UseUrls($"http://localhost:{port}")
                .ConfigureServices(services => ConfigureServices(services))
                .Build();
                Log.Information("built WebHost");

                // AddSerilog sends the host's ILoggerFactory output to the static Log.Logger
                // configured above, so this call has to come after that setup.
                host.Services.GetService<ILoggerFactory>().AddSerilog();
                var logger = host.Services.GetService<ILoggerFactory>().CreateLogger<Service>();

                logger.LogInformation($"Starting connector service");
                // Connections start before the web host listens. IConnector is a singleton, so
                // Stop gets this same instance back.
                var connector = host.Services.GetService<IConnector>();
                connector.startConnections();

                logger.LogInformation($"Starting config application");
                // If LOCAL_DEBUG is set to any value, Run blocks until the host shuts down and
                // Start never returns. Otherwise Start returns once the host is listening.
                if (Environment.GetEnvironmentVariable("LOCAL_DEBUG") != null) host.Run();
                else host.Start();
            }
            else
            {
                Log.Error($"Invalid Port: {portAsString}");
            }
        }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddLogging();
            services.AddSingleton<IConnector, Connector>();
            services.AddMvc();
            // The configapp assembly is loaded by name, and its embedded resources supply the
            // views.
            var embeddedProvider = new EmbeddedFileProvider(Assembly.Load(new AssemblyName("ag.jalvevo.sshtunnel.client.win.configapp")));
            // This prints the embedded root entries and whether the config index view exists, to
            // help diagnose views that fail to resolve.
            embeddedProvider.GetDirectoryContents("/").ToList().ForEach(s => Console.WriteLine(s.Name));
            Console.WriteLine(embeddedProvider.GetFileInfo("/Views/Config/Index.cshtml").Exists);
            // The provider is registered as a service and also added to Razor's file providers, so
            // views are read from the embedded resources.
            services.AddSingleton<IFileProvider>(embeddedProvider);
            services.Configure<RazorViewEngineOptions>(options =>
            {
                options.FileProviders.Add(embeddedProvider);
            });
        }

        public void Stop()
        {
            // host stays null if the port failed to parse, and then only StopBase runs.
            if (host != null)
            {
                var connector = host.Services.GetService<IConnector>();
                connector.stopConnections();
                host.Dispose();
            }
            this.StopBase();
        }
    }
}
