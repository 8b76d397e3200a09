using System.Runtime.InteropServices;
using System;
using System.IO;
using System.Drawing;

namespace ZXThumbnailer
{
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

    [Guid("e357fccd-a995-4576-b01f-234630154e96")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IThumbnailProvider
    {
        void GetThumbnail(int cx, out IntPtr hBitmap, out WTS_ALPHATYPE bitmapType);
    }

    /// <summary>
    /// Explorer thumbnail handler for 6912-byte screen dumps. Explorer passes the stream first
    /// through Initialize and then calls GetThumbnail.
    /// </summary>
    [ProgId("APM.StateThumbnailProvider")]
    [Guid("836d9b4f-9333-4d5e-a1bf-149b3741c163")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class ThumbnailProvider : IThumbnailProvider, IInitializeWithStream
    {
        protected System.Runtime.InteropServices.ComTypes.IStream Stream { get; set; }

        public void Initialize(System.Runtime.InteropServices.ComTypes.IStream stream, int grfMode)
        {
            Stream = stream;
        }

        protected byte[] GetStreamContents()
        {
            if (Stream == null)
                return null;

            System.Runtime.InteropServices.ComTypes.STATSTG statstg;
            Stream.Stat(out statstg, (int)System.Runtime.InteropServices.ComTypes.STATFLAG.STATFLAG_NONAME);

            // If the dump is shorter than 6912 bytes, indexing throws. The empty catch then leaves
            // hBitmap zero.
            byte[] rgbData = new byte[(int)statstg.cbSize];
            // This buffer receives the count of bytes read and is freed even if Read throws.
            IntPtr pcbReadPtr = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(System.Runtime.InteropServices.Marshal.SizeOf(typeof(ulong)));
            try
            {
                Stream.Read(rgbData, rgbData.Length, pcbReadPtr);
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pcbReadPtr);
            }
            return rgbData;
        }

        public void GetThumbnail(int squareLength, out IntPtr hBitmap, out WTS_ALPHATYPE bitmapType)
        {
            // These outputs are set first, so any failure returns a zero handle.
            hBitmap = IntPtr.Zero;
            bitmapType = WTS_ALPHATYPE.WTSAT_UNKNOWN;

            // Indices 0-7 are normal intensity at 192 and 8-15 are bright at 255. Black is the
            // same in both halves.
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

            try
            {
                // The output is always 256×192 whatever size is requested.
                using (Bitmap bmp = new Bitmap(256, 192))
                {
                    byte[] abitmapData = new byte[6912];
                    byte[] abyte = new byte[6912];
                    abitmapData = GetStreamContents();

                    int key = 0;
                    int n = 0;
                    int o = 0;
                    int o2 = 0;
                    for (n = 0; n <= 2; n++)
                    {
                        for (o = 0; o <= 7; o++)
                        {
                            // o selects the character row (32-byte step) and each 256-byte step
                            // moves down one pixel line. For example, third 0, character row 1,
                            // line 1 is read from offset 288. This fills abyte in plain
                            // top-to-bottom order, so row p2 starts at p2*32.
                            for (o2 = 2048 * n + o * 32; o2 <= 2048 * (n + 1) - 1; o2 = o2 + 256)
                            {
                                for (int i = 0; i <= 31; i++)
                                {
                                    abyte[key] = abitmapData[o2 + i];
                                    key++;
                                }
                            }
                        }
                    }

                    key = 0;
                    int j = 0;
                    int p = 0;
                    int H = 0;

                    for (int p2 = 0; p2 <= 191; p2++)
                    {
                        for (int q = 0; q <= 31; key++, q++)
                        {
                            int OI = 0;
                            // Attributes follow the 6144 pixel bytes, one per 8×8 cell. For
                            // example, p2=100 reads from 6144+12*32+q.
                            int C = abitmapData[6144 + p2 / 8 * 32 + q];
                            // Bit 7 is dropped, so every cell is drawn in its steady colours.
                            if ((C & 128) != 0)
                                C -= 128;
                            // Bit 6 adds 8 to both ink and paper so they index the bright half of
                            // the palette.
                            if ((C & 64) != 0)
                            {
                                C -= 64;
                                OI = 8;
                            }

                            // Paper is bits 3-5 and ink is bits 0-2. For example, C=71 has the
                            // bright bit set with paper 0 and ink 7, giving paper index 8 and ink
                            // index 15.
                            H = C / 8;
                            p = C - H * 8 + OI;
                            H = H + OI;
                            j = q * 8;

                            // An all-clear or all-set byte paints the cell row in a single colour
                            // without testing bits.
                            switch (abyte[key])
                            {
                                case 0:
                                    for (int q1 = 0; q1 <= 7; q1++)
                                        bmp.SetPixel(j + q1, p2, ascrCols[H]);
                                    break;

                                case 255:
                                    for (int q2 = 0; q2 <= 7; q2++)
                                        bmp.SetPixel(j + q2, p2, ascrCols[p]);
                                    break;

                                default:
                                    for (byte ri = 0; ri <= 7; ri++)
                                    {
                                        // Bit ri is pixel 7-ri, so the most significant bit is the
                                        // leftmost pixel.
                                        byte rip = (byte)Math.Pow(2, ri);
                                        if ((abyte[key] & rip) == rip)
                                            bmp.SetPixel(j + (7 - ri), p2, ascrCols[p]);
                                        else
                                            bmp.SetPixel(j + (7 - ri), p2, ascrCols[H]);
                                    }
                                    break;
                            }
                        }
                    }

                    // GetHbitmap creates a separate GDI handle, so disposing bmp leaves it valid.
                    // The caller owns it.
                    hBitmap = bmp.GetHbitmap();
                }
            }
            catch
            {
            }
        }
    }
}
