/*
 * Runs the service operations and ties them to ActivityWatch. ProcessAsync counts an operation as
 * started, stores the current client's callback channel and queues the work. Every _Internal
 * worker ends its operation in a finally, so each successful start is matched by one stop. Draw
 * and resize report success or the caught exception to the stored callback, and pyramid changes
 * from ImagePyramidUpdater are forwarded to it. The watch times out after 60 idle seconds and
 * checks peak working set against 1000000000 bytes.
 */
using Rendario.PyramidService.Interfaces;
using Rendario.PyramidService.Types;
using System.Diagnostics;
using System.ServiceModel;
using Maps.Common.Pyramid;
using ImagePyramid.Service.Properties;
using Microsoft.Extensions.Logging;
using Rendario.PyramidService.Service.Configuration;

namespace Rendario.PyramidService.Service
{
    public class ImagePyramidServiceInternal
    {
        private readonly ILogger<ImagePyramidServiceInternal> logger;
        private readonly bool debugPyramids;
        internal ActivityWatch ActivityWatch { get; private set; }
        /// <summary>
        /// Only one channel is stored, and each ProcessAsync overwrites it. A worker that finishes
        /// late therefore reports to the client of the most recent queued call.
        /// </summary>
        private IImagePyramidServiceCallBack? callback;
        private ImagePyramidUpdater ImagePyramidUpdater { get; set; }

        public ImagePyramidServiceInternal(ImagePyramidUpdater pyramidUpdater, DebugConfiguration debugConf, ILogger<ImagePyramidServiceInternal> logger)
        {
            this.logger = logger;
            debugPyramids = debugConf.DebugPyramids;
            ImagePyramidUpdater = pyramidUpdater;
            ImagePyramidUpdater.ImagePyramidChanged += ImagePyramidUpdater_ImagePyramidChanged;
            ActivityWatch = new ActivityWatch(60, 1000000000L);
        }

        /// <summary>
        /// Starting and at once stopping an operation returns false once the watch is in its final
        /// phase. When nothing else is running, it also runs the stop-time checks and restarts the
        /// inactivity timer.
        /// </summary>
        public bool Ping()
        {
            if (ActivityWatch.OperationStarted())
            {
                ActivityWatch.OperationStopped();
                return true;
            }
            return false;
        }

        public void Quit()
        {
            ActivityWatch.SignalQuit();
        }

        internal void DrawImageToImagePyramid_Internal(ImagePyramidDrawImageOptions options)
        {
            // Breaks into a debugger only when debug pyramids are configured and no debugger is
            // attached yet.
            if (debugPyramids && !Debugger.IsAttached)
                Debugger.Break();

            var results = new ImagePyramidResults();

            try
            {
                ImagePyramidUpdater.DrawImage(options);

                // The source image is deleted only after drawing succeeded; if DrawImage throws,
                // the file is kept.
                if (options.DeleteImageAfter)
                {
                    File.Delete(options.FullImagePath);
                }
            }
            catch (Exception x)
            {
                // The error is logged twice, once through the static Log helper and once through
                // the injected logger.
                Log.Error(x.Message, x);
                logger.LogError(x, "DrawImageToImagePyramid_Internal");
                results.Exception = x;
            }
            finally
            {
                // The inner finally makes sure the operation is counted as stopped even when the
                // callback to the client throws; that exception still leaves the worker
                // afterwards.
                try
                {
                    if (callback != null)
                    {
                        logger.LogInformation("DrawImageToImagePyramid_Internal:callback.ImagePyramidUpdateCompleted, results: {results}, full image path: {fullImagePath}", results, options.FullImagePath);
                        callback.ImagePyramidUpdateCompleted(results);
                    }
                }
                finally
                {
                    ActivityWatch.OperationStopped();
                }
            }
        }

        internal void ResizeImagePyramid_Internal(ImagePyramidResizeOptions options)
        {
            var results = new ImagePyramidResults();

            try
            {
                ImagePyramidUpdater.ResizePyramid(options);
            }
            catch (Exception x)
            {
                Log.Error(x.Message, x);
                logger.LogError(x, "ResizeImagePyramid_Internal");
                results.Exception = x;
            }
            finally
            {
                try
                {
                    if (callback != null)
                    {
                        logger.LogInformation("ResizeImagePyramid_Internal:callback.ImagePyramidUpdateCompleted, results: {results}", results);
                        callback.ImagePyramidUpdateCompleted(results);
                    }
                }
                finally
                {
                    ActivityWatch.OperationStopped();
                }
            }
        }

        /// <summary>
        /// Update notices send no completion callback and only log failures.
        /// </summary>
        internal void ImagePyramidUpdated_Internal(Guid guid)
        {
            try
            {
                ImagePyramidUpdater.PyramidUpdated(guid);
            }
            catch (Exception x)
            {
                logger.LogError(x, "ImagePyramidUpdated_Internal");
            }
            finally
            {
                ActivityWatch.OperationStopped();
            }
        }

        internal void ProcessAsync(WaitCallback workerItem)
        {
            // The operation must be counted before queueing, so the watch cannot time out or
            // accept a quit in the gap before the worker runs.
            if (!ActivityWatch.OperationStarted())
                throw new InvalidOperationException("Cannot process, the service is probably closing");

            // OperationContext.Current belongs to the WCF call thread, so the channel is captured
            // here rather than inside the pool worker.
            callback = OperationContext.Current.GetCallbackChannel<IImagePyramidServiceCallBack>();

            try
            {
                ThreadPool.QueueUserWorkItem(workerItem);
            }
            catch (Exception)
            {
                // If queueing fails, no worker will ever stop the operation, so the count is
                // undone here before rethrowing.
                ActivityWatch.OperationStopped();
                throw;
            }
            // These checks run while the queued work may still be pending and can raise shutdown
            // events regardless of it.
            ActivityWatch.CheckVirtualBytes();
            ActivityWatch.CheckQuitSignal();
        }

        private void ImagePyramidUpdater_ImagePyramidChanged(object? sender, ImagePyramidChangedEventArgs e)
        {
            if (callback != null)
                callback.ImagePyramidChanged(e.PyramidId, e.ChangedArea);
        }
    }
}
