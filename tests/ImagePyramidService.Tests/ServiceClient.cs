/*
 * Runs the service as a child process under mono on a free loopback port and talks to it through a
 * WCF duplex channel, collecting its callbacks. Completion results go into a blocking collection
 * that Next waits on for up to 30 seconds. Changed areas pile up in a queue that tests search.
 * Helpers make per-test pyramid parameters, write input images and read single pixels straight
 * from tile files with the provider matching each pixel format. Dispose aborts the channel, kills
 * the process if it still runs, and deletes the temporary folder.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Windows.Media;
using Maps.Common.Pyramid;
using Rendario.PyramidService.Interfaces;
using Rendario.PyramidService.Types;
using Xunit;

namespace ImagePyramidService.Tests
{
    // Starts the service as the README does, on a free port, and connects to it as a WCF duplex client.
    [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
    sealed class ServiceClient : IImagePyramidServiceCallBack, IDisposable
    {
        public static readonly Size TileSize = new Size(1024, 1024);
        /// <summary>
        /// Pixel reads a pyramid's tiles with this tile size and file template.
        /// </summary>
        public const string TileTemplate = @"l_{l}\c_{c}\tile_{r}.tif";

        public readonly Process Process;
        public readonly IImagePyramidService Service;
        public readonly BlockingCollection<ImagePyramidResults> Completed = new BlockingCollection<ImagePyramidResults>();
        /// <summary>
        /// Concurrent collections, because with ConcurrencyMode.Multiple and no synchronization
        /// context the callbacks arrive on WCF threads while the test thread reads.
        /// </summary>
        public readonly ConcurrentQueue<(Guid Guid, Rectangle Area)> Changed = new ConcurrentQueue<(Guid, Rectangle)>();
        /// <summary>
        /// A fresh temporary folder per client holds the service log, the pyramids and the written
        /// images.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly DuplexChannelFactory<IImagePyramidService> factory;

        public ServiceClient()
        {
            // Binding port 0 lets the system pick a free loopback port; the listener is stopped
            // again so the service can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImagePyramidService.exe");
            // The service runs under mono and reads --Port and --LogFolder as configuration.
            Process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --Port {port} --LogFolder \"{Folder}\"") { UseShellExecute = false });
            factory = new DuplexChannelFactory<IImagePyramidService>(new InstanceContext(this), new NetTcpBinding(),
                $"net.tcp://localhost:{port}/ImagePyramidService");
            // Each try makes a new channel, since a channel whose call failed cannot be reused.
            // The exception filter retries the first 100 failures, 200 ms apart, and lets the next
            // one propagate.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    Service = factory.CreateChannel();
                    Service.Ping();
                    return;
                }
                catch (Exception) when (attempt < 100)
                {
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Each call gives a new guid and its own pyramid folder under Folder, with the view
        /// rectangle at the origin in the given size.
        /// </summary>
        public ImagePyramidParameters Parameters(PixelFormat format, int width, int height) => new ImagePyramidParameters
        {
            Guid = Guid.NewGuid(),
            PyramidLocation = Path.Combine(Folder, Guid.NewGuid().ToString()),
            PixelFormat = format,
            TileLayerViewRect = new Rectangle(0, 0, width, height)
        };

        /// <summary>
        /// set may adjust the options before they are sent. The answer arrives as a callback, so
        /// the result returned is simply the next one in Completed, which pairs with this call only
        /// while one operation runs at a time.
        /// </summary>
        public ImagePyramidResults Draw(ImagePyramidParameters parameters, Rectangle destRect, string image, Action<ImagePyramidDrawImageOptions>? set = null)
        {
            var options = new ImagePyramidDrawImageOptions { ImagePyramidParameters = parameters, DestRect = destRect, FullImagePath = image };
            set?.Invoke(options);
            Service.DrawImageToImagePyramid(options);
            return Next();
        }

        public ImagePyramidResults Next()
        {
            // Fails the test if the service reports nothing within 30 seconds.
            Assert.True(Completed.TryTake(out var results, TimeSpan.FromSeconds(30)), "no ImagePyramidUpdateCompleted");
            return results;
        }

        // Writes an image file (a one-tile pyramid level) in the format's own TIFF layout.
        public string WriteImage(PixelFormat format, int width, params ushort[] samples)
        {
            var name = Guid.NewGuid() + ".tif";
            // Height follows from the sample count: 8 Rgb24 pixels as 24 samples at width 4 give
            // 24 / 3 / 4 = 2.
            int height = samples.Length / SamplesPerPixel(format) / width;
            // The image is written as tile (0, 0) of level 0 in a one-tile pyramid of the image's
            // own size, with the file name as the template; that name joined to Folder is
            // returned.
            Provider(Folder, format, new Size(width, height), name).WriteTile(0, 0, 0, samples);
            return Path.Combine(Folder, name);
        }

        // The samples of a pixel of a pyramid's level, read from its tile files.
        public static ushort[] Pixel(ImagePyramidParameters parameters, int level, int x, int y)
        {
            // A pyramid's tiles lie in the data folder under its location.
            var provider = Provider(Path.Combine(parameters.PyramidLocation, "data"), parameters.PixelFormat, TileSize, TileTemplate);
            // Floor, not truncation, so negative coordinates land in the tile to the left or
            // above: x = -2 gives column -1 and offset -2 + 1024 = 1022.
            int column = (int)Math.Floor((double)x / TileSize.Width), row = (int)Math.Floor((double)y / TileSize.Height);
            var tile = provider.ReadTile(level, column, row);
            int n = provider.SamplesPerPixel;
            // Skips the tile rows above the pixel and the pixels left of it in its row, each n
            // samples wide, then takes the pixel's n samples.
            return tile.Skip(((y - row * TileSize.Height) * TileSize.Width + x - column * TileSize.Width) * n).Take(n).ToArray();
        }

        public static int SamplesPerPixel(PixelFormat format) => format == PixelFormats.Rgb24 ? 3 : 1;

        /// <summary>
        /// Gray16 and Gray8 have their own providers; Rgb24 and any other format go to
        /// PerseusTileImageProvider. Each provider gets a new cache.
        /// </summary>
        static TileImageProvider Provider(string folder, PixelFormat format, Size size, string template) =>
            format == PixelFormats.Gray16 ? new Gray16TileImageProvider(folder, size, template, new PerseusBitmapCache())
            : format == PixelFormats.Gray8 ? new GrayscaleTileImageProvider(folder, size, template, new PerseusBitmapCache())
            : new PerseusTileImageProvider(folder, size, template, new PerseusBitmapCache());

        void IImagePyramidServiceCallBack.ImagePyramidUpdateCompleted(ImagePyramidResults results) => Completed.Add(results);

        void IImagePyramidServiceCallBack.ImagePyramidChanged(Guid guid, Rectangle changedArea) => Changed.Enqueue((guid, changedArea));

        public void Dispose()
        {
            // Abort rather than Close, so a channel whose service has quit or been killed does not
            // make Dispose throw or wait.
            factory.Abort();
            // The process may have ended already, as after Quit.
            if (!Process.HasExited)
                Process.Kill();
            // Waits for the exit before the folder holding the process's log is deleted.
            Process.WaitForExit();
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
        }
    }
}
