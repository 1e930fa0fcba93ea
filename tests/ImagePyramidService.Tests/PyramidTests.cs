/*
 * Drives the service end to end through ServiceClient and checks the results in the tile files
 * themselves. A draw fills level 0 and the rounded 2 x 2 means of level 1, and a resize keeps the
 * old pixels in place and writes the definition. A pyramid cached under one guid is read afresh
 * only after ImagePyramidUpdated. The draw options act on transparency, file deletion and
 * placement.
 */
using System.Drawing;
using System.Windows.Media;
using Rendario.PyramidService.Types;
using Rendario.Types;
using Xunit;

namespace ImagePyramidService.Tests
{
    using ImagePyramid = Maps.Common.Pyramid.ImagePyramid;

    public class PyramidTests
    {
        // A 4 x 2 image drawn across the border of the first two tiles: level 0 holds its pixels, level 1 their 2 x 2 means.
        [Theory]
        [InlineData("Gray16", 65536)]
        [InlineData("Gray8", 256)]
        [InlineData("Rgb24", 256)]
        public void DrawImageFillsEveryLevel(string formatName, int range)
        {
            using var client = new ServiceClient();
            var format = new PixelFormat(formatName);
            int n = ServiceClient.SamplesPerPixel(format);
            // Unequal samples spread over the format's whole range, so a misplaced sample shows;
            // for Gray8, i = 1 gives (7919 + 13) % 256 = 252.
            var samples = Enumerable.Range(0, 8 * n).Select(i => (ushort)((i * 7919 + 13) % range)).ToArray();
            var parameters = client.Parameters(format, 1026, 2);
            // With ServiceClient's 1024-pixel tiles, image pixels 1022 to 1025 straddle the border
            // of the first two tile columns of the 1026-wide image.
            var destRect = new Rectangle(1022, 0, 4, 2);

            var results = client.Draw(parameters, destRect, client.WriteImage(format, 4, samples));

            Assert.Null(results.Exception);
            // The reported change equals destRect because the image lies wholly inside the 1026 x
            // 2 pyramid.
            Assert.Contains((parameters.Guid, destRect), client.Changed);
            for (int y = 0; y < 2; y++)
                for (int x = 0; x < 4; x++)
                    Assert.Equal(samples.Skip((y * 4 + x) * n).Take(n), ServiceClient.Pixel(parameters, 0, 1022 + x, y));
            // Level-1 pixel 511 + x averages level-0 columns 1022 + 2x and 1023 + 2x over both
            // rows, that is image samples 2x, 2x + 1, 4 + 2x and 5 + 2x.
            for (int x = 0; x < 2; x++)
                for (int c = 0; c < n; c++)
                {
                    int sum = samples[2 * x * n + c] + samples[(2 * x + 1) * n + c] + samples[(4 + 2 * x) * n + c] + samples[(5 + 2 * x) * n + c];
                    // Adding half the block before dividing rounds to nearest, as UpdateLevel
                    // does: sums of 5 and 6 give (5 + 2) / 4 = 1 and (6 + 2) / 4 = 2.
                    Assert.Equal((sum + 2) / 4, ServiceClient.Pixel(parameters, 1, 511 + x, 0)[c]);
                }
        }

        [Fact]
        public void ResizeKeepsThePixelsAndWritesTheDefinitionFile()
        {
            using var client = new ServiceClient();
            var parameters = client.Parameters(PixelFormats.Gray8, 4, 4);
            // A 1 x 1 image of 50 goes to image pixel (0, 0) before the resize.
            client.Draw(parameters, new Rectangle(0, 0, 1, 1), client.WriteImage(PixelFormats.Gray8, 1, 50));
            var physicalSize = new SizeLength { Width = 1.5, Height = 2.25 };

            // Growing by 2 left, 1 top and 3 bottom makes the 4 x 4 image 6 x 8; PixelSize is left
            // unset, so the definition records it as null.
            client.Service.ResizeImagePyramid(new ImagePyramidResizeOptions
            {
                ImagePyramidParameters = parameters, LeftExtent = 2, TopExtent = 1, BottomExtent = 3, PhysicalSize = physicalSize
            });

            Assert.Null(client.Next().Exception);
            // A resize reports its change as an empty rectangle.
            Assert.Contains((parameters.Guid, Rectangle.Empty), client.Changed);
            var definition = ImagePyramid.ReadDefinitionFile(parameters.PyramidLocation)!;
            Assert.Equal(new Size(6, 8), definition.ImageSize);
            Assert.Equal(physicalSize, definition.PhysicalSize);
            Assert.Null(definition.PixelSize);
            // Tile coordinates are image coordinates plus ImagePos. The old pixel (0, 0) is
            // expected at image pixel (2, 1), two columns and one row in from the new top-left
            // corner.
            ushort Pixel(int x, int y) => ServiceClient.Pixel(parameters, 0, x + definition.ImagePos.X, y + definition.ImagePos.Y)[0];
            Assert.Equal(50, Pixel(2, 1));
            // The added margin starts empty.
            Assert.Equal(0, Pixel(0, 0));

            // The view rectangle is brought to the new 6 x 8 size before drawing into the added
            // margin at (0, 0).
            parameters.TileLayerViewRect = new Rectangle(0, 0, 6, 8);
            Assert.Null(client.Draw(parameters, new Rectangle(0, 0, 1, 1), client.WriteImage(PixelFormats.Gray8, 1, 60)).Exception);
            Assert.Equal(60, Pixel(0, 0));
        }

        // A pyramid resized under another guid stays cached at its old size until ImagePyramidUpdated.
        [Fact]
        public void ImagePyramidUpdatedReadsThePyramidAfresh()
        {
            using var client = new ServiceClient();
            var parameters = client.Parameters(PixelFormats.Gray8, 4, 4);
            var image = client.WriteImage(PixelFormats.Gray8, 1, 70);
            client.Draw(parameters, new Rectangle(0, 0, 1, 1), image);
            // A second guid on the same folder, so the resize goes through a different identity
            // than the draws.
            var other = client.Parameters(PixelFormats.Gray8, 4, 4);
            other.PyramidLocation = parameters.PyramidLocation;
            // RightExtent alone adds columns at the right, so the old pixels keep their place and
            // image and tile coordinates still agree.
            client.Service.ResizeImagePyramid(new ImagePyramidResizeOptions { ImagePyramidParameters = other, RightExtent = 2 });
            client.Next();
            parameters.TileLayerViewRect = new Rectangle(0, 0, 6, 4);

            // For the first guid the image is still 4 wide, so pixel 5 lies outside it, nothing is
            // drawn and the change comes back empty.
            Assert.Null(client.Draw(parameters, new Rectangle(5, 0, 1, 1), image).Exception);
            Assert.Contains((parameters.Guid, Rectangle.Empty), client.Changed);
            Assert.Equal(0, ServiceClient.Pixel(parameters, 0, 5, 0)[0]);

            // After this call, the same draw reaches pixel 5 of the resized image.
            client.Service.ImagePyramidUpdated(parameters.Guid);
            client.Draw(parameters, new Rectangle(5, 0, 1, 1), image);
            Assert.Equal(70, ServiceClient.Pixel(parameters, 0, 5, 0)[0]);
        }

        [Fact]
        public void DrawRules()
        {
            using var client = new ServiceClient();
            // Gray16 with ChangeZeroColor set; the checks below expect zero samples of a drawn
            // image to leave the tile as it was.
            var parameters = client.Parameters(PixelFormats.Gray16, 4, 4);
            parameters.ChangeZeroColor = true;
            ushort[] Row(int y) => Enumerable.Range(0, 4).Select(x => ServiceClient.Pixel(parameters, 0, x, y)[0]).ToArray();
            // Row 0 becomes 1000, 2000, 0, 0.
            client.Draw(parameters, new Rectangle(0, 0, 2, 1), client.WriteImage(PixelFormats.Gray16, 2, 1000, 2000));

            // zero pixels are transparent; the image file goes once drawn where DeleteImageAfter is set
            var image = client.WriteImage(PixelFormats.Gray16, 2, 0, 3000);
            // The zero leaves 1000 in place and 3000 replaces 2000.
            client.Draw(parameters, new Rectangle(0, 0, 2, 1), image, options => options.DeleteImageAfter = true);
            Assert.Equal(new ushort[] { 1000, 3000, 0, 0 }, Row(0));
            Assert.False(File.Exists(image));

            // SubRect places the image at DestRect's location moved by SubRect's, in SubRect's size
            client.Draw(parameters, new Rectangle(1, 1, 3, 3), client.WriteImage(PixelFormats.Gray16, 1, 4000), options => options.SubRect = new Rectangle(1, 1, 2, 1));
            Assert.Equal(new ushort[] { 0, 0, 4000, 4000 }, Row(2));
            Assert.Contains((parameters.Guid, new Rectangle(2, 2, 2, 1)), client.Changed);
        }
    }
}
