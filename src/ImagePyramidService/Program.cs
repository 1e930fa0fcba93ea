/*
 * Runs the pyramid service as a console host. A generic host registers the cache, updater,
 * internal service, debug settings and a file logger as singletons. MapsServices.Provider is set
 * to those services before the service object is built from them. The service is exposed over
 * net.tcp at the configured Host and Port, and Init runs once the endpoint is open. Main then
 * blocks until the service raises Exiting, and closes the endpoint after that.
 */
using System;
using System.ServiceModel;
using System.Threading;
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using Maps.LoggingService.Loggers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Rendario.PyramidService.Interfaces;
using Rendario.PyramidService.Service.Configuration;

namespace Rendario.PyramidService.Service
{
    static class Program
    {
        static void Main(string[] args)
        {
            // The default builder reads command-line arguments into configuration, so "--Port
            // 8000" sets configuration["Port"], which is how the tests start it.
            using var host = Host.CreateDefaultBuilder(args)
                .UseContentRoot(AppDomain.CurrentDomain.BaseDirectory)
                .ConfigureServices((context, services) =>
                {
                    services.AddSingleton<ImagePyramidCache>();
                    services.AddSingleton<ImagePyramidUpdater>();
                    services.AddSingleton<ImagePyramidServiceInternal>();
                    services.AddSingleton(context.Configuration.GetSection("Debug").Get<DebugConfiguration>() ?? new DebugConfiguration());
                    services.AddSingleton<ILoggingService>(new FileLoggingService(context.Configuration["LogFolder"]!));
                })
                .Build();
            MapsServices.Provider = host.Services;

            var configuration = host.Services.GetRequiredService<IConfiguration>();
            var service = ActivatorUtilities.CreateInstance<ImagePyramidService>(host.Services);
            using var exiting = new ManualResetEventSlim();
            service.Exiting += (sender, e) => exiting.Set();

            var serviceHost = new ServiceHost(service);
            serviceHost.AddServiceEndpoint(typeof(IImagePyramidService), new NetTcpBinding(),
                $"net.tcp://{configuration["Host"]}:{configuration["Port"]}/ImagePyramidService");
            serviceHost.Open();
            service.Init();
            // Main, and with it the process, ends only after the Exiting handler sets this event.
            exiting.Wait();
            serviceHost.Close();
        }
    }
}
