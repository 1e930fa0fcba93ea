/*
 * Keeps one ImagePyramid per pyramid Guid. The pyramid is created on the first Get, using the
 * pyramid's definition file if one is read and built-in defaults otherwise, together with a bitmap
 * cache and a tile image provider chosen by pixel format. Detail cache updates from each pyramid
 * are mapped back to its Guid and raised again as ImagePyramidChanged. The dictionary is guarded
 * by syncObject, and CreatePyramid and DestroyPyramid rely on their callers holding it.
 * PyramidUpdated drops one entry and Clear drops all of them, unhooking and disposing each pyramid
 * and its bitmap cache.
 */
using Rendario.PyramidService.Types;
using Maps.Common.Pyramid;
using System.Drawing;
using System.Globalization;
using SizeL = Rendario.Types.SizeLength;
using ImagePyramid.Service.Properties;
using Microsoft.Extensions.Logging;

namespace Rendario.PyramidService.Service
{
    using ImagePyramid = Maps.Common.Pyramid.ImagePyramid;

    public class ImagePyramidCache
    {
        /// <summary>
        /// Keeps the objects created together for one pyramid, so that DestroyPyramid and Clear can
        /// find the bitmap cache to dispose next to the pyramid.
        /// </summary>
        private class PyramidRecord
        {
            public ImagePyramid ImagePyramid { get; private set; }
            public ITileImageProvider TileImageProvider { get; private set; }
            public PerseusBitmapCache BitmapCache { get; private set; }

            public PyramidRecord(ImagePyramid imagePyramid, ITileImageProvider tileImageProvider, PerseusBitmapCache bitmapCache)
            {
                this.ImagePyramid = imagePyramid;
                TileImageProvider = tileImageProvider;
                BitmapCache = bitmapCache;
            }
        }

        /// <summary>
        /// Passed to PerseusBitmapCache as 150 * 1024 * 1024 = 157286400; a value of zero or less
        /// would use that cache's parameterless constructor instead.
        /// </summary>
        private readonly int DefaultCacheSize = 150;
        private readonly object syncObject = new object();
        readonly Dictionary<Guid, PyramidRecord> pyramids = new Dictionary<Guid, PyramidRecord>();
        readonly static Size DefaultPyramidTileSize = new Size(1024, 1024);
        readonly static int DefaultPyramidStep = 2;
        private readonly ILogger<ImagePyramidCache> logger;

        public ImagePyramidCache(ILogger<ImagePyramidCache> logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Switches the current thread to the invariant culture while the definition file is read,
        /// so number parsing does not depend on the machine's locale. The finally restores the
        /// previous culture even when the read throws. A null result makes CreatePyramid fall back
        /// to its defaults.
        /// </summary>
        private ImagePyramid.PyramidParameters? GetPyramidParameters(string pyramidLocation)
        {
            ImagePyramid.PyramidParameters? param;
            var prevCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                param = ImagePyramid.ReadDefinitionFile(pyramidLocation);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = prevCulture;
            }

            return param;
        }

        /// <summary>
        /// Logs and swallows any exception and then returns null, so a failed creation leaves
        /// nothing stored and the next Get tries again.
        /// </summary>
        private ImagePyramid? CreatePyramid(ImagePyramidParameters sourceData)
        {
            ImagePyramid? imagePyramid = null;

            try
            {
                var pyramidLocation = sourceData.PyramidLocation;

                logger.LogInformation("Creating pyramid for " + pyramidLocation);
                logger.LogInformation(string.Format("Pixel format: {0}", sourceData.PixelFormat));

                // Parameters to be read from definition files, not from the asset which defines the project
                // So values form the parameter definition file are used instead of hardcoded ones.
                ImagePyramid.PyramidParameters? param = GetPyramidParameters(pyramidLocation);

                // Default hard coded values
                string fileNameTemplate;
                Point imagePos = new Point();
                int step = DefaultPyramidStep; //pyramid default
                Size tileSize = DefaultPyramidTileSize;  // eV default (the only supported!)
                SizeL? pixelSize = null;
                SizeL? physicalSize = null;
                Size imageSize;

                // When a definition file was read, every geometry value comes from it, replacing
                // the defaults set above.
                if (param != null)
                {
                    // Parameters are defined by pyramid definition file
                    fileNameTemplate = param.FilePathTemplate;
                    tileSize = param.TileSize;
                    step = param.Step;
                    imagePos = param.ImagePos;
                    imageSize = param.ImageSize;
                    pixelSize = param.PixelSize;
                    physicalSize = param.PhysicalSize;
                }
                else
                {
                    // Without a definition file, tiles use this path template with 1024x1024
                    // tiles, step 2 and an image position at the origin. The image size is taken
                    // from the request's TileLayerViewRect, and no pixel or physical size is set.
                    fileNameTemplate = @"l_{l}\c_{c}\tile_{r}.tif";
                    imageSize = sourceData.TileLayerViewRect.Size;
                }

                PerseusBitmapCache cache;
                if (DefaultCacheSize > 0)
                    cache = new PerseusBitmapCache(DefaultCacheSize * 1024 * 1024);
                else
                    cache = new PerseusBitmapCache();

                ITileImageProvider tileImageProvider;

                // Gray16 and Gray8 each choose the transparent provider variant only when
                // ChangeZeroColor equals true, and every other pixel format uses
                // PerseusTileImageProvider. Every provider reads from the "data" subfolder of the
                // pyramid location and shares the bitmap cache created above.
                if (sourceData.PixelFormat == System.Windows.Media.PixelFormats.Gray16)
                {
                    if (sourceData.ChangeZeroColor == true)
                    {
                        logger.LogInformation("Creating TransparentGray16TileImageProvider");
                        tileImageProvider = new TransparentGray16TileImageProvider(Path.Combine(pyramidLocation, @"data"), tileSize, fileNameTemplate, cache);
                    }
                    else
                    {
                        logger.LogInformation("Creating Gray16TileImageProvider");
                        tileImageProvider = new Gray16TileImageProvider(Path.Combine(pyramidLocation, @"data"), tileSize, fileNameTemplate, cache);
                    }
                }
                else if (sourceData.PixelFormat == System.Windows.Media.PixelFormats.Gray8)
                {
                    if (sourceData.ChangeZeroColor == true)
                    {
                        logger.LogInformation("Creating TransparentGrayscaleTileImageProvider");
                        tileImageProvider = new TransparentGrayscaleTileImageProvider(Path.Combine(pyramidLocation, @"data"), tileSize, fileNameTemplate, cache);
                    }
                    else
                    {
                        logger.LogInformation("Creating GrayscaleTileImageProvider");
                        tileImageProvider = new GrayscaleTileImageProvider(Path.Combine(pyramidLocation, @"data"), tileSize, fileNameTemplate, cache);
                    }
                }
                else
                {
                    logger.LogInformation("Creating PerseusTileImageProvider");
                    tileImageProvider = new PerseusTileImageProvider(Path.Combine(pyramidLocation, @"data"), tileSize, fileNameTemplate, cache);
                }


                // The level count is passed only when the definition file supplies it; otherwise
                // the shorter constructor is used.
                if (param != null)
                {
                    imagePyramid = new ImagePyramid(tileSize, imagePos, imageSize, step, param.Levels, tileImageProvider);
                }
                else
                {
                    imagePyramid = new ImagePyramid(tileSize, imagePos, imageSize, step, tileImageProvider);
                }

                imagePyramid.PhysicalSize = physicalSize;
                imagePyramid.PixelSize = pixelSize;

                imagePyramid.DetailCacheUpdated += imagePyramid_DetailCacheUpdated;

                pyramids.Add(sourceData.Guid, new PyramidRecord(imagePyramid, tileImageProvider, cache));
            }
            catch (Exception x)
            {
                logger.LogError(x, "Error while trying to initilize image pyramid");
                
                // imagePyramid is non-null only if construction succeeded, so this cleanup runs
                // only for failures after that point. It removes any entry for the Guid, detaches
                // the handler and disposes the pyramid.
                if (imagePyramid != null)
                {
                    pyramids.Remove(sourceData.Guid);
                    imagePyramid.DetailCacheUpdated -= imagePyramid_DetailCacheUpdated;
                    imagePyramid.Dispose();
                    imagePyramid = null;
                }
            }
            return imagePyramid;
        }

        private void DestroyPyramid(Guid guid)
        {
            if (pyramids.TryGetValue(guid, out var pyramid))
            {
                pyramids.Remove(guid);
                pyramid.ImagePyramid.DetailCacheUpdated -= imagePyramid_DetailCacheUpdated;
                pyramid.ImagePyramid.Dispose();
                pyramid.BitmapCache.Dispose();
            }
        }

        /// <summary>
        /// Finds the Guid by comparing references in a linear scan under the lock. A pyramid that
        /// has already been removed raises nothing, and the event is raised while the lock is still
        /// held.
        /// </summary>
        void imagePyramid_DetailCacheUpdated(object? sender, DetailCacheUpdatedEventArgs e)
        {
            var imagePyramid = (ImagePyramid)sender!;
            lock (this.syncObject)
            {
                foreach (var pair in pyramids)
                {
                    if (pair.Value.ImagePyramid == imagePyramid)
                    {
                        OnImagePyramidChanged(pair.Key, e.ImageRectangle);
                        return;
                    }
                }
            }
        }

        public event EventHandler<ImagePyramidChangedEventArgs>? ImagePyramidChanged;
        private void OnImagePyramidChanged(Guid pyramidId, Rectangle updateRect)
        {
            ImagePyramidChanged?.Invoke(this, new ImagePyramidChangedEventArgs(pyramidId, updateRect));
        }

        /// <summary>
        /// Lookup and creation share one lock, so concurrent requests for the same Guid create a
        /// single pyramid. The method returns null only when creation failed.
        /// </summary>
        public ImagePyramid? Get(ImagePyramidParameters sourceData)
        {
            lock (this.syncObject)
            {
                if (pyramids.TryGetValue(sourceData.Guid, out PyramidRecord? pyramid))
                    return pyramid.ImagePyramid;

                // We do not have a image pyramid for this image -> create one.
                var imagePyramid = CreatePyramid(sourceData);
                if (imagePyramid != null)
                    return imagePyramid;
            }

            return null;
        }

        /// <summary>
        /// Drops the pyramid so that the next Get rebuilds it from disk; an unknown Guid does
        /// nothing.
        /// </summary>
        public void PyramidUpdated(Guid guid)
        {
            lock (this.syncObject)
            {
                DestroyPyramid(guid);
            }
        }

        /// <summary>
        /// Detaches, disposes and forgets every cached pyramid, so every later request recreates
        /// its pyramid.
        /// </summary>
        public void Clear()
        {
            lock (this.syncObject)
            {
                foreach (var pair in this.pyramids)
                {
                    pair.Value.ImagePyramid.DetailCacheUpdated -= imagePyramid_DetailCacheUpdated;
                    pair.Value.ImagePyramid.Dispose();
                    pair.Value.BitmapCache.Dispose();
                }
                this.pyramids.Clear();
            }
        }

    }
}
