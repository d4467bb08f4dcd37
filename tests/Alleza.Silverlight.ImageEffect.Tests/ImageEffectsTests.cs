/*
 * xUnit tests that drive ImageEffects the way a caller does. Each builds a W×H picture, copies the
 * 32×24 region at X, Y into a selection and passes both through SetChoose. It then runs one effect
 * and reads pixels back from GetSource in region coordinates. The helpers turn patterns into pixel
 * values, so every result is checked as an exact ARGB number.
 */
using System;
using System.Linq;
using System.Windows.Media.Imaging;
using Xunit;

namespace Alleza.Silverlight.ImageEffect.Tests
{
    public class ImageEffectsTests
    {
        // The picture is W×H; the region chosen in it is 32×24 at X, Y.
        const int W = 48, H = 40, X = 8, Y = 10;

        /// <summary>
        /// Opaque grey with all three channels equal to v; v must lie in 0..255, or the shifts
        /// spill into the neighbouring channel.
        /// </summary>
        static int Grey(int v) { return unchecked((int)0xFF000000) | v << 16 | v << 8 | v; }

        // Each pixel holds its own place in the picture: blue its x, green its y.
        static int Code(int x, int y) { return Grey(0) | (y + Y) << 8 | (x + X); }

        // A W×H picture whose pixel (x, y) of the region, and around it, is f(x, y).
        static WriteableBitmap Picture(Func<int, int, int> f)
        {
            var picture = new WriteableBitmap(W, H);
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    picture.Pixels[y * W + x] = f(x - X, y - Y);
            return picture;
        }

        // The region at X, Y copied into a selection bitmap of its own, as a caller does.
        static WriteableBitmap Selection(WriteableBitmap picture, int width = 32, int height = 24)
        {
            var selection = new WriteableBitmap(width, height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    selection.Pixels[y * width + x] = picture.Pixels[(y + Y) * W + x + X];
            return selection;
        }

        static ImageEffects Choose(WriteableBitmap picture)
        {
            var effects = new ImageEffects(picture);
            effects.SetChoose(Selection(picture), X, Y);
            return effects;
        }

        static ImageEffects Flat(int color) { return Choose(Picture((x, y) => color)); }

        // A flat field with one odd pixel at (10, 10) of the region.
        static ImageEffects Odd(int field, int odd) { return Choose(Picture((x, y) => x == 10 && y == 10 ? odd : field)); }

        /// <summary>
        /// Takes region coordinates, and negative ones reach the border: At(e, -X, -Y) is picture
        /// pixel 0.
        /// </summary>
        static int At(ImageEffects effects, int x, int y) { return effects.GetSource().Pixels[(y + Y) * W + x + X]; }

        static int[] Region(ImageEffects effects)
        {
            // 768 pixels row by row, where index i is x = i % 32, y = i / 32.
            return Enumerable.Range(0, 32 * 24).Select(i => At(effects, i % 32, i / 32)).ToArray();
        }

        /// <summary>
        /// Shift 0 is blue, 8 green, 16 red and 24 alpha.
        /// </summary>
        static int Channel(int color, int shift) { return (color >> shift) & 0xff; }

        [Fact]
        public void OptionListsNameTheChoicesInTheirOrder()
        {
            Assert.Equal(new[] { "North", "North-East", "East", "South-East", "South", "South-West", "West", "North-West" }, ImageEffects.GetEmboss());
            Assert.Equal(new[] { "normal", "soft" }, ImageEffects.GetMosaic());
            Assert.Equal(new[] { "grayscale noise", "color noise" }, ImageEffects.GetNoise());
        }

        [Fact]
        public void WithoutTheLicensedKeyOnlyThe32By24RegionChanges()
        {
            // Runs once without SetKey and once with a non-zero key. Both times only the 32×24
            // region inverts 100 to 155, although the selection is 40×30.
            foreach (int key in new[] { 0, 1234 })
            {
                var picture = Picture((x, y) => Grey(100));
                var effects = new ImageEffects(picture);
                if (key != 0)
                    effects.SetKey(key);
                effects.SetChoose(Selection(picture, 40, 30), X, Y);
                effects.Invert();
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                    {
                        bool inside = x >= X && x < X + 32 && y >= Y && y < Y + 24;
                        Assert.Equal(Grey(inside ? 155 : 100), effects.GetSource().Pixels[y * W + x]);
                    }
            }
        }

        [Fact]
        public void SetSourceMakesEffectsWorkOnTheNewPicture()
        {
            var first = Picture((x, y) => Grey(100));
            var second = Picture((x, y) => Grey(40));
            var effects = new ImageEffects(first);
            // The picture given to SetSource is the one edited and returned: its grey 40 inverts
            // to 215, while the first picture keeps 100.
            effects.SetSource(second);
            effects.SetChoose(Selection(second), X, Y);
            effects.Invert();
            Assert.Same(second, effects.GetSource());
            Assert.Equal(Grey(215), At(effects, 5, 5));
            Assert.All(first.Pixels, p => Assert.Equal(Grey(100), p));
        }

        [Fact]
        public void AntiNoiseReplacesAnOddPixelByItsNeighbourhoodAverage()
        {
            var effects = Odd(Grey(100), Grey(250));
            effects.AntiNoise(1);
            // The 3×3 square gives (250 + 8·100) / 9 = 116.7, truncated to 116. The neighbour at
            // (9, 10) also sees the 250 yet stays 100, so only the odd pixel is replaced.
            Assert.Equal(Grey(116), At(effects, 10, 10));
            Assert.Equal(Grey(100), At(effects, 9, 10));
        }

        [Fact]
        public void BlurSpreadsAPixelOverItsSquare()
        {
            var effects = Odd(Grey(0), Grey(90));
            // 90 shared over the 3×3 square gives 90 / 9 = 10 at every pixel within one step, and
            // 0 two steps away.
            effects.Blur(1);
            foreach (var p in new[] { (10, 10), (9, 9), (11, 11), (10, 11) })
                Assert.Equal(Grey(10), At(effects, p.Item1, p.Item2));
            Assert.Equal(Grey(0), At(effects, 10, 12));
            Assert.Equal(Grey(0), At(effects, 12, 10));
        }

        [Fact]
        public void DiffuseTakesEachPixelFromWithinItsDistance()
        {
            var effects = Choose(Picture(Code));
            effects.Diffuse(1);
            int moved = 0;
            for (int y = 0; y < 24; y++)
                for (int x = 0; x < 32; x++)
                {
                    // Blue and green give back the region coordinates a pixel was taken from,
                    // because Code stored x+X and y+Y.
                    int color = At(effects, x, y), fromX = Channel(color, 0) - X, fromY = Channel(color, 8) - Y;
                    Assert.Equal(Code(fromX, fromY), color);
                    // Each source lies within one pixel and inside the region, clamped at its
                    // edges.
                    Assert.InRange(fromX, Math.Max(0, x - 1), Math.Min(31, x + 1));
                    Assert.InRange(fromY, Math.Max(0, y - 1), Math.Min(23, y + 1));
                    if (fromX != x || fromY != y)
                        moved++;
                }
            // Rules out Diffuse leaving every pixel in place, which would also pass the range
            // checks.
            Assert.True(moved > 0);
        }

        [Fact]
        public void EmbossComparesWithTheNeighbourInItsDirection()
        {
            // Directions 0..7 run clockwise from North in the order GetEmboss names them, with y
            // growing downwards.
            var offsets = new[] { (0, -1), (1, -1), (1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0), (-1, -1) };
            for (int direction = 0; direction < 8; direction++)
            {
                int dx = offsets[direction].Item1, dy = offsets[direction].Item2;
                var effects = Odd(Grey(100), Grey(200));
                effects.Emboss(1, direction);
                // In every direction the odd pixel becomes 177, the pixel behind it 77 and the one
                // ahead 127; 177 and 77 lie 50 above and below 127.
                Assert.Equal(Grey(177), At(effects, 10, 10));
                Assert.Equal(Grey(77), At(effects, 10 - dx, 10 - dy));
                Assert.Equal(Grey(127), At(effects, 10 + dx, 10 + dy));
            }
        }

        [Fact]
        public void FocalBWGreysThePictureOutsideTheRegionsCircle()
        {
            var effects = Flat(unchecked((int)0xFFFF0000));
            effects.FocalBW();
            // The region's centre keeps pure red, while the picture corner outside the circle
            // becomes grey 54, the same value Desaturate gives red.
            Assert.Equal(unchecked((int)0xFFFF0000), At(effects, 16, 12));
            Assert.Equal(Grey(54), At(effects, -X, -Y));
        }

        [Fact]
        public void MonochromeSplitsAtTheLevel()
        {
            var effects = Odd(Grey(100), Grey(200));
            // 200 is at or above 150 and takes the first colour; 100 takes the second.
            effects.Monochrome(150, Grey(255), Grey(0));
            Assert.Equal(Grey(255), At(effects, 10, 10));
            Assert.Equal(Grey(0), At(effects, 0, 0));
        }

        [Fact]
        public void MosaicFillsBlocksFromTheirCentre()
        {
            // Alternating 255 and 0 makes the fill show which value a block took: normal gives 255
            // and soft 153 at the same points.
            Func<int, int, int> checkerboard = (x, y) => Grey(((x + y) & 1) == 0 ? 255 : 0);
            var normal = Choose(Picture(checkerboard));
            normal.Mosaic(0, 1);
            var soft = Choose(Picture(checkerboard));
            soft.Mosaic(1, 1);
            foreach (var p in new[] { (2, 2), (3, 4), (4, 4) })
            {
                Assert.Equal(Grey(255), At(normal, p.Item1, p.Item2));
                Assert.Equal(Grey(153), At(soft, p.Item1, p.Item2));
            }
            // The blocks cut by the region's edges are filled too, and none reaches past it.
            Assert.Equal(Grey(255), At(normal, 1, 0));
            Assert.Equal(Grey(153), At(soft, 1, 0));
            // Row 23 is the region's last row; there the normal fill is 0 and the soft one 76.
            Assert.Equal(Grey(0), At(normal, 1, 23));
            Assert.Equal(Grey(76), At(soft, 1, 23));
            var wide = Choose(Picture(checkerboard));
            int[] before = (int[])wide.GetSource().Pixels.Clone();
            wide.Mosaic(0, 2);
            wide.Mosaic(0, 3);
            // Larger block sizes must still leave every pixel outside the 32×24 region exactly as
            // it was.
            Assert.All(Enumerable.Range(0, W * H).Where(p => p % W - X is < 0 or >= 32 || p / W - Y is < 0 or >= 24),
                p => Assert.Equal(before[p], wide.GetSource().Pixels[p]));
        }

        [Fact]
        public void GrayscaleNoiseKeepsGreyAndColorNoiseMovesEachChannel()
        {
            var grey = Flat(Grey(128));
            // Amount 20 keeps each value within 128 ± 19, with all three channels equal.
            grey.Noise(0, 20);
            Assert.All(Region(grey), p =>
            {
                Assert.Equal(Grey(Channel(p, 0)), p);
                Assert.InRange(Channel(p, 0), 109, 147);
            });
            Assert.Contains(Region(grey), p => p != Grey(128));

            var color = Flat(Grey(250));
            // From 250 a channel can only rise to 255, so the allowed range is 231..255, and alpha
            // must stay 0xFF.
            color.Noise(1, 20);
            Assert.All(Region(color), p =>
            {
                Assert.Equal(0xFF, Channel(p, 24));
                foreach (int shift in new[] { 0, 8, 16 })
                    Assert.InRange(Channel(p, shift), 231, 255);
            });
            // Some pixel has blue unlike red, which the grayscale case rules out, so the channels
            // move separately.
            Assert.Contains(Region(color), p => Channel(p, 0) != Channel(p, 16));
        }

        [Fact]
        public void SharpenRaisesAnOddPixelAndLowersItsDiagonals()
        {
            var effects = Odd(Grey(100), Grey(200));
            effects.Sharpen();
            // 200 clamps to 255, the diagonal neighbours drop by 25 and the neighbour at (11, 10)
            // stays 100.
            Assert.Equal(Grey(255), At(effects, 10, 10));
            Assert.Equal(Grey(75), At(effects, 11, 11));
            Assert.Equal(Grey(100), At(effects, 11, 10));
        }

        [Fact]
        public void SharpenEdgeSharpensOnlyWhereTheNeighbourhoodSpreadsToTheLevel()
        {
            var effects = Odd(Grey(100), Grey(200));
            // Values around the odd pixel spread from 100 to 200, a spread of 100. Level 100
            // sharpens as Sharpen does, while level 101 leaves 200 as it was.
            effects.SharpenEdge(100);
            Assert.Equal(Grey(255), At(effects, 10, 10));
            Assert.Equal(Grey(75), At(effects, 11, 11));

            var above = Odd(Grey(100), Grey(200));
            above.SharpenEdge(101);
            Assert.Equal(Grey(200), At(above, 10, 10));
        }

        [Fact]
        public void TwirlTurnsPixelsAroundTheCentreByTheirDistance()
        {
            var effects = Choose(Picture(Code));
            effects.Twirl(180);
            // The centre doesn't move. At (26, 12), 10 pixels right of it, the source is turned 90
            // degrees to (16, 22); -1 below is opaque white.
            Assert.Equal(Code(16, 12), At(effects, 16, 12));
            // 10 pixels out, the angle is 90 degrees.
            Assert.Equal(Code(16, 22), At(effects, 26, 12));
            // 20 pixels out, 180 degrees: from outside the region, so white.
            Assert.Equal(-1, At(effects, 0, 0));
        }

        [Fact]
        public void MedianRemovesAnOddPixel()
        {
            var effects = Odd(Grey(100), Grey(200));
            effects.Median(1);
            // Eight of the nine values are 100, so the median is 100.
            Assert.Equal(Grey(100), At(effects, 10, 10));
        }

        [Fact]
        public void BrightnessAddsToEachChannelAndClamps()
        {
            var effects = Flat(unchecked((int)0xFF102030));
            effects.Brightness(100, -50, 250);
            // 0x10 + 100 = 0x74, 0x20 − 50 clamps to 0 and 0x30 + 250 clamps to 0xFF.
            Assert.Equal(unchecked((int)0xFF7400FF), At(effects, 5, 5));
        }

        [Fact]
        public void ContrastStretchesAroundTheMiddleAndClamps()
        {
            var effects = Flat(unchecked((int)0xFF64C81E));
            effects.Contrast(200);
            // Channels 100, 200 and 30 move about twice as far from the middle: 100 becomes 73,
            // and 200 and 30 clamp to 255 and 0.
            Assert.Equal(unchecked((int)0xFF49FF00), At(effects, 5, 5));
        }

        [Fact]
        public void GammaRaisesEachChannelToThePower()
        {
            var effects = Flat(unchecked((int)0xFFFF8000));
            effects.Gamma(2.0);
            // 255 · (128 / 255)² ≈ 64.25 gives 0x40 for green, while 255 and 0 stay as they are.
            Assert.Equal(unchecked((int)0xFFFF4000), At(effects, 5, 5));
        }

        [Fact]
        public void HueMapsGreyBelowAndAboveTheHuesLevel()
        {
            var effects = Odd(Grey(27), Grey(105));
            effects.Hue(190, 70, 40);
            Assert.Equal(unchecked((int)0xFF33120A), At(effects, 0, 0));
            Assert.Equal(unchecked((int)0xFFC04B2E), At(effects, 10, 10));
        }

        [Fact]
        public void DesaturateWeighsTheChannels()
        {
            var effects = Odd(unchecked((int)0xFFFF0000), unchecked((int)0xFF00FF00));
            effects.Desaturate();
            // 54 and 182 out of 255 show red weighing about 0.21 and green about 0.71.
            Assert.Equal(Grey(54), At(effects, 0, 0));
            Assert.Equal(Grey(182), At(effects, 10, 10));
        }

        [Fact]
        public void InvertTakesEachChannelFrom255()
        {
            var effects = Flat(unchecked((int)0xFF102030));
            effects.Invert();
            // Each channel becomes 255 minus itself: 0x10 to 0xEF, 0x20 to 0xDF and 0x30 to 0xCF.
            Assert.Equal(unchecked((int)0xFFEFDFCF), At(effects, 5, 5));
        }

        [Fact]
        public void LightnessScalesEachChannelByPercentAndClamps()
        {
            var effects = Flat(unchecked((int)0xFF6464C8));
            effects.Lightness(50, 100, 200);
            // 100 · 50% = 50 (0x32), 100 · 100% = 100, and 200 · 200% = 400, which clamps to 255.
            Assert.Equal(unchecked((int)0xFF3264FF), At(effects, 5, 5));
        }

        [Fact]
        public void OutOfRangeValuesLeaveThePictureUnchanged()
        {
            var effects = Odd(Grey(100), Grey(200));
            int[] before = (int[])effects.GetSource().Pixels.Clone();
            // Blocks larger than the picture, zero sizes and distances, gamma 0.01, hue level 256
            // and negative values must each return without changing any pixel.
            effects.Mosaic(0, W + 1);
            effects.Mosaic(0, H + 1);
            effects.AntiNoise(0);
            effects.Blur(0);
            effects.Diffuse(0);
            effects.Gamma(0.01);
            effects.Hue(256, 0, 0);
            effects.Hue(0, -1, 0);
            effects.Lightness(0, 0, -1);
            Assert.Equal(before, effects.GetSource().Pixels);
        }
    }
}
