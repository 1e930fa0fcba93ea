/*
 * Converts between TIFF files and ushort sample arrays in both directions. ReadTile looks in the
 * shared cache, then on disk, and gives a new all-zero tile when no file exists; WriteTile writes
 * the file and then caches the array it was given. Cached arrays are returned as they are, so
 * changing a read tile changes what the cache holds.
 */
using System;
using System.Drawing;
using System.IO;
using BitMiracle.LibTiff.Classic;

namespace Maps.Common.Pyramid
{
    // What the tile image providers share: tiles are TIFF files under the data folder, named by the file path template
    // ({l} level, {c} column, {r} row), in the provider's bits a sample and samples a pixel, and held in the bitmap cache.
    public abstract class TileImageProvider : ITileImageProvider
    {
        private readonly string folder;
        private readonly Size tileSize;
        private readonly PerseusBitmapCache cache;
        private readonly int bitsPerSample;

        protected TileImageProvider(string folder, Size tileSize, string filePathTemplate, PerseusBitmapCache cache,
            int bitsPerSample, int samplesPerPixel, bool zeroIsTransparent)
        {
            this.folder = folder;
            this.tileSize = tileSize;
            this.cache = cache;
            this.bitsPerSample = bitsPerSample;
            FilePathTemplate = filePathTemplate;
            SamplesPerPixel = samplesPerPixel;
            ZeroIsTransparent = zeroIsTransparent;
        }

        public string FilePathTemplate { get; }
        public int SamplesPerPixel { get; }
        public bool ZeroIsTransparent { get; }

        public ushort[] ReadImage(string path, out Size size)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("Image file not found: " + path, path);
            using var tiff = Tiff.Open(path, "r") ?? throw new InvalidDataException("Not a TIFF file: " + path);
            // GetFieldDefaulted gives the TIFF default when a tag is absent, so such a file is
            // checked against that default instead of failing here.
            if (tiff.GetFieldDefaulted(TiffTag.BITSPERSAMPLE)[0].ToInt() != bitsPerSample
                || tiff.GetFieldDefaulted(TiffTag.SAMPLESPERPIXEL)[0].ToInt() != SamplesPerPixel)
                throw new InvalidDataException($"Not in the tile format ({bitsPerSample} bits a sample, {SamplesPerPixel} samples a pixel): {path}");
            size = new Size(tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt(), tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt());
            int rowSamples = size.Width * SamplesPerPixel;
            var samples = new ushort[rowSamples * size.Height];
            // The buffer is sized by the file's own row length in bytes.
            var scanline = new byte[tiff.ScanlineSize()];
            for (int row = 0; row < size.Height; row++)
            {
                tiff.ReadScanline(scanline, row);
                // Sixteen-bit rows are copied byte for byte, so the ushort offset is doubled: a
                // row of 256 grey pixels is 512 bytes, starting at byte row * 512; 8-bit samples
                // are widened one at a time.
                if (bitsPerSample == 16)
                    Buffer.BlockCopy(scanline, 0, samples, row * rowSamples * 2, rowSamples * 2);
                else
                    for (int i = 0; i < rowSamples; i++)
                        samples[row * rowSamples + i] = scanline[i];
            }
            return samples;
        }

        public ushort[] ReadTile(int level, int column, int row)
        {
            var path = TilePath(level, column, row);
            var samples = cache.Get(path);
            if (samples == null)
            {
                if (!File.Exists(path))
                    return new ushort[tileSize.Width * tileSize.Height * SamplesPerPixel];
                samples = ReadImage(path, out _);
                // The array read from disk is cached under the tile's path, so the next ReadTile
                // skips the file.
                cache.Set(path, samples);
            }
            return samples;
        }

        public void WriteTile(int level, int column, int row, ushort[] samples)
        {
            var path = TilePath(level, column, row);
            // The template may name subfolders, which must exist before the file is created.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using (var tiff = Tiff.Open(path, "w"))
            {
                tiff.SetField(TiffTag.IMAGEWIDTH, tileSize.Width);
                tiff.SetField(TiffTag.IMAGELENGTH, tileSize.Height);
                tiff.SetField(TiffTag.BITSPERSAMPLE, bitsPerSample);
                tiff.SetField(TiffTag.SAMPLESPERPIXEL, SamplesPerPixel);
                // One sample a pixel is written as grey with zero as black, anything else as RGB.
                tiff.SetField(TiffTag.PHOTOMETRIC, SamplesPerPixel == 1 ? Photometric.MINISBLACK : Photometric.RGB);
                tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                // One strip holds the whole tile.
                tiff.SetField(TiffTag.ROWSPERSTRIP, tileSize.Height);
                int rowSamples = tileSize.Width * SamplesPerPixel;
                // Two bytes a sample at 16 bits, one at 8: an 8-bit RGB row of 256 pixels is 768
                // bytes.
                var scanline = new byte[rowSamples * bitsPerSample / 8];
                for (int y = 0; y < tileSize.Height; y++)
                {
                    if (bitsPerSample == 16)
                        Buffer.BlockCopy(samples, y * rowSamples * 2, scanline, 0, scanline.Length);
                    else
                        for (int i = 0; i < rowSamples; i++)
                            scanline[i] = (byte)samples[y * rowSamples + i];
                    tiff.WriteScanline(scanline, y);
                }
            }
            // The caller's array is cached after the file is closed, so the next ReadTile returns
            // it without reading the file.
            cache.Set(path, samples);
        }

        private string TilePath(int level, int column, int row)
        {
            // Example: template {l}\{c}_{r}.tif with level 2, column 5, row 3 gives 2\5_3.tif.
            var name = FilePathTemplate.Replace("{l}", level.ToString()).Replace("{c}", column.ToString()).Replace("{r}", row.ToString());
            // Backslashes become the platform's separator, so a template's folders are kept on any
            // platform.
            return Path.Combine(folder, name.Replace('\\', Path.DirectorySeparatorChar));
        }
    }
}
