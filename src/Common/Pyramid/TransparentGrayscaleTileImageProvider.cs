using System.Drawing;

namespace Maps.Common.Pyramid
{
    // 8-bit grey tiles; a drawn image's zero pixels leave what the tile held.
    public class TransparentGrayscaleTileImageProvider : TileImageProvider
    {
        public TransparentGrayscaleTileImageProvider(string folder, Size tileSize, string filePathTemplate, PerseusBitmapCache cache)
            : base(folder, tileSize, filePathTemplate, cache, 8, 1, true)
        {
        }
    }
}
