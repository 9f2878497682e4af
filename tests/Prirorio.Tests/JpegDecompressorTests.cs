/*
 * Tests JpegDecompressor on a 16x8 sample image copied next to the test assembly: a full decode to
 * BGRA, the size report for a too small target, and a negative result for bytes that are not a
 * JPEG. Decompress pins both arrays so their addresses stay fixed during the call, and it frees
 * the handles even when the call throws.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Prirorio.Imaging;
using Xunit;

namespace Prirorio.Tests
{
    public class JpegDecompressorTests
    {
        private static readonly byte[] Jpeg = File.ReadAllBytes(Path.Combine(
            Path.GetDirectoryName(typeof(JpegDecompressorTests).Assembly.Location), "Data", "red-blue-16x8.jpg"));

        /// <summary>
        /// Returns whatever Decompress returns: 0 on success, the needed byte count when target is
        /// too small, and a negative value for bad input, as the tests below check.
        /// </summary>
        internal static int Decompress(byte[] source, byte[] target)
        {
            using (var decompressor = new JpegDecompressor())
            {
                var src = GCHandle.Alloc(source, GCHandleType.Pinned);
                var dst = GCHandle.Alloc(target, GCHandleType.Pinned);
                try
                {
                    return decompressor.Decompress(src.AddrOfPinnedObject(), source.Length, dst.AddrOfPinnedObject(), target.Length);
                }
                finally
                {
                    src.Free();
                    dst.Free();
                }
            }
        }

        [Fact]
        public void DecodesTheWholeImageToBgra()
        {
            var pixels = new byte[16 * 8 * 4];

            Assert.Equal(0, Decompress(Jpeg, pixels));

            // Left half red, right half blue; each pixel is B, G, R, A.
            void AssertPixel(int x, int y, int b, int g, int r)
            {
                // Row-major with 16 pixels per row, so pixel (14, 6) starts at (6*16+14)*4 = 440;
                // each channel may stray by 8 because JPEG is lossy.
                var at = (y * 16 + x) * 4;
                Assert.InRange(pixels[at], b - 8, b + 8);
                Assert.InRange(pixels[at + 1], g - 8, g + 8);
                Assert.InRange(pixels[at + 2], r - 8, r + 8);
                Assert.Equal(255, pixels[at + 3]);
            }
            AssertPixel(1, 1, 0, 0, 255);
            AssertPixel(14, 6, 255, 0, 0);
        }

        [Fact]
        public void TooSmallTargetReturnsTheNeededSize()
        {
            // 100 bytes falls short of the 16*8*4 = 512 bytes needed, so the call reports 512
            // instead of 0.
            Assert.Equal(16 * 8 * 4, Decompress(Jpeg, new byte[100]));
        }

        [Fact]
        public void BytesThatAreNoJpegGiveANegativeResult()
        {
            Assert.True(Decompress(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, new byte[1024]) < 0);
        }
    }
}
