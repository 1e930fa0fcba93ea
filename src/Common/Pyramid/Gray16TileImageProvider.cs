/*
 * Keeps pyramid tiles as 16-bit, one-sample grey TIFF files; a drawn image's zero pixels overwrite
 * the tile like any other.
 */
using System.Drawing;

namespace Maps.Common.Pyramid
{
    // 16-bit grey tiles.
    public class Gray16TileImageProvider : TileImageProvider
    {
        public Gray16TileImageProvider(string folder, Size tileSize, string filePathTemplate, PerseusBitmapCache cache)
            : base(folder, tileSize, filePathTemplate, cache, 16, 1, false)
        {
        }
    }
}
