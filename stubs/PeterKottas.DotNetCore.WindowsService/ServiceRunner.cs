// Stand-in for the package PeterKottas.DotNetCore.WindowsService (a Windows service host), which is
// not served here. It holds only the members that the service program calls, and runs the service
// in the console: made through the factory, started, then stopped on Ctrl+C or SIGTERM.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using PeterKottas.DotNetCore.WindowsService.Interfaces;

namespace PeterKottas.DotNetCore.WindowsService.Interfaces
{
    public interface IMicroService
    {
        void Start();
        void Stop();
    }
}

namespace PeterKottas.DotNetCore.WindowsService.Base
{
    public class MicroService
    {
        public void StartBase()
        {
        }

        public void StopBase()
        {
        }
    }
}

namespace PeterKottas.DotNetCore.WindowsService
{
    public class ServiceConfigurator<SERVICE>
    {
        internal Func<string[], SERVICE> Factory;
        internal Action<SERVICE, string[]> Start;
        internal Action<SERVICE> Stop;
        internal Action<Exception> Error;

        public void ServiceFactory(Func<string[], SERVICE> factory) => Factory = factory;
        public void OnStart(Action<SERVICE, string[]> start) => Start = start;
        public void OnStop(Action<SERVICE> stop) => Stop = stop;
        public void OnError(Action<Exception> error) => Error = error;
    }

    public class HostConfigurator<SERVICE>
    {
        internal string DisplayName;
        internal ServiceConfigurator<SERVICE> ServiceConfig = new ServiceConfigurator<SERVICE>();

        /// <summary>
        /// SetName and SetDescription ignore their argument in this stub, while the real package
        /// keeps them as the Windows service's name and description.
        /// </summary>
        public void SetName(string name)
        {
        }

        public void SetDisplayName(string displayName) => DisplayName = displayName;

        public void SetDescription(string description)
        {
        }

        public void Service(Action<ServiceConfigurator<SERVICE>> configure) => configure(ServiceConfig);
    }

    public static class ServiceRunner<SERVICE> where SERVICE : IMicroService
    {
        public static int Run(Action<HostConfigurator<SERVICE>> configure)
        {
            var host = new HostConfigurator<SERVICE>();
            configure(host);
            var config = host.ServiceConfig;
            var args = Environment.GetCommandLineArgs()[1..];
            using var stopRequested = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopRequested.Set();
            };
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                stopRequested.Set();
            });
            try
            {
                var service = config.Factory(args);
                config.Start(service, args);
                Console.WriteLine($"{host.DisplayName} running, Ctrl+C stops it");
                stopRequested.Wait();
                config.Stop(service);
                return 0;
            }
            catch (Exception e)
            {
                config.Error(e);
                return 1;
            }
        }
    }
}
