using System.Drawing;

namespace Maps.Common.Pyramid
{
    // 16-bit grey tiles; a drawn image's zero pixels leave what the tile held.
    public class TransparentGray16TileImageProvider : TileImageProvider
    {
        public TransparentGray16TileImageProvider(string folder, Size tileSize, string filePathTemplate, PerseusBitmapCache cache)
            : base(folder, tileSize, filePathTemplate, cache, 16, 1, true)
        {
        }
    }
}
