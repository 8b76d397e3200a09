/*
 * Turns a screen dump read from a shell-supplied COM stream into a 256×192 GDI bitmap handle for
 * the Windows thumbnail interfaces. The shell first passes the stream to Initialize, which stores
 * it. GetThumbnail then pulls the whole stream through GetStreamContents, accepts only lengths
 * 6144, 6912 or 6976, and pads a 6144-byte dump with fixed attributes. It reorders the interleaved
 * pixel bytes into linear rows and paints every pixel with SetPixel. Colours come from a 16-entry
 * fixed palette or, for the 6976-byte form, from 64 colours chosen by trailing bytes. Any failure
 * leaves a zero handle.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.IO;
using System.Runtime.InteropServices.ComTypes;

namespace ZXThumbnailer {
    /// <summary>
    /// Exposed to COM with no generated class interface, so callers reach it only through
    /// IThumbnailProvider and IInitializeWithStream. The ProgId and Guid are the identity under
    /// which COM creates it.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("APM.SCRThumbs")]
    [Guid("836d9b4f-9333-4d5e-a1bf-149b3741c163")]
    public class ThumbnailProvider : IThumbnailProvider, IInitializeWithStream
    {
        /// <summary>
        /// Holds the stream passed to Initialize. It stays null until then, and GetStreamContents
        /// treats null as no data.
        /// </summary>
        protected IStream Stream { get; set; }

        /// <summary>
        /// The shell calls this before GetThumbnail. Only the reference is kept, grfMode is
        /// ignored, and a later call replaces the stored stream.
        /// </summary>
        public void Initialize(IStream stream, int grfMode)
        {
            this.Stream = stream;
        }

        /// <summary>
        /// Returns the whole stream as a byte array sized from Stat. It returns null when no stream
        /// is set or the reported size is negative or above 6976 bytes; exact-length checks happen
        /// later in GetThumbnail.
        /// </summary>
        protected byte[] GetStreamContents()
        {
            if (this.Stream == null)
                return null;

            System.Runtime.InteropServices.ComTypes.STATSTG statStg;
            // Flag 1 leaves the name out of the returned STATSTG; only cbSize is used.
            this.Stream.Stat(out statStg, 1);
            // 6976 is the largest accepted form (6912 screen bytes plus 64 palette bytes). Smaller
            // sizes pass here and are filtered by GetThumbnail.
            if (statStg.cbSize < 0 || statStg.cbSize > 6912 + 64)
                return null;
            byte[] bytes = new byte[statStg.cbSize];
            // Eight bytes of unmanaged memory receive the count that Read writes back. The finally
            // block frees them whether Read returns or throws.
            IntPtr ptr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(UInt64)));
            try
            {
                // One Read call fills the array from the stream's current position. The count in
                // ptr is not read back, so the returned array always has the Stat length.
                this.Stream.Read(bytes, bytes.Length, ptr);
                return bytes;
            }
            finally
            {
                Marshal.FreeCoTaskMem(ptr);
            }
        }
        /// <summary>
        /// squareLength is not used: the result is always 256×192 whatever size is requested, and
        /// bitmapType is never changed from WTSAT_UNKNOWN.
        /// </summary>
        public void GetThumbnail(int squareLength, out IntPtr hBitmap, out WTS_ALPHATYPE bitmapType)
        {
            // Set first so that every early return and every swallowed exception hands back a zero
            // handle.
            hBitmap = IntPtr.Zero;
            bitmapType = WTS_ALPHATYPE.WTSAT_UNKNOWN;

            // Index bits: bit 0 adds blue, bit 1 red and bit 2 green, so 5 = 1+4 gives
            // (0,192,192). Entries 0–7 use 192 per lit channel. The array holds 64 entries so that
            // indices up to 63 from the 6976-byte path fit.
            Color[] ZXcolors = new Color[64];
            ZXcolors[0] = Color.FromArgb(255, 0, 0, 0);
            ZXcolors[1] = Color.FromArgb(255, 0, 0, 192);
            ZXcolors[2] = Color.FromArgb(255, 192, 0, 0);
            ZXcolors[3] = Color.FromArgb(255, 192, 0, 192);
            ZXcolors[4] = Color.FromArgb(255, 0, 192, 0);
            ZXcolors[5] = Color.FromArgb(255, 0, 192, 192);
            ZXcolors[6] = Color.FromArgb(255, 192, 192, 0);
            ZXcolors[7] = Color.FromArgb(255, 192, 192, 192);
            // Entries 8–15 repeat 0–7 at full 255 intensity. Entries 16–63 keep the default Color
            // (all-zero ARGB) unless the 6976-byte path overwrites them.
            ZXcolors[8] = Color.FromArgb(255, 0, 0, 0);
            ZXcolors[9] = Color.FromArgb(255, 0, 0, 255);
            ZXcolors[10] = Color.FromArgb(255, 255, 0, 0);
            ZXcolors[11] = Color.FromArgb(255, 255, 0, 255);
            ZXcolors[12] = Color.FromArgb(255, 0, 255, 0);
            ZXcolors[13] = Color.FromArgb(255, 0, 255, 255);
            ZXcolors[14] = Color.FromArgb(255, 255, 255, 0);
            ZXcolors[15] = Color.FromArgb(255, 255, 255, 255);

            // Any exception in decoding or drawing is swallowed, so the method returns with the
            // zero handle and WTSAT_UNKNOWN set above.
            try { 

            // Bitmap(int, int) uses 32bpp ARGB. The drawing loops overwrite all 192 rows × 256
            // columns, so the initial content never shows.
            using (Bitmap bitmap256x192 = new Bitmap(256, 192))
            {
                // A null result covers both a missing stream and a size outside 0–6976 bytes.
                byte[] source_mem = GetStreamContents();
                if (source_mem == null)
                {
                    return;
                }
                int len_source_mem = source_mem.Length;

                // Exactly three lengths are drawn: 6144 (pixels only), 6912 (pixels plus 768
                // attributes) and 6976 (those plus 64 palette bytes). Any other size within the
                // 6976 limit returns here with a zero handle.
                if(len_source_mem != 6912 && len_source_mem != 6144 && len_source_mem != 6912 + 64)
                {
                    return;
                }

                //source data is only 6144 bytes, write some empty attributes to end of array
                if(len_source_mem == 6144)
                {
                    // The pixel bytes are copied into a fresh 6912-byte array, and the 768
                    // attribute bytes are set to 0x38. That value splits as paper 7 and ink 0, so
                    // such files draw black ink on (192,192,192) grey paper. len_source_mem keeps
                    // the value 6144, which routes later steps to the classic palette.
                    byte[] target_mem = source_mem;
                    source_mem = new byte[6912];
                    Array.Copy(target_mem, source_mem, 6144);
                    for(int i=6144; i<6912; i++)
                        source_mem[i]=0x38;
                }

                // Only the first 6144 bytes of this buffer are filled, one per 8-pixel run. They
                // are ordered 32 bytes per screen row, top to bottom, and the drawing loop reads
                // them with the running index displayIndex.
                byte[] zxdisplay = new byte[6144 + 768 + 64 + 1];

                //rearranging source data as it is not in the right order
                int displayIndex = 0;
                for (int third = 0; third <= 2; third++)
                    for (int charRow = 0; charRow <= 7; charRow++)
                        for (int lineStart = (0x800 * third) + (charRow * (0x20)); lineStart <= (0x800 * (third + 1)) - 1; lineStart += 0x100)
                            for (int x = 0; x <= 31; x++)
                            {
                                // displayIndex only increases here, so consecutive source runs
                                // land in consecutive output bytes.
                                zxdisplay[displayIndex] = source_mem[lineStart + x];
                                displayIndex++;
                            }


                //create bitmap
                displayIndex = 0;
                // For each cell, paper ends up as the palette index used for clear bits and ink
                // for set bits. Both are recomputed for every byte column.
                int runLeft = 0;
                int brightOffset, bright, flash;
                int attribute;
                int paper = 0; int ink = 0;

                //ZX Spectrum NEX
                if(len_source_mem == 6912 + 64)
                {
                    // A 256-colour lookup whose index bits split as green in bits 5–7, red in bits
                    // 2–4 and blue in bits 0–1. The 3-bit channels run 0,36,73,109,146,182,219,255
                    // and the 2-bit one runs 0,85,170,255. For example, index 227 = 7×32 + 0×4 + 3
                    // gives (0,255,255).
                    Color[] grb332Colors = new Color[256];
                    grb332Colors[0] = Color.FromArgb(255,0   ,0,0);
                    grb332Colors[1] = Color.FromArgb(255,0   ,0,85);
                    grb332Colors[2] = Color.FromArgb(255,0   ,0,170);
                    grb332Colors[3] = Color.FromArgb(255,0   ,0,255);
                    grb332Colors[4] = Color.FromArgb(255,36  ,0,0);
                    grb332Colors[5] = Color.FromArgb(255,36  ,0,85);
                    grb332Colors[6] = Color.FromArgb(255,36  ,0,170);
                    grb332Colors[7] = Color.FromArgb(255,36  ,0,255);
                    grb332Colors[8] = Color.FromArgb(255,73  ,0,0);
                    grb332Colors[9] = Color.FromArgb(255,73  ,0,85);
                    grb332Colors[10] = Color.FromArgb(255,73  ,0,170);
                    grb332Colors[11] = Color.FromArgb(255,73  ,0,255);
                    grb332Colors[12] = Color.FromArgb(255,109 ,0,0);
                    grb332Colors[13] = Color.FromArgb(255,109 ,0,85);
                    grb332Colors[14] = Color.FromArgb(255,109 ,0,170);
                    grb332Colors[15] = Color.FromArgb(255,109 ,0,255);
                    grb332Colors[16] = Color.FromArgb(255,146 ,0,0);
                    grb332Colors[17] = Color.FromArgb(255,146 ,0,85);
                    grb332Colors[18] = Color.FromArgb(255,146 ,0,170);
                    grb332Colors[19] = Color.FromArgb(255,146 ,0,255);
                    grb332Colors[20] = Color.FromArgb(255,182 ,0,0);
                    grb332Colors[21] = Color.FromArgb(255,182 ,0,85);
                    grb332Colors[22] = Color.FromArgb(255,182 ,0,170);
                    grb332Colors[23] = Color.FromArgb(255,182 ,0,255);
                    grb332Colors[24] = Color.FromArgb(255,219 ,0,0);
                    grb332Colors[25] = Color.FromArgb(255,219 ,0,85);
                    grb332Colors[26] = Color.FromArgb(255,219 ,0,170);
                    grb332Colors[27] = Color.FromArgb(255,219 ,0,255);
                    grb332Colors[28] = Color.FromArgb(255,255 ,0,0);
                    grb332Colors[29] = Color.FromArgb(255,255 ,0,85);
                    grb332Colors[30] = Color.FromArgb(255,255 ,0,170);
                    grb332Colors[31] = Color.FromArgb(255,255 ,0,255);
                    grb332Colors[32] = Color.FromArgb(255,0   ,36,0);
                    grb332Colors[33] = Color.FromArgb(255,0   ,36,85);
                    grb332Colors[34] = Color.FromArgb(255,0   ,36,170);
                    grb332Colors[35] = Color.FromArgb(255,0   ,36,255);
                    grb332Colors[36] = Color.FromArgb(255,36  ,36,0);
                    grb332Colors[37] = Color.FromArgb(255,36  ,36,85);
                    grb332Colors[38] = Color.FromArgb(255,36  ,36,170);
                    grb332Colors[39] = Color.FromArgb(255,36  ,36,255);
                    grb332Colors[40] = Color.FromArgb(255,73  ,36,0);
                    grb332Colors[41] = Color.FromArgb(255,73  ,36,85);
                    grb332Colors[42] = Color.FromArgb(255,73  ,36,170);
                    grb332Colors[43] = Color.FromArgb(255,73  ,36,255);
                    grb332Colors[44] = Color.FromArgb(255,109 ,36,0);
                    grb332Colors[45] = Color.FromArgb(255,109 ,36,85);
                    grb332Colors[46] = Color.FromArgb(255,109 ,36,170);
                    grb332Colors[47] = Color.FromArgb(255,109 ,36,255);
                    grb332Colors[48] = Color.FromArgb(255,146 ,36,0);
                    grb332Colors[49] = Color.FromArgb(255,146 ,36,85);
                    grb332Colors[50] = Color.FromArgb(255,146 ,36,170);
                    grb332Colors[51] = Color.FromArgb(255,146 ,36,255);
                    grb332Colors[52] = Color.FromArgb(255,182 ,36,0);
                    grb332Colors[53] = Color.FromArgb(255,182 ,36,85);
                    grb332Colors[54] = Color.FromArgb(255,182 ,36,170);
                    grb332Colors[55] = Color.FromArgb(255,182 ,36,255);
                    grb332Colors[56] = Color.FromArgb(255,219 ,36,0);
                    grb332Colors[57] = Color.FromArgb(255,219 ,36,85);
                    grb332Colors[58] = Color.FromArgb(255,219 ,36,170);
                    grb332Colors[59] = Color.FromArgb(255,219 ,36,255);
                    grb332Colors[60] = Color.FromArgb(255,255 ,36,0);
                    grb332Colors[61] = Color.FromArgb(255,255 ,36,85);
                    grb332Colors[62] = Color.FromArgb(255,255 ,36,170);
                    grb332Colors[63] = Color.FromArgb(255,255 ,36,255);
                    grb332Colors[64] = Color.FromArgb(255,0   ,73,0);
                    grb332Colors[65] = Color.FromArgb(255,0   ,73,85);
                    grb332Colors[66] = Color.FromArgb(255,0   ,73,170);
                    grb332Colors[67] = Color.FromArgb(255,0   ,73,255);
                    grb332Colors[68] = Color.FromArgb(255,36  ,73,0);
                    grb332Colors[69] = Color.FromArgb(255,36  ,73,85);
                    grb332Colors[70] = Color.FromArgb(255,36  ,73,170);
                    grb332Colors[71] = Color.FromArgb(255,36  ,73,255);
                    grb332Colors[72] = Color.FromArgb(255,73  ,73,0);
                    grb332Colors[73] = Color.FromArgb(255,73  ,73,85);
                    grb332Colors[74] = Color.FromArgb(255,73  ,73,170);
                    grb332Colors[75] = Color.FromArgb(255,73  ,73,255);
                    grb332Colors[76] = Color.FromArgb(255,109 ,73,0);
                    grb332Colors[77] = Color.FromArgb(255,109 ,73,85);
                    grb332Colors[78] = Color.FromArgb(255,109 ,73,170);
                    grb332Colors[79] = Color.FromArgb(255,109 ,73,255);
                    grb332Colors[80] = Color.FromArgb(255,146 ,73,0);
                    grb332Colors[81] = Color.FromArgb(255,146 ,73,85);
                    grb332Colors[82] = Color.FromArgb(255,146 ,73,170);
                    grb332Colors[83] = Color.FromArgb(255,146 ,73,255);
                    grb332Colors[84] = Color.FromArgb(255,182 ,73,0);
                    grb332Colors[85] = Color.FromArgb(255,182 ,73,85);
                    grb332Colors[86] = Color.FromArgb(255,182 ,73,170);
                    grb332Colors[87] = Color.FromArgb(255,182 ,73,255);
                    grb332Colors[88] = Color.FromArgb(255,219 ,73,0);
                    grb332Colors[89] = Color.FromArgb(255,219 ,73,85);
                    grb332Colors[90] = Color.FromArgb(255,219 ,73,170);
                    grb332Colors[91] = Color.FromArgb(255,219 ,73,255);
                    grb332Colors[92] = Color.FromArgb(255,255 ,73,0);
                    grb332Colors[93] = Color.FromArgb(255,255 ,73,85);
                    grb332Colors[94] = Color.FromArgb(255,255 ,73,170);
                    grb332Colors[95] = Color.FromArgb(255,255 ,73,255);
                    grb332Colors[96] = Color.FromArgb(255,0   ,109,0);
                    grb332Colors[97] = Color.FromArgb(255,0   ,109,85);
                    grb332Colors[98] = Color.FromArgb(255,0   ,109,170);
                    grb332Colors[99] = Color.FromArgb(255,0   ,109,255);
                    grb332Colors[100] = Color.FromArgb(255,36  ,109,0);
                    grb332Colors[101] = Color.FromArgb(255,36  ,109,85);
                    grb332Colors[102] = Color.FromArgb(255,36  ,109,170);
                    grb332Colors[103] = Color.FromArgb(255,36  ,109,255);
                    grb332Colors[104] = Color.FromArgb(255,73  ,109,0);
                    grb332Colors[105] = Color.FromArgb(255,73  ,109,85);
                    grb332Colors[106] = Color.FromArgb(255,73  ,109,170);
                    grb332Colors[107] = Color.FromArgb(255,73  ,109,255);
                    grb332Colors[108] = Color.FromArgb(255,109 ,109,0);
                    grb332Colors[109] = Color.FromArgb(255,109 ,109,85);
                    grb332Colors[110] = Color.FromArgb(255,109 ,109,170);
                    grb332Colors[111] = Color.FromArgb(255,109 ,109,255);
                    grb332Colors[112] = Color.FromArgb(255,146 ,109,0);
                    grb332Colors[113] = Color.FromArgb(255,146 ,109,85);
                    grb332Colors[114] = Color.FromArgb(255,146 ,109,170);
                    grb332Colors[115] = Color.FromArgb(255,146 ,109,255);
                    grb332Colors[116] = Color.FromArgb(255,182 ,109,0);
                    grb332Colors[117] = Color.FromArgb(255,182 ,109,85);
                    grb332Colors[118] = Color.FromArgb(255,182 ,109,170);
                    grb332Colors[119] = Color.FromArgb(255,182 ,109,255);
                    grb332Colors[120] = Color.FromArgb(255,219 ,109,0);
                    grb332Colors[121] = Color.FromArgb(255,219 ,109,85);
                    grb332Colors[122] = Color.FromArgb(255,219 ,109,170);
                    grb332Colors[123] = Color.FromArgb(255,219 ,109,255);
                    grb332Colors[124] = Color.FromArgb(255,255 ,109,0);
                    grb332Colors[125] = Color.FromArgb(255,255 ,109,85);
                    grb332Colors[126] = Color.FromArgb(255,255 ,109,170);
                    grb332Colors[127] = Color.FromArgb(255,255 ,109,255);
                    grb332Colors[128] = Color.FromArgb(255,0   ,146,0);
                    grb332Colors[129] = Color.FromArgb(255,0   ,146,85);
                    grb332Colors[130] = Color.FromArgb(255,0   ,146,170);
                    grb332Colors[131] = Color.FromArgb(255,0   ,146,255);
                    grb332Colors[132] = Color.FromArgb(255,36  ,146,0);
                    grb332Colors[133] = Color.FromArgb(255,36  ,146,85);
                    grb332Colors[134] = Color.FromArgb(255,36  ,146,170);
                    grb332Colors[135] = Color.FromArgb(255,36  ,146,255);
                    grb332Colors[136] = Color.FromArgb(255,73  ,146,0);
                    grb332Colors[137] = Color.FromArgb(255,73  ,146,85);
                    grb332Colors[138] = Color.FromArgb(255,73  ,146,170);
                    grb332Colors[139] = Color.FromArgb(255,73  ,146,255);
                    grb332Colors[140] = Color.FromArgb(255,109 ,146,0);
                    grb332Colors[141] = Color.FromArgb(255,109 ,146,85);
                    grb332Colors[142] = Color.FromArgb(255,109 ,146,170);
                    grb332Colors[143] = Color.FromArgb(255,109 ,146,255);
                    grb332Colors[144] = Color.FromArgb(255,146 ,146,0);
                    grb332Colors[145] = Color.FromArgb(255,146 ,146,85);
                    grb332Colors[146] = Color.FromArgb(255,146 ,146,170);
                    grb332Colors[147] = Color.FromArgb(255,146 ,146,255);
                    grb332Colors[148] = Color.FromArgb(255,182 ,146,0);
                    grb332Colors[149] = Color.FromArgb(255,182 ,146,85);
                    grb332Colors[150] = Color.FromArgb(255,182 ,146,170);
                    grb332Colors[151] = Color.FromArgb(255,182 ,146,255);
                    grb332Colors[152] = Color.FromArgb(255,219 ,146,0);
                    grb332Colors[153] = Color.FromArgb(255,219 ,146,85);
                    grb332Colors[154] = Color.FromArgb(255,219 ,146,170);
                    grb332Colors[155] = Color.FromArgb(255,219 ,146,255);
                    grb332Colors[156] = Color.FromArgb(255,255 ,146,0);
                    grb332Colors[157] = Color.FromArgb(255,255 ,146,85);
                    grb332Colors[158] = Color.FromArgb(255,255 ,146,170);
                    grb332Colors[159] = Color.FromArgb(255,255 ,146,255);
                    grb332Colors[160] = Color.FromArgb(255,0   ,182,0);
                    grb332Colors[161] = Color.FromArgb(255,0   ,182,85);
                    grb332Colors[162] = Color.FromArgb(255,0   ,182,170);
                    grb332Colors[163] = Color.FromArgb(255,0   ,182,255);
                    grb332Colors[164] = Color.FromArgb(255,36  ,182,0);
                    grb332Colors[165] = Color.FromArgb(255,36  ,182,85);
                    grb332Colors[166] = Color.FromArgb(255,36  ,182,170);
                    grb332Colors[167] = Color.FromArgb(255,36  ,182,255);
                    grb332Colors[168] = Color.FromArgb(255,73  ,182,0);
                    grb332Colors[169] = Color.FromArgb(255,73  ,182,85);
                    grb332Colors[170] = Color.FromArgb(255,73  ,182,170);
                    grb332Colors[171] = Color.FromArgb(255,73  ,182,255);
                    grb332Colors[172] = Color.FromArgb(255,109 ,182,0);
                    grb332Colors[173] = Color.FromArgb(255,109 ,182,85);
                    grb332Colors[174] = Color.FromArgb(255,109 ,182,170);
                    grb332Colors[175] = Color.FromArgb(255,109 ,182,255);
                    grb332Colors[176] = Color.FromArgb(255,146 ,182,0);
                    grb332Colors[177] = Color.FromArgb(255,146 ,182,85);
                    grb332Colors[178] = Color.FromArgb(255,146 ,182,170);
                    grb332Colors[179] = Color.FromArgb(255,146 ,182,255);
                    grb332Colors[180] = Color.FromArgb(255,182 ,182,0);
                    grb332Colors[181] = Color.FromArgb(255,182 ,182,85);
                    grb332Colors[182] = Color.FromArgb(255,182 ,182,170);
                    grb332Colors[183] = Color.FromArgb(255,182 ,182,255);
                    grb332Colors[184] = Color.FromArgb(255,219 ,182,0);
                    grb332Colors[185] = Color.FromArgb(255,219 ,182,85);
                    grb332Colors[186] = Color.FromArgb(255,219 ,182,170);
                    grb332Colors[187] = Color.FromArgb(255,219 ,182,255);
                    grb332Colors[188] = Color.FromArgb(255,255 ,182,0);
                    grb332Colors[189] = Color.FromArgb(255,255 ,182,85);
                    grb332Colors[190] = Color.FromArgb(255,255 ,182,170);
                    grb332Colors[191] = Color.FromArgb(255,255 ,182,255);
                    grb332Colors[192] = Color.FromArgb(255,0   ,219,0);
                    grb332Colors[193] = Color.FromArgb(255,0   ,219,85);
                    grb332Colors[194] = Color.FromArgb(255,0   ,219,170);
                    grb332Colors[195] = Color.FromArgb(255,0   ,219,255);
                    grb332Colors[196] = Color.FromArgb(255,36  ,219,0);
                    grb332Colors[197] = Color.FromArgb(255,36  ,219,85);
                    grb332Colors[198] = Color.FromArgb(255,36  ,219,170);
                    grb332Colors[199] = Color.FromArgb(255,36  ,219,255);
                    grb332Colors[200] = Color.FromArgb(255,73  ,219,0);
                    grb332Colors[201] = Color.FromArgb(255,73  ,219,85);
                    grb332Colors[202] = Color.FromArgb(255,73  ,219,170);
                    grb332Colors[203] = Color.FromArgb(255,73  ,219,255);
                    grb332Colors[204] = Color.FromArgb(255,109 ,219,0);
                    grb332Colors[205] = Color.FromArgb(255,109 ,219,85);
                    grb332Colors[206] = Color.FromArgb(255,109 ,219,170);
                    grb332Colors[207] = Color.FromArgb(255,109 ,219,255);
                    grb332Colors[208] = Color.FromArgb(255,146 ,219,0);
                    grb332Colors[209] = Color.FromArgb(255,146 ,219,85);
                    grb332Colors[210] = Color.FromArgb(255,146 ,219,170);
                    grb332Colors[211] = Color.FromArgb(255,146 ,219,255);
                    grb332Colors[212] = Color.FromArgb(255,182 ,219,0);
                    grb332Colors[213] = Color.FromArgb(255,182 ,219,85);
                    grb332Colors[214] = Color.FromArgb(255,182 ,219,170);
                    grb332Colors[215] = Color.FromArgb(255,182 ,219,255);
                    grb332Colors[216] = Color.FromArgb(255,219 ,219,0);
                    grb332Colors[217] = Color.FromArgb(255,219 ,219,85);
                    grb332Colors[218] = Color.FromArgb(255,219 ,219,170);
                    grb332Colors[219] = Color.FromArgb(255,219 ,219,255);
                    grb332Colors[220] = Color.FromArgb(255,255 ,219,0);
                    grb332Colors[221] = Color.FromArgb(255,255 ,219,85);
                    grb332Colors[222] = Color.FromArgb(255,255 ,219,170);
                    grb332Colors[223] = Color.FromArgb(255,255 ,219,255);
                    grb332Colors[224] = Color.FromArgb(255,0   ,255,0);
                    grb332Colors[225] = Color.FromArgb(255,0   ,255,85);
                    grb332Colors[226] = Color.FromArgb(255,0   ,255,170);
                    grb332Colors[227] = Color.FromArgb(255,0   ,255,255);
                    grb332Colors[228] = Color.FromArgb(255,36  ,255,0);
                    grb332Colors[229] = Color.FromArgb(255,36  ,255,85);
                    grb332Colors[230] = Color.FromArgb(255,36  ,255,170);
                    grb332Colors[231] = Color.FromArgb(255,36  ,255,255);
                    grb332Colors[232] = Color.FromArgb(255,73  ,255,0);
                    grb332Colors[233] = Color.FromArgb(255,73  ,255,85);
                    grb332Colors[234] = Color.FromArgb(255,73  ,255,170);
                    grb332Colors[235] = Color.FromArgb(255,73  ,255,255);
                    grb332Colors[236] = Color.FromArgb(255,109 ,255,0);
                    grb332Colors[237] = Color.FromArgb(255,109 ,255,85);
                    grb332Colors[238] = Color.FromArgb(255,109 ,255,170);
                    grb332Colors[239] = Color.FromArgb(255,109 ,255,255);
                    grb332Colors[240] = Color.FromArgb(255,146 ,255,0);
                    grb332Colors[241] = Color.FromArgb(255,146 ,255,85);
                    grb332Colors[242] = Color.FromArgb(255,146 ,255,170);
                    grb332Colors[243] = Color.FromArgb(255,146 ,255,255);
                    grb332Colors[244] = Color.FromArgb(255,182 ,255,0);
                    grb332Colors[245] = Color.FromArgb(255,182 ,255,85);
                    grb332Colors[246] = Color.FromArgb(255,182 ,255,170);
                    grb332Colors[247] = Color.FromArgb(255,182 ,255,255);
                    grb332Colors[248] = Color.FromArgb(255,219 ,255,0);
                    grb332Colors[249] = Color.FromArgb(255,219 ,255,85);
                    grb332Colors[250] = Color.FromArgb(255,219 ,255,170);
                    grb332Colors[251] = Color.FromArgb(255,219 ,255,255);
                    grb332Colors[252] = Color.FromArgb(255,255 ,255,0);
                    grb332Colors[253] = Color.FromArgb(255,255 ,255,85);
                    grb332Colors[254] = Color.FromArgb(255,255 ,255,170);
                    grb332Colors[255] = Color.FromArgb(255,255 ,255,255);

                    // Each of the 64 bytes after the 6912 screen bytes selects one table colour.
                    // This replaces every ZXcolors entry, including the 16 fixed ones, so in this
                    // mode the fixed values have no effect.
                    for (int i=0;i<64;i++)
                    {
                       ZXcolors[i] = grb332Colors[source_mem[6912+i]];
                    }
                }

                // y runs over 192 pixel rows and x over 32 byte columns. displayIndex advances
                // with x and is never reset per row, so it equals y*32 + x and stays in step
                // with zxdisplay.
                for (int y = 0; y <= 191; y++) 
                {
                    for (int x = 0; x <= 31; displayIndex++, x++)  
                    {
                        brightOffset = 0;
                        bright = 0;
                        flash = 0;
                        // One attribute covers an 8×8 cell, so row y uses attribute row y/8. For
                        // y=13, x=5 the byte comes from 6144 + 1*32 + 5 = 6181.
                        attribute = source_mem[6144 + ((y / 8) * 32) + x];

                        // Bit 7 is stripped and remembered in flash. The classic path below
                        // ignores it; only the 6976-byte path uses it to pick a palette bank.
                        if ((attribute & 0x80) != 0) 
                        {
                            attribute -= 128;
                            flash = 1;
                        }
                        // Bit 6 is stripped and recorded twice: brightOffset=8 shifts classic
                        // indices into the 255-intensity half, and bright=1 moves 6976-byte
                        // indices up by 16. After both strips, attribute holds 0–63, with paper
                        // in bits 3–5 and ink in bits 0–2.
                        if ((attribute & 0x40) != 0) 
                        {
                            attribute -= 64;
                            brightOffset = 8;
                            bright = 1;
                        }
                        // Here the two top bits choose one of four 16-entry banks (bank = bright +
                        // 2×flash), with ink in the bank's first 8 entries and paper in its last
                        // 8. Example: attribute 0xC5 strips to 5 with flash=1 and bright=1. That
                        // gives ink = 5+16+32 = 53 and paper = 0+8+16+32 = 56. Indices stay
                        // within 0–63.
                        if(len_source_mem == 6912 + 64)
                        {
                            paper = attribute / 8;
                            ink = attribute - (paper*8);
                            ink = ink + (bright * 16) + (flash * 32);
                            paper = paper + 8 + (bright * 16) + (flash * 32);
                        }
                        else
                        {
                            // Classic indices stay in 0–15. Example: 0x47 strips bit 6 to leave 7,
                            // with brightOffset=8. Paper = 0+8 = 8 (black) and ink = 7+8 = 15
                            // (255,255,255).
                            paper = attribute / 8;
                            ink = attribute - (paper * 8) + brightOffset;
                            paper = paper + brightOffset;
                        }

                        // runLeft is the x position of the leftmost pixel in this byte's 8-pixel run.
                        runLeft = x * 8;
                        // All-clear and all-set bytes fill the run directly with paper or ink.
                        // They give the same result the bitwise default branch would.
                        switch (zxdisplay[displayIndex]) {
                            case 0:
                                for (int p = 0; p <= 7; p++)
                                {
                                    bitmap256x192.SetPixel(runLeft + p, y, ZXcolors[paper]);
                                }
                                break;
                            case 255:
                                for (int p = 0; p <= 7; p++) 
                                {
                                    bitmap256x192.SetPixel(runLeft + p, y, ZXcolors[ink]);
                                }
                                break;
                            default:
                                // Bit p maps to column runLeft + 7 − p, so the most significant bit
                                // is the leftmost pixel. Set bits take ink and clear bits take
                                // paper. For byte 0x81, only columns runLeft and runLeft+7 get ink.
                                for (byte p = 0; p <= 7; p++)  
                                    if ((zxdisplay[displayIndex] & (byte) Math.Pow(2, p)) == (byte) Math.Pow(2, p))
                                    {
                                        bitmap256x192.SetPixel(runLeft + (7 - p), y, ZXcolors[ink]);
                                    }
                                    else
                                    {
                                        bitmap256x192.SetPixel(runLeft + (7 - p), y, ZXcolors[paper]);
                                    }
                                break;
                        }
                    }
                }
                // GetHbitmap creates a separate GDI bitmap copied from the managed one, so it
                // outlives the Dispose at the end of the using block. The handle passes to the
                // caller, who is responsible for deleting it.
                hBitmap = bitmap256x192.GetHbitmap();
            }

            } catch { }

        }
    }
}
