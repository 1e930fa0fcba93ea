/*
 * Applies draw and resize requests to cached pyramids and raises the cache's change events again
 * alongside its own. Each request gets or creates its pyramid through ImagePyramidCache and then
 * locks that pyramid object, so draws and resizes on one pyramid run one at a time. If the
 * pyramid's size differs from the request's TileLayerViewRect size, nothing is changed and a
 * change with Rectangle.Empty is raised instead. A pyramid that could not be created makes the
 * request do nothing.
 */
using Rendario.PyramidService.Types;
using Maps.Common.Pyramid;
using System.Drawing;
using SizeL = Rendario.Types.SizeLength;

namespace Rendario.PyramidService.Service
{
    public class ImagePyramidUpdater
    {
        private readonly ImagePyramidCache imagePyramidCache;

        public ImagePyramidUpdater(ImagePyramidCache pyramidCache)
        {
            this.imagePyramidCache = pyramidCache;
            this.imagePyramidCache.ImagePyramidChanged += cache_ImagePyramidChanged;
        }

        private void cache_ImagePyramidChanged(object? sender, ImagePyramidChangedEventArgs e)
        {
            OnImageChanged(e.PyramidId, e.ChangedArea);
        }

        public event EventHandler<ImagePyramidChangedEventArgs>? ImagePyramidChanged;
        private void OnImageChanged(Guid pyramidId, Rectangle updateRect)
        {
            ImagePyramidChanged?.Invoke(this, new ImagePyramidChangedEventArgs(pyramidId, updateRect));
        }

        public void DrawImage(ImagePyramidDrawImageOptions options)
        {
            var imagePyramid = imagePyramidCache.Get(options.ImagePyramidParameters);
            if (imagePyramid != null)
            {
                lock (imagePyramid)
                {
                    // A size mismatch means the cached pyramid no longer fits the request, and the
                    // empty rectangle reports it as changed as a whole.
                    if (imagePyramid.ImageSize != options.ImagePyramidParameters.TileLayerViewRect.Size)
                    {
                        OnImageChanged(options.ImagePyramidParameters.Guid, Rectangle.Empty);
                    }
                    else
                    {
                        // copy of rectangle is required to protect original rectangle from changes
                        Rectangle imageRect = options.DestRect;

                        // format draw area to source image
                        if (!options.SubRect.IsEmpty)
                        {
                            // For example, DestRect (100, 200, 500x400) with SubRect (10, 20,
                            // 50x60) gives imageRect (110, 220, 50x60). The change notice below
                            // still reports the whole DestRect.
                            imageRect.X += options.SubRect.Left;
                            imageRect.Y += options.SubRect.Top;
                            imageRect.Width = options.SubRect.Width;
                            imageRect.Height = options.SubRect.Height;
                        }
                        imagePyramid.DrawImage(options.FullImagePath, imageRect);
                        OnImageChanged(options.ImagePyramidParameters.Guid, options.DestRect);
                    }
                }
            }
        }

        public void ResizePyramid(ImagePyramidResizeOptions options)
        {
            var imagePyramid = imagePyramidCache.Get(options.ImagePyramidParameters);
            if (imagePyramid != null)
            {
                lock (imagePyramid)
                {
                    if (imagePyramid.ImageSize != options.ImagePyramidParameters.TileLayerViewRect.Size)
                    {
                        OnImageChanged(options.ImagePyramidParameters.Guid, Rectangle.Empty);
                    }
                    else
                    {
                        // Inflates first and then writes the definition files, so a pyramid
                        // rebuilt later from disk gets the new size and sizes. Since everything
                        // may have shifted, the whole pyramid is reported as changed.
                        imagePyramid.Inflate(options.LeftExtent, options.TopExtent, options.RightExtent, options.BottomExtent);
                        imagePyramid.PhysicalSize = options.PhysicalSize;
                        imagePyramid.PixelSize = options.PixelSize;
                        imagePyramid.WriteDefinitionFiles(options.ImagePyramidParameters.PyramidLocation);
                        OnImageChanged(options.ImagePyramidParameters.Guid, Rectangle.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// The Guid is not used: every cached pyramid is dropped and recreated on its next request.
        /// </summary>
        public void PyramidUpdated(Guid guid)
        {
            imagePyramidCache.Clear();
        }


    }
}
