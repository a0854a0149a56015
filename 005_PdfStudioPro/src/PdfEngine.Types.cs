/*
 * Plain data types for native calls: a quad of four float corner points, two three-way alignment
 * choices, and a memory-file record whose read callback is reached through a marshalled function
 * pointer.
 */
using System.Runtime.InteropServices;

namespace PdfStudioPro;

internal static partial class PdfEngine
{
    private struct AnnotationQuad
    {
        internal float X1;
        internal float Y1;
        internal float X2;
        internal float Y2;
        internal float X3;
        internal float Y3;
        internal float X4;
        internal float Y4;
    }

    internal enum BoxAlignment
    {
        Left,
        Center,
        Right,
    }
    internal enum PageTextAlignment
    {
        Left,
        Center,
        Right,
    }
    private struct PdfMemoryFile
    {
        internal uint Length;

        internal PdfReadBlock Read;
        internal nint Parameter;
    }

    /// <summary>
    /// Cdecl sets the calling convention that native code uses when it calls this delegate through
    /// the pointer marshalled from Read.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int PdfReadBlock(nint parameter, uint position, nint buffer, uint length);
}
