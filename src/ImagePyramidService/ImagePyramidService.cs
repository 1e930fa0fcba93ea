/*
 * WCF endpoint, a single instance with single-threaded concurrency, that logs each call and hands
 * it to ImagePyramidServiceInternal. Drawing, resizing and update notices are queued to the thread
 * pool through ProcessAsync and return at once, and completion reaches the client through its
 * callback channel. The three ActivityWatch shutdown events are merged into one internal Exiting
 * event for the host. Init must be called before the inactivity timer starts counting.
 */
using System;
using System.Linq;
using Rendario.PyramidService.Interfaces;
using Rendario.PyramidService.Types;
using System.ServiceModel;
using System.Threading;
using Rendario.Types;
using System.Runtime.InteropServices;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Maps.Common.Pyramid;
using System.Runtime.ExceptionServices;
using ImagePyramid.Service.Properties;
using SizeL = Rendario.Types.SizeLength;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Maps.Common.Services.Logging;
using Maps.LoggingService.Loggers;

namespace Rendario.PyramidService.Service
{
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Single, InstanceContextMode=InstanceContextMode.Single)]
    public class ImagePyramidService : IImagePyramidService
    {
        private ImagePyramidServiceInternal service = null!;
        private readonly ILoggingService loggingService;
        private readonly ILogger<ImagePyramidService> logger;

        public ImagePyramidService()
        {
        }

        /// <summary>
        /// Marks the constructor that dependency injection uses when more than one constructor
        /// exists. It also subscribes to every shutdown signal of the shared ActivityWatch.
        /// </summary>
        [ActivatorUtilitiesConstructor]
        public ImagePyramidService(ImagePyramidServiceInternal pyramidService, ILoggingService loggingService, ILogger<ImagePyramidService> logger)
        {
            service = pyramidService;
            this.loggingService = loggingService;
            this.logger = logger;
            service.ActivityWatch.InactivityTimeout += OnExiting;
            service.ActivityWatch.VirtualBytesLimitReached += OnExiting;
            service.ActivityWatch.QuitSignalled += OnExiting;
        }

        bool IImagePyramidService.Ping()
        {
            logger.LogInformation("Ping");
            return service.Ping();
        }

        void IImagePyramidService.Quit()
        {
            logger.LogInformation("Quit");
            service.Quit();
        }


        [OperationBehavior(Impersonation=ImpersonationOption.Required)]
        void IImagePyramidService.InitLogging(string logPath, string logNameSpec)
        {
        }

        /// <summary>
        /// Runs under the caller's impersonation and points the logging service at the given
        /// project path.
        /// </summary>
        [OperationBehavior(Impersonation=ImpersonationOption.Required)]
        void IImagePyramidService.SetLogLocation(string logPath)
        {
            loggingService.SetNewProjectPath(logPath);
        }

        [OperationBehavior(Impersonation=ImpersonationOption.Required)]
        void IImagePyramidService.DrawImageToImagePyramid(ImagePyramidDrawImageOptions options)
        {
            logger.LogInformation("DrawImageToImagePyramid, full image path: {fullImagePath}", options.FullImagePath);
            // Returns as soon as the work is queued. If the watch is already in its final phase,
            // ProcessAsync throws InvalidOperationException on this call thread. The thread pool's
            // state argument is ignored.
            ProcessAsync(e => service.DrawImageToImagePyramid_Internal(options));
        }

        [OperationBehavior(Impersonation=ImpersonationOption.Required)]
        void IImagePyramidService.ResizeImagePyramid(ImagePyramidResizeOptions options)
        {
            logger.LogInformation("ResizeImagePyramid");
            ProcessAsync(e => service.ResizeImagePyramid_Internal(options));
        }

        [OperationBehavior(Impersonation=ImpersonationOption.Required)]
        void IImagePyramidService.ImagePyramidUpdated(Guid guid)
        {
            logger.LogInformation("ImagePyramidUpdated");
            ProcessAsync(e => service.ImagePyramidUpdated_Internal(guid));
        }

        internal event EventHandler? Exiting;

        /// <summary>
        /// Passes on the original sender, which is the ActivityWatch that raised the signal, not
        /// this service.
        /// </summary>
        void OnExiting(object? sender, EventArgs args)
        {
            Exiting?.Invoke(sender, args);
        }

        internal void Init()
        {
            service.ActivityWatch.Init();
        }

        private void ProcessAsync(WaitCallback workerItem)
        {
            service.ProcessAsync(workerItem);
        }
    }
}
