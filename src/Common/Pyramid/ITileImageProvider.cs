using System.Drawing;

namespace Maps.Common.Pyramid
{
    // Keeps the tiles of an image pyramid in one pixel format; pixels are held as samples, SamplesPerPixel a pixel.
    public interface ITileImageProvider
    {
        string FilePathTemplate { get; }
        int SamplesPerPixel { get; }
        bool ZeroIsTransparent { get; }

        // Reads an image file in the tile format.
        ushort[] ReadImage(string path, out Size size);

        // A tile not yet written is empty (all zero).
        ushort[] ReadTile(int level, int column, int row);

        void WriteTile(int level, int column, int row, ushort[] samples);
    }
}
