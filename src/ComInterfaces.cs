/*
 * Declares the shell's thumbnail COM contracts. A stream is handed in through
 * IInitializeWithStream, then GetThumbnail returns a bitmap handle and an alpha type.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ZXThumbnailer {
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("E357FCCD-A995-4576-B01F-234630154E96")]
    public interface IThumbnailProvider
    {
        void GetThumbnail(int cx, out System.IntPtr hBitmap, out WTS_ALPHATYPE bitmapType);
    }

    /// <summary>
    /// The provider here returns WTSAT_UNKNOWN on every path.
    /// </summary>
    public enum WTS_ALPHATYPE {
        WTSAT_UNKNOWN = 0,
        WTSAT_RGB = 1,
        WTSAT_ARGB = 2
    }

    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f")]
    public interface IInitializeWithStream {
        void Initialize(IStream stream, int grfMode);
    }
}
