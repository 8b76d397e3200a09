/*
 * Stand-in for the IStream that Explorer supplies to a thumbnail handler: it serves a file's
 * bytes read-only. Stat and Read do the real work; the members the handlers never call throw.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace ZXThumbnailer
{
    /// <summary>
    /// A read-only COM stream over a file's bytes, positioned at the start.
    /// </summary>
    public class FileBytesStream : IStream
    {
        private readonly byte[] bytes;
        private int position;

        /// <summary>
        /// Serves the given bytes, as read from the file.
        /// </summary>
        public FileBytesStream(byte[] bytes)
        {
            this.bytes = bytes;
        }

        /// <summary>
        /// Copies up to cb bytes from the current position and writes the count to pcbRead
        /// when that pointer is not zero.
        /// </summary>
        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int count = Math.Max(0, Math.Min(cb, bytes.Length - position));
            Array.Copy(bytes, position, pv, 0, count);
            position += count;
            if (pcbRead != IntPtr.Zero)
                Marshal.WriteInt32(pcbRead, count);
        }

        /// <summary>
        /// Reports the stream's length in cbSize; no name is given.
        /// </summary>
        public void Stat(out STATSTG pstatstg, int grfStatFlag)
        {
            pstatstg = new STATSTG { type = 2, cbSize = bytes.Length };
        }

        /// <summary>Not called by the handlers.</summary>
        public void Write(byte[] pv, int cb, IntPtr pcbWritten) { throw new NotSupportedException(); }
        /// <summary>Not called by the handlers.</summary>
        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition) { throw new NotSupportedException(); }
        /// <summary>Not called by the handlers.</summary>
        public void SetSize(long libNewSize) { throw new NotSupportedException(); }
        /// <summary>Not called by the handlers.</summary>
        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotSupportedException(); }
        /// <summary>Not called by the handlers.</summary>
        public void Commit(int grfCommitFlags) { throw new NotSupportedException(); }
        /// <summary>Not called by the handlers.</summary>
        public void Revert() { throw new NotSupportedException(); }
        /// <summary>Not called by the handlers.</summary>
        public void LockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
        /// <summary>Not called by the handlers.</summary>
        public void UnlockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
        /// <summary>Not called by the handlers.</summary>
        public void Clone(out IStream ppstm) { throw new NotSupportedException(); }
    }
}
