/*
 * Stand-in for the Windows STATFLAG enumeration, which src/SolteTix.cs names but the .NET
 * Framework does not declare. It holds the one flag that file passes to IStream.Stat.
 */
namespace System.Runtime.InteropServices.ComTypes
{
    /// <summary>
    /// Flags for IStream.Stat.
    /// </summary>
    public enum STATFLAG
    {
        /// <summary>Leave the name out of the returned STATSTG.</summary>
        STATFLAG_NONAME = 1
    }
}
