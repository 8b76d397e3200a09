/*
 * Tests of both handlers, called as Explorer calls them: Initialize with a stream over a dump,
 * then GetThumbnail, with the returned handle read back as a bitmap.
 */
extern alias current;
extern alias older;
using System;
using System.Drawing;
using Xunit;

namespace ZXThumbnailer
{
    /// <summary>
    /// Pixel colours of drawn thumbnails, and the cases that give no thumbnail.
    /// </summary>
    public class ThumbnailTests
    {
        /// <summary>
        /// Runs the current handler on a dump, or on no stream when dump is null.
        /// </summary>
        private static IntPtr Current(byte[] dump)
        {
            var provider = new current::ZXThumbnailer.ThumbnailProvider();
            if (dump != null)
                provider.Initialize(new FileBytesStream(dump), 0);
            provider.GetThumbnail(256, out IntPtr hBitmap, out _);
            return hBitmap;
        }

        /// <summary>
        /// Runs the older handler on a dump, or on no stream when dump is null.
        /// </summary>
        private static IntPtr Older(byte[] dump)
        {
            var provider = new older::ZXThumbnailer.ThumbnailProvider();
            if (dump != null)
                provider.Initialize(new FileBytesStream(dump), 0);
            provider.GetThumbnail(256, out IntPtr hBitmap, out _);
            return hBitmap;
        }

        /// <summary>
        /// Asserts that pixel (x, y) has the colour (r, g, b).
        /// </summary>
        private static void AssertPixel(Bitmap bitmap, int x, int y, int r, int g, int b)
        {
            Assert.Equal(Color.FromArgb(r, g, b).ToArgb(), bitmap.GetPixel(x, y).ToArgb());
        }

        [Fact]
        public void Draws6912ByteDumpFromAttributes()
        {
            byte[] dump = new byte[6912];
            // Every cell: bit 6, paper 1 (blue), ink 2 (red).
            for (int i = 6144; i < 6912; i++)
                dump[i] = 0x40 | (1 << 3) | 2;
            // Row 73 lies in the middle third, character row 1, pixel line 1.
            for (int x = 0; x < 3; x++)
                dump[0x800 + 0x100 + 0x20 + x] = 0x80;
            dump[6144 + 9 * 32 + 1] = 0x80 | 0x40 | (1 << 3) | 2;
            dump[6144 + 9 * 32 + 2] = (1 << 3) | 2;
            using (Bitmap bitmap = Image.FromHbitmap(Current(dump)))
            {
                Assert.Equal(new Size(256, 192), bitmap.Size);
                AssertPixel(bitmap, 0, 73, 255, 0, 0);
                AssertPixel(bitmap, 1, 73, 0, 0, 255);
                AssertPixel(bitmap, 0, 72, 0, 0, 255);
                AssertPixel(bitmap, 0, 74, 0, 0, 255);
                AssertPixel(bitmap, 8, 73, 255, 0, 0);
                AssertPixel(bitmap, 9, 73, 0, 0, 255);
                AssertPixel(bitmap, 16, 73, 192, 0, 0);
                AssertPixel(bitmap, 17, 73, 0, 0, 192);
            }
        }

        [Fact]
        public void Draws6144ByteDumpBlackOnGrey()
        {
            byte[] dump = new byte[6144];
            dump[0] = 0x80;
            using (Bitmap bitmap = Image.FromHbitmap(Current(dump)))
            {
                AssertPixel(bitmap, 0, 0, 0, 0, 0);
                AssertPixel(bitmap, 1, 0, 192, 192, 192);
            }
        }

        [Fact]
        public void Draws6976ByteDumpFromTrailingPalette()
        {
            byte[] dump = new byte[6976];
            // Paper 3 and ink 5 in each of the four banks that bits 6 and 7 choose.
            byte[] attributes = { 0xC0 | (3 << 3) | 5, (3 << 3) | 5, 0x40 | (3 << 3) | 5, 0x80 | (3 << 3) | 5 };
            // Table indices: green in bits 5-7, red in bits 2-4, blue in bits 0-1.
            byte[] palette = { 3 << 2, 7 << 5, 1, 2 << 2, 5 << 5, 2, 6 << 2, 4 << 5 };
            int[] level3 = { 0, 36, 73, 109, 146, 182, 219, 255 };
            int[] level2 = { 0, 85, 170, 255 };
            for (int cell = 0; cell < 4; cell++)
            {
                dump[cell] = 0x80;
                dump[6144 + cell] = attributes[cell];
                int bank = new[] { 48, 0, 16, 32 }[cell];
                dump[6912 + bank + 5] = palette[2 * cell];
                dump[6912 + bank + 8 + 3] = palette[2 * cell + 1];
            }
            using (Bitmap bitmap = Image.FromHbitmap(Current(dump)))
            {
                for (int cell = 0; cell < 4; cell++)
                    for (int pixel = 0; pixel < 2; pixel++)
                    {
                        int index = palette[2 * cell + pixel];
                        AssertPixel(bitmap, cell * 8 + pixel, 0,
                            level3[(index >> 2) & 7], level3[index >> 5], level2[index & 3]);
                    }
            }
        }

        [Fact]
        public void CurrentGivesNoThumbnailForWrongSizeOrNoStream()
        {
            Assert.Equal(IntPtr.Zero, Current(new byte[6000]));
            Assert.Equal(IntPtr.Zero, Current(new byte[7000]));
            Assert.Equal(IntPtr.Zero, Current(null));
        }

        [Fact]
        public void OlderDraws6912ByteDump()
        {
            byte[] dump = new byte[6912];
            dump[0x800 + 0x100 + 0x20] = 0x80;
            dump[6144 + 9 * 32] = 0x40 | (1 << 3) | 2;
            using (Bitmap bitmap = Image.FromHbitmap(Older(dump)))
            {
                AssertPixel(bitmap, 0, 73, 255, 0, 0);
                AssertPixel(bitmap, 1, 73, 0, 0, 255);
                AssertPixel(bitmap, 0, 72, 0, 0, 255);
            }
        }

        [Fact]
        public void OlderGivesNoThumbnailForShortDumpOrNoStream()
        {
            Assert.Equal(IntPtr.Zero, Older(new byte[6144]));
            Assert.Equal(IntPtr.Zero, Older(null));
        }
    }
}
