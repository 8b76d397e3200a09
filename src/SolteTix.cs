/*
 * Reads a 6912-byte screen image from a COM stream and renders it as a 256×192 thumbnail bitmap.
 * The image holds 6144 interleaved pixel bytes followed by one colour attribute byte per 8×8 cell.
 * The caller must call Initialize with the stream before GetThumbnail. GetThumbnail pulls the
 * whole stream through GetStreamContents. It reorders the pixel bytes into a linear buffer, then
 * paints each pixel in its cell's ink or paper colour. It returns a GDI bitmap handle, or a zero
 * handle if anything throws.
 */
using System.Runtime.InteropServices;
using System;
using System.IO;
using System.Drawing;

namespace ZXThumbnailer
{
    /// <summary>
    /// COM interface through which the caller hands the handler its file as a stream, before it
    /// asks for a thumbnail.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f")]
    public interface IInitializeWithStream
    {
        void Initialize(System.Runtime.InteropServices.ComTypes.IStream stream, int grfMode);
    }

    public enum WTS_ALPHATYPE
    {
        WTSAT_UNKNOWN = 0,
        WTSAT_RGB = 1,
        WTSAT_ARGB = 2
    }

    /// <summary>
    /// COM interface the caller uses to ask for the thumbnail; cx is the requested edge length.
    /// </summary>
    [Guid("e357fccd-a995-4576-b01f-234630154e96")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IThumbnailProvider
    {
        void GetThumbnail(int cx, out IntPtr hBitmap, out WTS_ALPHATYPE bitmapType);
    }

    /// <summary>
    /// ClassInterfaceType.None means COM clients reach the class only through the two interfaces it
    /// implements.
    /// </summary>
    [ProgId("APM.StateThumbnailProvider")]
    [Guid("836d9b4f-9333-4d5e-a1bf-149b3741c163")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class ThumbnailProvider : IThumbnailProvider, IInitializeWithStream
    {
        /// <summary>
        /// Holds the stream from Initialize until GetThumbnail reads it; it stays null if
        /// Initialize was never called.
        /// </summary>
        protected System.Runtime.InteropServices.ComTypes.IStream Stream { get; set; }

        public void Initialize(System.Runtime.InteropServices.ComTypes.IStream stream, int grfMode)
        {
            Stream = stream;
        }

        /// <summary>
        /// Returns the entire stream as one array, or null with no stream; with null,
        /// GetThumbnail's indexing throws into its catch and no bitmap is produced.
        /// </summary>
        protected byte[] GetStreamContents()
        {
            if (Stream == null)
                return null;

            System.Runtime.InteropServices.ComTypes.STATSTG statstg;
            // STATFLAG_NONAME skips allocating the stream name, since only cbSize is used.
            Stream.Stat(out statstg, (int)System.Runtime.InteropServices.ComTypes.STATFLAG.STATFLAG_NONAME);

            // cbSize is a 64-bit count cast to int, so the buffer is sized to the full reported
            // stream length.
            byte[] bytes = new byte[(int)statstg.cbSize];
            // Read writes the number of bytes actually read into this unmanaged slot, which is
            // freed in the finally whether or not Read throws.
            IntPtr pcbReadPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(ulong)));
            try
            {
                Stream.Read(bytes, bytes.Length, pcbReadPtr);
            }
            finally
            {
                Marshal.FreeCoTaskMem(pcbReadPtr);
            }
            return bytes;
        }

        public void GetThumbnail(int squareLength, out IntPtr hBitmap, out WTS_ALPHATYPE bitmapType)
        {
            // These defaults are what the caller receives when rendering fails.
            hBitmap = IntPtr.Zero;
            bitmapType = WTS_ALPHATYPE.WTSAT_UNKNOWN;

            // Indices 0–7 are normal colours and 8–15 their bright forms, so index = bright*8 +
            // colour. Colour bit 0 is blue, bit 1 red and bit 2 green; for example 6 is red plus
            // green at 192.
            Color[] ascrCols = new Color[16];
            ascrCols[0] = Color.FromArgb(255, 0, 0, 0);
            ascrCols[1] = Color.FromArgb(255, 0, 0, 192);
            ascrCols[2] = Color.FromArgb(255, 192, 0, 0);
            ascrCols[3] = Color.FromArgb(255, 192, 0, 192);
            ascrCols[4] = Color.FromArgb(255, 0, 192, 0);
            ascrCols[5] = Color.FromArgb(255, 0, 192, 192);
            ascrCols[6] = Color.FromArgb(255, 192, 192, 0);
            ascrCols[7] = Color.FromArgb(255, 192, 192, 192);
            ascrCols[8] = Color.FromArgb(255, 0, 0, 0);
            ascrCols[9] = Color.FromArgb(255, 0, 0, 255);
            ascrCols[10] = Color.FromArgb(255, 255, 0, 0);
            ascrCols[11] = Color.FromArgb(255, 255, 0, 255);
            ascrCols[12] = Color.FromArgb(255, 0, 255, 0);
            ascrCols[13] = Color.FromArgb(255, 0, 255, 255);
            ascrCols[14] = Color.FromArgb(255, 255, 255, 0);
            ascrCols[15] = Color.FromArgb(255, 255, 255, 255);

            // Any exception, such as an index out of range on a stream shorter than 6912 bytes, is
            // swallowed and leaves the defaults.
            try
            {
                using (Bitmap bmp = new Bitmap(256, 192))
                {
                    byte[] source_mem = GetStreamContents();
                    // Only the first 6144 bytes are filled; attributes are read straight from
                    // source_mem.
                    byte[] zxdisplay = new byte[6912];

                    // The loops copy 3 thirds × 8 character rows × 8 lines × 32 bytes = 6144 bytes
                    // into zxdisplay.
                    int displayIndex = 0;
                    for (int third = 0; third <= 2; third++)
                    {
                        for (int charRow = 0; charRow <= 7; charRow++)
                        {
                            // Each character row is a 32-byte step and each 256-byte step moves
                            // down one pixel line. For example, third 0, character row 1,
                            // line 1 is read from offset 288. This fills zxdisplay in plain
                            // top-to-bottom order, so row y starts at y*32.
                            for (int lineStart = 2048 * third + charRow * 32; lineStart <= 2048 * (third + 1) - 1; lineStart = lineStart + 256)
                            {
                                for (int i = 0; i <= 31; i++)
                                {
                                    zxdisplay[displayIndex] = source_mem[lineStart + i];
                                    displayIndex++;
                                }
                            }
                        }
                    }

                    // Reset so the y/x loop walks zxdisplay in the same order it was filled, 32
                    // bytes per line.
                    displayIndex = 0;
                    int runLeft = 0;
                    int ink = 0;
                    int paper = 0;

                    for (int y = 0; y <= 191; y++)
                    {
                        for (int x = 0; x <= 31; displayIndex++, x++)
                        {
                            int brightOffset = 0;
                            // Attributes follow the 6144 pixel bytes, one per 8×8 cell. For
                            // example, y=100 reads from 6144+12*32+x.
                            int attribute = source_mem[6144 + y / 8 * 32 + x];
                            // Bit 7 is cleared and otherwise ignored; bit 6 selects the bright
                            // half of the palette.
                            if ((attribute & 128) != 0)
                                attribute -= 128;
                            if ((attribute & 64) != 0)
                            {
                                attribute -= 64;
                                brightOffset = 8;
                            }

                            // Paper is bits 3-5 and ink is bits 0-2. For example, attribute=71 has
                            // the bright bit set with paper 0 and ink 7, giving paper index 8 and
                            // ink index 15.
                            paper = attribute / 8;
                            ink = attribute - paper * 8 + brightOffset;
                            paper = paper + brightOffset;
                            // Each byte covers 8 horizontal pixels, so byte x starts at pixel x*8.
                            runLeft = x * 8;

                            // Bytes that are all paper (0) or all ink (255) are filled without
                            // testing each bit.
                            switch (zxdisplay[displayIndex])
                            {
                                case 0:
                                    for (int p = 0; p <= 7; p++)
                                        bmp.SetPixel(runLeft + p, y, ascrCols[paper]);
                                    break;

                                case 255:
                                    for (int p = 0; p <= 7; p++)
                                        bmp.SetPixel(runLeft + p, y, ascrCols[ink]);
                                    break;

                                default:
                                    for (byte p = 0; p <= 7; p++)
                                    {
                                        // Bit p is pixel 7-p, so the most significant bit is the
                                        // leftmost pixel.
                                        byte mask = (byte)Math.Pow(2, p);
                                        if ((zxdisplay[displayIndex] & mask) == mask)
                                            bmp.SetPixel(runLeft + (7 - p), y, ascrCols[ink]);
                                        else
                                            bmp.SetPixel(runLeft + (7 - p), y, ascrCols[paper]);
                                    }
                                    break;
                            }
                        }
                    }

                    // GetHbitmap creates a separate GDI bitmap that survives disposing bmp; the
                    // caller owns the returned handle.
                    hBitmap = bmp.GetHbitmap();
                }
            }
            catch
            {
            }
        }
    }
}
