using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Rendario.Types;

namespace Maps.Common.Pyramid
{
    // An image of ImageSize pixels placed at ImagePos in a grid of tiles of TileSize. Level 0 holds it in full resolution;
    // each next level is smaller by Step, a pixel there the mean of a Step x Step block of the level below.
    public class ImagePyramid : IDisposable
    {
        public const string DefinitionFileName = "ImagePyramid.xml";

        public class PyramidParameters
        {
            public string FilePathTemplate { get; set; } = "";
            public Size TileSize { get; set; }
            public int Step { get; set; }
            public Point ImagePos { get; set; }
            public Size ImageSize { get; set; }
            public SizeLength? PixelSize { get; set; }
            public SizeLength? PhysicalSize { get; set; }
            public int Levels { get; set; }
        }

        private readonly ITileImageProvider tileImageProvider;

        public ImagePyramid(Size tileSize, Point imagePos, Size imageSize, int step, ITileImageProvider tileImageProvider)
            : this(tileSize, imagePos, imageSize, step, CountLevels(tileSize, imageSize, step), tileImageProvider)
        {
        }

        public ImagePyramid(Size tileSize, Point imagePos, Size imageSize, int step, int levels, ITileImageProvider tileImageProvider)
        {
            TileSize = tileSize;
            ImagePos = imagePos;
            ImageSize = imageSize;
            Step = step;
            Levels = levels;
            this.tileImageProvider = tileImageProvider;
        }

        public Size TileSize { get; }
        public Point ImagePos { get; private set; }
        public Size ImageSize { get; private set; }
        public int Step { get; }
        public int Levels { get; private set; }
        public SizeLength? PixelSize { get; set; }
        public SizeLength? PhysicalSize { get; set; }

        public event EventHandler<DetailCacheUpdatedEventArgs>? DetailCacheUpdated;

        // Levels are counted until the image fits one tile.
        private static int CountLevels(Size tileSize, Size imageSize, int step)
        {
            int levels = 1;
            for (var size = imageSize; size.Width > tileSize.Width || size.Height > tileSize.Height; levels++)
                size = new Size((size.Width + step - 1) / step, (size.Height + step - 1) / step);
            return levels;
        }

        public static PyramidParameters? ReadDefinitionFile(string location)
        {
            var path = Path.Combine(location, DefinitionFileName);
            if (!File.Exists(path))
                return null;
            using var stream = File.OpenRead(path);
            return (PyramidParameters)new XmlSerializer(typeof(PyramidParameters)).Deserialize(stream);
        }

        // The XML serializer writes numbers in the invariant culture.
        public void WriteDefinitionFiles(string location)
        {
            var parameters = new PyramidParameters
            {
                FilePathTemplate = tileImageProvider.FilePathTemplate,
                TileSize = TileSize,
                Step = Step,
                ImagePos = ImagePos,
                ImageSize = ImageSize,
                PixelSize = PixelSize,
                PhysicalSize = PhysicalSize,
                Levels = Levels
            };
            Directory.CreateDirectory(location);
            using var stream = File.Create(Path.Combine(location, DefinitionFileName));
            new XmlSerializer(typeof(PyramidParameters)).Serialize(stream, parameters);
        }

        // Draws the image file scaled to fill rect (image coordinates), clipped to the image, then updates the levels above.
        public void DrawImage(string path, Rectangle rect)
        {
            var image = tileImageProvider.ReadImage(path, out var imageFileSize);
            var area = Rectangle.Intersect(rect, new Rectangle(Point.Empty, ImageSize));
            if (area.IsEmpty)
                return;
            int n = tileImageProvider.SamplesPerPixel;
            var gridArea = new Rectangle(area.X + ImagePos.X, area.Y + ImagePos.Y, area.Width, area.Height);
            var samples = new ushort[area.Width * area.Height * n];
            CopyTiles(0, gridArea, samples, false);
            for (int y = 0; y < area.Height; y++)
            {
                long sourceY = (long)(area.Y + y - rect.Y) * imageFileSize.Height / rect.Height;
                for (int x = 0; x < area.Width; x++)
                {
                    long sourceX = (long)(area.X + x - rect.X) * imageFileSize.Width / rect.Width;
                    int source = (int)(sourceY * imageFileSize.Width + sourceX) * n;
                    if (tileImageProvider.ZeroIsTransparent && new ArraySegment<ushort>(image, source, n).All(sample => sample == 0))
                        continue;
                    Array.Copy(image, source, samples, (y * area.Width + x) * n, n);
                }
            }
            CopyTiles(0, gridArea, samples, true);
            for (int level = 1; level < Levels; level++)
                gridArea = UpdateLevel(level, gridArea);
            DetailCacheUpdated?.Invoke(this, new DetailCacheUpdatedEventArgs(area));
        }

        // Grows the image by the extents. What it held keeps its place in the grid of tiles, and so moves by (left, top)
        // in the image; the levels that the new size adds are computed.
        public void Inflate(int left, int top, int right, int bottom)
        {
            ImagePos = new Point(ImagePos.X - left, ImagePos.Y - top);
            ImageSize = new Size(ImageSize.Width + left + right, ImageSize.Height + top + bottom);
            int levels = Levels;
            Levels = CountLevels(TileSize, ImageSize, Step);
            var gridArea = new Rectangle(ImagePos, ImageSize);
            for (int level = 1; level < Levels; level++)
                gridArea = level < levels ? Shrink(gridArea) : UpdateLevel(level, gridArea);
        }

        // The part of the next level that covers area of this one.
        private Rectangle Shrink(Rectangle area)
        {
            return Rectangle.FromLTRB(FloorDiv(area.Left, Step), FloorDiv(area.Top, Step), -FloorDiv(-area.Right, Step), -FloorDiv(-area.Bottom, Step));
        }

        private static int FloorDiv(int value, int divisor) => (int)Math.Floor((double)value / divisor);

        // Recomputes the part of level that covers area of the level below, and returns that part.
        private Rectangle UpdateLevel(int level, Rectangle below)
        {
            var area = Shrink(below);
            var source = new Rectangle(area.X * Step, area.Y * Step, area.Width * Step, area.Height * Step);
            int n = tileImageProvider.SamplesPerPixel, blockSize = Step * Step;
            var sourceSamples = new ushort[source.Width * source.Height * n];
            CopyTiles(level - 1, source, sourceSamples, false);
            var samples = new ushort[area.Width * area.Height * n];
            for (int i = 0; i < samples.Length; i++)
            {
                int x = i / n % area.Width, y = i / n / area.Width, sum = 0;
                for (int dy = 0; dy < Step; dy++)
                    for (int dx = 0; dx < Step; dx++)
                        sum += sourceSamples[((y * Step + dy) * source.Width + x * Step + dx) * n + i % n];
                samples[i] = (ushort)((sum + blockSize / 2) / blockSize);
            }
            CopyTiles(level, area, samples, true);
            return area;
        }

        // Copies between samples, which cover area of a level, and the tiles that the area touches.
        private void CopyTiles(int level, Rectangle area, ushort[] samples, bool write)
        {
            int n = tileImageProvider.SamplesPerPixel;
            for (int row = FloorDiv(area.Top, TileSize.Height); row * TileSize.Height < area.Bottom; row++)
                for (int column = FloorDiv(area.Left, TileSize.Width); column * TileSize.Width < area.Right; column++)
                {
                    var tileRect = new Rectangle(column * TileSize.Width, row * TileSize.Height, TileSize.Width, TileSize.Height);
                    var part = Rectangle.Intersect(tileRect, area);
                    var tile = tileImageProvider.ReadTile(level, column, row);
                    for (int y = part.Top; y < part.Bottom; y++)
                    {
                        int tileIndex = ((y - tileRect.Y) * TileSize.Width + part.X - tileRect.X) * n;
                        int index = ((y - area.Y) * area.Width + part.X - area.X) * n;
                        if (write)
                            Array.Copy(samples, index, tile, tileIndex, part.Width * n);
                        else
                            Array.Copy(tile, tileIndex, samples, index, part.Width * n);
                    }
                    if (write)
                        tileImageProvider.WriteTile(level, column, row, tile);
                }
        }

        // Tiles are written as they change: nothing is held to release.
        public void Dispose()
        {
        }
    }
}
