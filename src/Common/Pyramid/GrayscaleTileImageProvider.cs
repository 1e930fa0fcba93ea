/*
 * Keeps pyramid tiles as 8-bit, one-sample grey TIFF files; a drawn image's zero pixels overwrite
 * the tile like any other.
 */
using System.Drawing;

namespace Maps.Common.Pyramid
{
    // 8-bit grey tiles.
    public class GrayscaleTileImageProvider : TileImageProvider
    {
        public GrayscaleTileImageProvider(string folder, Size tileSize, string filePathTemplate, PerseusBitmapCache cache)
            : base(folder, tileSize, filePathTemplate, cache, 8, 1, false)
        {
        }
    }
}
