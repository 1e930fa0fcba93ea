/*
 * Keeps pyramid tiles as 8-bit TIFF files of three samples a pixel, written as RGB; zero pixels
 * are not transparent.
 */
using System.Drawing;

namespace Maps.Common.Pyramid
{
    // Colour tiles: 8-bit RGB.
    public class PerseusTileImageProvider : TileImageProvider
    {
        public PerseusTileImageProvider(string folder, Size tileSize, string filePathTemplate, PerseusBitmapCache cache)
            : base(folder, tileSize, filePathTemplate, cache, 8, 3, false)
        {
        }
    }
}
