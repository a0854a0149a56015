/*
 * Binds the PDFium engine for the rest of the program. A static constructor installs an
 * assembly-wide import resolver, which maps the logical library name to a pdfium.dll found in a
 * short list of fully qualified locations, and then initialises the engine before any other export
 * is used. Most members are thin P/Invoke declarations whose handles (documents, pages, text
 * pages, searches, bitmaps, annotations) callers open and close in matching pairs. On top of
 * these, RenderForm builds a throwaway form environment to paint a plain form's widgets onto a
 * bitmap. XfaForm instead keeps one environment for a whole XFA document, caches the pages it
 * loads, and drives field reads and edits through focus, selection and click events. Structs
 * handed to the engine are laid out sequentially to match its native blocks.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace PdfStudioPro;

/// <summary>
/// Minimal runtime binding to PDFium (pdfium.dll). The library is resolved at runtime through
/// <see cref="NativeLibrary"/>.
/// </summary>
internal static class Pdfium
{
    /// <summary>
    /// The name matches no file by itself; Resolve claims it and either returns a loaded handle or
    /// throws, so this name never falls back to default probing.
    /// </summary>
    internal const string Library = "pdfstudio-pdfium";

    /// <summary>
    /// Render flag passed to FPDF_FFLDraw in both drawing paths below so annotation widgets are
    /// painted along with the form.
    /// </summary>
    private const int FPDF_ANNOT = 1;

    /// <summary>
    /// The resolver has to be registered before the first call into any import, and
    /// FPDF_InitLibrary is that first call, so these two lines must stay in this order. If no
    /// library is found, the exception escapes the static constructor, and every later use of
    /// Pdfium fails with a TypeInitializationException instead of retrying.
    /// </summary>
    static Pdfium()
    {
        // SetDllImportResolver accepts one resolver per assembly, so imports of any other native
        // library in this assembly also pass through Resolve, which declines them by returning
        // zero.
        NativeLibrary.SetDllImportResolver(typeof(Pdfium).Assembly, Resolve);
        FPDF_InitLibrary();
    }

    /// <summary>Looks for pdfium only in known locations: the explicit override, the application folder, then the NAPS2 lib\_win64 folder.</summary>
    private static IntPtr Resolve(string name, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Returning zero hands other library names back to the runtime's default search.
        if (name != Library) return IntPtr.Zero;
        // Order is priority: the environment variable override first, then the application folder,
        // then a fixed folder under Program Files. An unset variable yields null here and is
        // skipped below.
        string[] candidates =
        [
            Environment.GetEnvironmentVariable("PDFSTUDIO_PDFIUM"),
            Path.Combine(AppContext.BaseDirectory, "pdfium.dll"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NAPS2", "lib", "_win64", "pdfium.dll")
        ];
        foreach (var candidate in candidates)
        {
            // Relative paths are rejected, so an override such as a bare file name is ignored
            // instead of being looked up along the DLL search path; missing files are skipped
            // without attempting a load.
            if (candidate is null || !Path.IsPathFullyQualified(candidate) || !File.Exists(candidate)) continue;
            // A candidate that exists but fails to load, for example one built for another
            // architecture, does not stop the search; the next candidate is tried.
            if (NativeLibrary.TryLoad(candidate, out var handle)) return handle;
        }
        // Reached only when every candidate was absent or failed to load.
        throw new DllNotFoundException("PDFium x64 è necessario. Vedi la sezione Prerequisiti nel file LEGGIMI.md.");
    }

    // ---- page box and clip paths -------------------

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDF_GetPageBoundingBox(IntPtr page, out PdfRect rect);

    /// <summary>
    /// A clip path from this call is applied with FPDFPage_InsertClipPath, and the caller still
    /// releases it with FPDF_DestroyClipPath.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern IntPtr FPDF_CreateClipPath(float left, float bottom, float right, float top);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern void FPDF_DestroyClipPath(IntPtr clip);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern void FPDFPage_InsertClipPath(IntPtr page, IntPtr clip);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern void FPDFPage_SetMediaBox(IntPtr page, float left, float bottom, float right, float top);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern void FPDFPage_SetCropBox(IntPtr page, float left, float bottom, float right, float top);

    /// <summary>
    /// Takes the matrix and clip rectangle by reference through in; a zero return means the
    /// transform was not applied.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFPage_TransFormWithClip(IntPtr page, in PageMatrix matrix, in PdfRect rect);

    /// <summary>The engine initialises its shared state through this call; it must precede any other use.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern void FPDF_InitLibrary();

    /// <summary>
    /// The engine reads the data buffer in place, so it has to stay valid and unmoved until
    /// FPDF_CloseDocument. The password is sent as UTF-8, and null means none. A zero handle means
    /// failure, with the reason available from FPDF_GetLastError.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern IntPtr FPDF_LoadMemDocument64(IntPtr data, nuint length,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern uint FPDF_GetLastError();

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern void FPDF_CloseDocument(IntPtr doc);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDF_GetPageCount(IntPtr doc);

    /// <summary>
    /// Each page handle from here is released with FPDF_ClosePage before its document is closed.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern void FPDF_ClosePage(IntPtr page);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern float FPDF_GetPageWidthF(IntPtr page);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern float FPDF_GetPageHeightF(IntPtr page);

    /// <summary>
    /// With a zero buffer the engine allocates the pixels itself; a nonzero buffer is used as given
    /// with the stated stride and must outlive the bitmap. Every bitmap is released with
    /// FPDFBitmap_Destroy.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr buffer, int stride);

    /// <summary>
    /// color is 32-bit ARGB, so 0xFFFFFFFF fills the area with opaque white.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern void FPDFBitmap_FillRect(IntPtr bitmap, int x, int y, int width, int height, uint color);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern void FPDFBitmap_Destroy(IntPtr bitmap);

    /// <summary>
    /// rotation counts quarter turns clockwise from 0 to 3; flags is a bitwise OR of render flags
    /// such as FPDF_ANNOT.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page,
        int x, int y, int width, int height, int rotation, int flags);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern IntPtr FPDF_CreateNewDocument();

    /// <summary>
    /// indices is marshaled as a C array of count zero-based page numbers from src, inserted into
    /// dest at position; a nonzero return means success.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDF_ImportPagesByIndex(IntPtr dest, IntPtr src, int[] indices, uint count, int position);

    /// <summary>
    /// width and height are in points; the returned page handle still has to be closed with
    /// FPDF_ClosePage.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern IntPtr FPDFPage_New(IntPtr doc, int index, double width, double height);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern void FPDFPage_Delete(IntPtr doc, int index);

    /// <summary>
    /// destination is the index where the moved block starts after the move; duplicate or
    /// out-of-range indices make the call fail and return zero.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDF_MovePages(IntPtr doc, int[] indices, uint count, int destination);

    /// <summary>
    /// rotation uses quarter turns, so 1 means 90 degrees clockwise.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern void FPDFPage_SetRotation(IntPtr page, int rotation);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFPage_GetRotation(IntPtr page);

    /// <summary>
    /// Edits made through page objects reach a saved file only after this call regenerates the page
    /// content stream.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFPage_GenerateContent(IntPtr page);

    /// <summary>
    /// The engine pushes the output through repeated Write callbacks on the writer; the call
    /// returns nonzero when the whole document was written.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDF_SaveAsCopy(IntPtr doc, ref FileWriter writer, uint flags);
    /// <summary>
    /// Sequential layout mirrors the engine's writer block, Version first and then the callback,
    /// which the marshaller turns into a function pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FileWriter
    {
        public int Version;
        /// <summary>
        /// Must be set before the call; a zero return from the callback reports a failed write to
        /// the engine.
        /// </summary>
        public WriteBlock Write;
    }

    /// <summary>
    /// data points at size bytes that are valid only during the callback, so they must be copied
    /// out before returning.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int WriteBlock(IntPtr self, IntPtr data, uint size);
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern uint FPDF_GetDocPermissions(IntPtr doc);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDF_GetSecurityHandlerRevision(IntPtr doc);

    /// <summary>
    /// A text page handle from here is released with FPDFText_ClosePage.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern IntPtr FPDFText_LoadPage(IntPtr page);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern void FPDFText_ClosePage(IntPtr text);

    /// <summary>
    /// Gives the count used to size FPDFText_GetText: reading all n characters needs a buffer of n
    /// + 1 units for the terminator, so 10 characters need 11.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFText_CountChars(IntPtr text);

    /// <summary>Returns the UTF-16 unit count written, including the terminator.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFText_GetText(IntPtr text, int start, int count, [Out] ushort[] buffer);

    /// <summary>
    /// query goes to the engine as null-terminated UTF-16; index is the character to start from,
    /// and the returned handle is freed with FPDFText_FindClose.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern IntPtr FPDFText_FindStart(IntPtr text,
        [MarshalAs(UnmanagedType.LPWStr)] string query, uint flags, int index);

    /// <summary>
    /// Returns nonzero while another match exists; the result index and count then describe the
    /// match it moved to.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFText_FindNext(IntPtr search);

    /// <summary>Character index of the current match.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFText_GetSchResultIndex(IntPtr search);

    /// <summary>
    /// Length of the current match in characters; with FPDFText_GetSchResultIndex it gives the
    /// range to pass to FPDFText_CountRects.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFText_GetSchCount(IntPtr search);

    /// <summary>
    /// count of -1 runs from start to the end of the page.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFText_CountRects(IntPtr text, int start, int count);

    /// <summary>Rectangle of one glyph in PDF user space, bottom-left origin. 0 on failure.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFText_GetRect(IntPtr text, int index,
        out double left, out double top, out double right, out double bottom);

    /// <summary>
    /// Frees a search handle from FPDFText_FindStart, once per handle.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern void FPDFText_FindClose(IntPtr search);
    /// <summary>
    /// The sequential float fields A to F follow the engine's matrix block; it is passed by in, so
    /// reordering the fields would transform with the wrong values.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal readonly record struct PageMatrix(float A, float B, float C, float D, float E, float F);

    /// <summary>
    /// Field order is left, top, right, bottom, unlike the left, bottom, right, top parameter order
    /// of the box and clip setters above; reordering would swap edges in every call that takes a
    /// PdfRect.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PdfRect
    {
        public float Left;
        public float Top;
        public float Right;
        public float Bottom;
    }
    /// <summary>FPDF_PageToDevice: PDF user space to screen pixels.</summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDF_PageToDevice(IntPtr page, int x, int y, int width, int height,
        int rotate, double pageX, double pageY, out int px, out int py);

    /// <summary>
    /// Inverse of FPDF_PageToDevice; the same display rectangle and rotate value must be passed for
    /// a round trip to land on the original point.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDF_DeviceToPage(IntPtr page, int x, int y, int width, int height,
        int rotate, int px, int py, out double pageX, out double pageY);

    /// <summary>
    /// font is an ANSI font name and size is in points; the object belongs to the caller until
    /// FPDFPage_InsertObject hands it to a page.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern IntPtr FPDFPageObj_NewTextObj(IntPtr doc,
        [MarshalAs(UnmanagedType.LPStr)] string font, float size);

    /// <summary>
    /// value goes in as UTF-16 with a terminator.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFText_SetText(IntPtr obj, [MarshalAs(UnmanagedType.LPWStr)] string value);

    /// <summary>
    /// Each channel runs from 0 to 255.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFPageObj_SetFillColor(IntPtr obj, uint r, uint g, uint b, uint a);

    /// <summary>
    /// Multiplies the object's current matrix by a b c d e f, where e and f translate in points.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern void FPDFPageObj_Transform(IntPtr obj, double a, double b, double c, double d, double e, double f);

    /// <summary>
    /// After insertion the page owns the object, so FPDFPageObj_Destroy is only for objects that
    /// were never inserted or have been removed.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern void FPDFPage_InsertObject(IntPtr page, IntPtr obj);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern void FPDFPageObj_Destroy(IntPtr obj);

    /// <summary>
    /// Object indices run from 0 to count - 1; handles returned by FPDFPage_GetObject belong to the
    /// page.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFPage_CountObjects(IntPtr page);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern IntPtr FPDFPage_GetObject(IntPtr page, int index);

    /// <summary>
    /// The result is compared against the FPDF_PAGEOBJ_* constants below.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFPageObj_GetType(IntPtr obj);

    /// <summary>
    /// Returns the byte length needed, terminator included; a call with length 0 gives the size,
    /// and a second call fills a buffer of that size with UTF-16LE bytes.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern uint FPDFTextObj_GetText(IntPtr obj, IntPtr text, [Out] byte[] buffer, uint length);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern IntPtr FPDFPageObj_NewImageObj(IntPtr doc);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFImageObj_SetBitmap(IntPtr pages, int count, IntPtr obj, IntPtr bitmap);

    /// <summary>
    /// An image is drawn into the unit square, so a and d scale it to its width and height in
    /// points, and e and f place its lower-left corner.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFImageObj_SetMatrix(IntPtr obj, double a, double b, double c, double d, double e, double f);

    /// <summary>
    /// Each handle from FPDFPage_CreateAnnot or FPDFPage_GetAnnot is released with
    /// FPDFPage_CloseAnnot; closing the handle does not remove the annotation.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern IntPtr FPDFPage_CreateAnnot(IntPtr page, int subtype);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern void FPDFPage_CloseAnnot(IntPtr annot);

    /// <summary>
    /// ref passes the PdfRect by address, so PdfRect's field order decides which edge is which.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFAnnot_SetRect(IntPtr annot, ref PdfRect rect);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFAnnot_GetRect(IntPtr annot, out PdfRect rect);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFAnnot_GetSubtype(IntPtr annot);

    /// <summary>
    /// key is an ANSI dictionary key; value is sent as UTF-16.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFAnnot_SetStringValue(IntPtr annot,
        [MarshalAs(UnmanagedType.LPStr)] string key, [MarshalAs(UnmanagedType.LPWStr)] string value);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFPage_GetAnnotCount(IntPtr page);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern IntPtr FPDFPage_GetAnnot(IntPtr page, int index);

    /// <summary>
    /// Returns the value's byte length as UTF-16LE, including the two-byte terminator; a first call
    /// with length 0 sizes the buffer.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern uint FPDFAnnot_GetStringValue(IntPtr annot,
        [MarshalAs(UnmanagedType.LPStr)] string key, [Out] byte[] buffer, uint length);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDF_GetSignatureCount(IntPtr doc);

    /// <summary>
    /// Bounds come out in page space in left, bottom, right, top order, unlike PdfRect.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFPageObj_GetBounds(IntPtr obj,
        out float left, out float bottom, out float right, out float top);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFTextObj_GetFontSize(IntPtr obj, out float size);

    /// <summary>
    /// Removal hands ownership of the object back to the caller, who then destroys it or inserts it
    /// elsewhere.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFPage_RemoveObject(IntPtr page, IntPtr obj);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFPageObj_SetIsActive(IntPtr obj, int active);

    /// <summary>
    /// Starts a path at x, y; FPDFPath_LineTo then adds straight segments from the current point.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern IntPtr FPDFPageObj_CreateNewPath(float x, float y);

    [DllImport(Library, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFPath_LineTo(IntPtr path, float x, float y);

    // Page object types, text render modes and action types as pdfium numbers them.
    internal const int FPDF_PAGEOBJ_TEXT = 1;
    internal const int FPDF_PAGEOBJ_PATH = 2;
    internal const int FPDF_PAGEOBJ_IMAGE = 3;
    internal const int FPDF_PAGEOBJ_SHADING = 4;
    internal const int FPDF_TEXTRENDERMODE_INVISIBLE = 3;
    internal const int FPDF_TEXTRENDERMODE_CLIP = 7;
    internal const uint PDFACTION_GOTO = 1;

    /// <summary>
    /// Form-fill exports. FPDF_LoadXFA is absent from builds that leave XFA out; <see cref="XfaForm"/>
    /// handles that absence.
    /// </summary>
    [DllImport(Library, EntryPoint = "FPDFDOC_InitFormFillEnvironment", CallingConvention = CallingConvention.StdCall)]
    private static extern IntPtr FPDFDOC_InitFormFillEnvironment(IntPtr document, IntPtr info);

    /// <summary>
    /// .NET binds each entry point on its first call, so a library lacking this export fails with
    /// EntryPointNotFoundException only when FPDF_LoadXFA is first invoked, which is what XfaForm's
    /// constructor catches.
    /// </summary>
    [DllImport(Library, EntryPoint = "FPDF_LoadXFA", CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDF_LoadXFA(IntPtr document);

    [DllImport(Library, EntryPoint = "FPDFPage_HasFormFieldAtPoint", CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFPage_HasFormFieldAtPoint(IntPtr form, IntPtr page, double x, double y);

    [DllImport(Library, EntryPoint = "FORM_OnFocus", CallingConvention = CallingConvention.StdCall)]
    private static extern int FORM_OnFocus(IntPtr form, IntPtr page, int flags, double x, double y);

    [DllImport(Library, EntryPoint = "FORM_OnLButtonDown", CallingConvention = CallingConvention.StdCall)]
    private static extern int FORM_OnLButtonDown(IntPtr form, IntPtr page, int flags, double x, double y);

    [DllImport(Library, EntryPoint = "FORM_OnLButtonUp", CallingConvention = CallingConvention.StdCall)]
    private static extern int FORM_OnLButtonUp(IntPtr form, IntPtr page, int flags, double x, double y);

    /// <summary>
    /// A null buffer with length 0 returns the required byte size, which is how Probe and SetField
    /// use it.
    /// </summary>
    [DllImport(Library, EntryPoint = "FORM_GetFocusedText", CallingConvention = CallingConvention.StdCall)]
    private static extern uint FORM_GetFocusedText(IntPtr form, IntPtr page, [Out] byte[]? buffer, uint length);

    [DllImport(Library, EntryPoint = "FORM_SelectAllText", CallingConvention = CallingConvention.StdCall)]
    private static extern int FORM_SelectAllText(IntPtr form, IntPtr page);

    [DllImport(Library, EntryPoint = "FORM_ReplaceSelection", CallingConvention = CallingConvention.StdCall)]
    private static extern void FORM_ReplaceSelection(IntPtr form, IntPtr page,
        [MarshalAs(UnmanagedType.LPWStr)] string value);

    [DllImport(Library, EntryPoint = "FORM_ForceToKillFocus", CallingConvention = CallingConvention.StdCall)]
    private static extern int FORM_ForceToKillFocus(IntPtr form);

    /// <summary>
    /// The only form-fill export declared internal; RenderForm uses it to decide whether to draw at
    /// all.
    /// </summary>
    [DllImport(Library, EntryPoint = "FPDF_GetFormType", CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDF_GetFormType(IntPtr document);

    [DllImport(Library, EntryPoint = "FPDFDOC_ExitFormFillEnvironment", CallingConvention = CallingConvention.StdCall)]
    private static extern void FPDFDOC_ExitFormFillEnvironment(IntPtr form);

    /// <summary>
    /// A form environment is told about a loaded page before the page is used and again before it
    /// is closed; RenderForm and XfaForm both keep that pairing.
    /// </summary>
    [DllImport(Library, EntryPoint = "FORM_OnAfterLoadPage", CallingConvention = CallingConvention.StdCall)]
    private static extern void FORM_OnAfterLoadPage(IntPtr page, IntPtr form);

    [DllImport(Library, EntryPoint = "FORM_OnBeforeClosePage", CallingConvention = CallingConvention.StdCall)]
    private static extern void FORM_OnBeforeClosePage(IntPtr page, IntPtr form);

    [DllImport(Library, EntryPoint = "FPDF_FFLDraw", CallingConvention = CallingConvention.StdCall)]
    private static extern void FPDF_FFLDraw(IntPtr form, IntPtr bitmap, IntPtr page, int x, int y, int w, int h,
        int rotation, int flags);

    /// <summary>Draws the form widgets of a document whose form type is 1 onto a rendered page.</summary>
    internal static unsafe void RenderForm(IntPtr document, IntPtr page, IntPtr bitmap, int width, int height,
        int left = 0, int top = 0)
    {
        // The x and y arguments position the form within the bitmap, so instead of drawing the full-page
        // layer onto a window-sized surface and cropping afterwards, widgets are drawn directly at their
        // on-screen position.
        if (FPDF_GetFormType(document) != 1) return;

        // The block lives on the stack for the whole call, so its address can be passed without
        // pinning; only the version and the disable flag are set, and every callback stays zero.
        var info = new XfaInfo
        {
            Base = new FormInfo { Version = 2 },
            XfaDisabled = 1
        };
        // The environment is created and torn down on each call, so no form state carries over
        // between renders.
        var form = FPDFDOC_InitFormFillEnvironment(document, (IntPtr)(&info));
        // With no environment there is nothing to draw, and the already rendered page is left as
        // it is.
        if (form == 0) return;
        // Nested finally blocks undo the steps in reverse order, page notification first and
        // environment last, even if drawing throws.
        try
        {
            FORM_OnAfterLoadPage(page, form);
            // Offsets are negated: for left 100 and top 50 the widgets are drawn at -100, -50, so
            // the page point under screen pixel 100, 50 lands on the bitmap origin. Rotation is
            // fixed at 0.
            try { FPDF_FFLDraw(form, bitmap, page, -left, -top, width, height, 0, FPDF_ANNOT); }
            finally { FORM_OnBeforeClosePage(page, form); }
        }
        finally { FPDFDOC_ExitFormFillEnvironment(form); }
        // Keeps the local alive until after the environment has been exited.
        GC.KeepAlive(info);
    }

    /// <summary>The form-fill information block, followed by the XFA callbacks.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XfaInfo
    {
        /// <summary>
        /// Base comes first, so a pointer to an XfaInfo is also a pointer to the FormInfo the
        /// engine reads; XfaDisabled and the extra callbacks follow in the engine's field order.
        /// </summary>
        public FormInfo Base;
        public int XfaDisabled;
        /// <summary>
        /// Callbacks left unset stay zero.
        /// </summary>
        public IntPtr DisplayCaret, GetCurrentPageIndex, SetCurrentPage, GotoUrl, GetPageViewRect, PageEvent,
            PopupMenu, OpenFile, Email, Upload, GetPlatform, GetLanguage, Download, Post, Put, Focus,
            UriWithModifiers;
    }

    /// <summary>The JavaScript platform block; only its version is set.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct JavaScriptInfo
    {
        /// <summary>
        /// Set to 3 by XfaForm; every callback pointer stays zero.
        /// </summary>
        public int Version;
        public IntPtr Alert, Beep, Response, FilePath, Mail, Print, Submit, GotoPage, Browse, Embedder, Isolate;
        public uint V8Slot;
    }

    // Delegates must outlive the form environment: PDFium keeps the pointers, and a collected delegate becomes
    // a callback into reclaimed memory. XfaForm therefore keeps them in fields for the whole document.
    [StructLayout(LayoutKind.Sequential)]
    private struct FormInfo
    {
        /// <summary>
        /// Both users set this to 2; the fields below are told apart only by sequential position,
        /// so their order must follow the engine's block exactly.
        /// </summary>
        public int Version;
        public IntPtr Release, Invalidate, OutputSelectedRect, SetCursor, SetTimer, KillTimer, GetLocalTime,
            OnChange;
        /// <summary>
        /// GetPage, GetCurrentPage and GetRotation are the FormInfo callbacks XfaForm fills.
        /// </summary>
        public IntPtr GetPage;
        public IntPtr GetCurrentPage;
        public IntPtr GetRotation;
        /// <summary>
        /// JavaScriptPlatform holds the address of an unmanaged JavaScriptInfo block rather than a
        /// callback.
        /// </summary>
        public IntPtr ExecuteNamedAction, SetTextFieldFocus, DoUriAction, DoGoToAction, JavaScriptPlatform;
    }

    /// <summary>
    /// In each callback the first argument points at the info block; XfaForm's handlers ignore it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CurrentIndex(IntPtr self, IntPtr doc);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr CurrentPage(IntPtr self, IntPtr doc);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr PageAt(IntPtr self, IntPtr doc, int index);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void PageRect(IntPtr self, IntPtr page, out double left, out double top, out double right, out double bottom);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Rotation(IntPtr self, IntPtr page);

    /// <summary>Owns the form-fill environment and the loaded pages of one XFA document.</summary>
    internal sealed class XfaForm : IDisposable
    {
        /// <summary>
        /// The document is borrowed: Dispose closes pages and the environment but never the
        /// document, which must outlive this object.
        /// </summary>
        private readonly IntPtr doc;
        /// <summary>
        /// js and info are unmanaged blocks from AllocHGlobal, freed in Dispose; form is the
        /// environment handle, zero until created.
        /// </summary>
        private IntPtr js, info, form;
        /// <summary>
        /// Last index passed to GetPage, reported back through the current-page callbacks.
        /// </summary>
        private int currentIndex;
        /// <summary>
        /// False while FPDF_LoadXFA runs and once Dispose starts, so page requests from the engine
        /// at those times get zero instead of loading pages.
        /// </summary>
        private bool loaded;
        /// <summary>
        /// Each index is loaded once and its handle reused; every entry is closed in Dispose.
        /// </summary>
        private readonly Dictionary<int, IntPtr> pages = [];
        /// <summary>
        /// These delegate fields keep the function pointers stored in info valid for the object's
        /// lifetime.
        /// </summary>
        private readonly PageAt pageAt;
        private readonly CurrentPage currentPage;
        private readonly CurrentIndex currentPageIndex;
        private readonly Rotation rotation;
        private readonly PageRect pageRect;

        internal XfaForm(IntPtr doc)
        {
            this.doc = doc;
            // An index outside 0 to page count - 1 gets zero: with 3 pages, index 3 returns zero,
            // while index 2 loads or reuses page 2.
            pageAt = (_, _, index) => !loaded || index < 0 || index >= FPDF_GetPageCount(doc) ? 0 : GetPage(index);
            // Routes through pageAt, so the current page is also zero before loading completes.
            currentPage = (_, _) => pageAt(0, doc, currentIndex);
            currentPageIndex = (_, _) => currentIndex;
            // Every page is reported unrotated, matching the zero rotation used when drawing.
            rotation = static (_, _) => 0;
            // Reports a page view from 0, 0 to the page's width and height in points; a zero page
            // gives an all-zero rectangle.
            pageRect = static (_, page, out left, out top, out right, out bottom) =>
            {
                left = bottom = 0;
                right = page == 0 ? 0 : FPDF_GetPageWidthF(page);
                top = page == 0 ? 0 : FPDF_GetPageHeightF(page);
            };
            try
            {
                // js is allocated and filled before info because info stores its address.
                js = Marshal.AllocHGlobal(Marshal.SizeOf<JavaScriptInfo>());
                Marshal.StructureToPtr(new JavaScriptInfo { Version = 3 }, js, false);
                info = Marshal.AllocHGlobal(Marshal.SizeOf<XfaInfo>());
                // fDeleteOld is false because the memory is freshly allocated and holds no earlier
                // structure to free.
                Marshal.StructureToPtr(new XfaInfo
                {
                    Base = new FormInfo
                    {
                        Version = 2,
                        GetPage = Marshal.GetFunctionPointerForDelegate(pageAt),
                        GetCurrentPage = Marshal.GetFunctionPointerForDelegate(currentPage),
                        GetRotation = Marshal.GetFunctionPointerForDelegate(rotation),
                        JavaScriptPlatform = js
                    },
                    GetCurrentPageIndex = Marshal.GetFunctionPointerForDelegate(currentPageIndex),
                    GetPageViewRect = Marshal.GetFunctionPointerForDelegate(pageRect),
                }, info, false);
                form = FPDFDOC_InitFormFillEnvironment(doc, info);
                // The short-circuit skips FPDF_LoadXFA when no environment was created. The
                // exception thrown here is caught by the general catch below, which disposes the
                // partial state before rethrowing.
                if (form == 0 || FPDF_LoadXFA(doc) == 0)
                    throw new InvalidOperationException(UiText.Get("Il contenuto XFA non può essere aperto dal motore PDF."));
                // Set only after FPDF_LoadXFA succeeds, which opens pageAt to real page loads.
                loaded = true;
            }
            catch (EntryPointNotFoundException)
            {
                // A build without XFA fails on FPDFDOC_InitFormFillEnvironment or FPDF_LoadXFA.
                // Dispose frees the blocks already allocated, and the caller gets a clear message
                // instead of a missing-export error.
                Dispose();
                throw new InvalidOperationException(UiText.Get("Il motore PDF in uso non include il supporto XFA."));
            }
            catch { Dispose(); throw; }
        }

        /// <summary>Loads the page once, notifies the form and makes <paramref name="index"/> the current page.</summary>
        internal IntPtr GetPage(int index)
        {
            // currentIndex moves even when loading fails; a failed page is not cached, so a later
            // call tries again.
            currentIndex = index;
            if (pages.TryGetValue(index, out var cached)) return cached;
            var page = FPDF_LoadPage(doc, index);
            if (page != 0)
            {
                pages.Add(index, page);
                // Only a newly loaded page is announced to the form; cached pages were announced
                // on their first load.
                FORM_OnAfterLoadPage(page, form);
            }
            // The handle stays owned by this object; callers must not close it.
            return page;
        }

        /// <summary>
        /// Draws at offset 0, 0 with no rotation, so width and height give the page's pixel size
        /// from the bitmap's top-left corner.
        /// </summary>
        internal void Draw(IntPtr bitmap, IntPtr page, int width, int height) =>
            FPDF_FFLDraw(form, bitmap, page, 0, 0, width, height, 0, FPDF_ANNOT);

        /// <summary>The field type under the point plus its current value (empty for non-text fields).</summary>
        internal (int Type, string Value) Probe(IntPtr page, double x, double y)
        {
            // The engine returns a field type code, or -1 when no field is under the point; only
            // codes 6 and 15 go on to read a value.
            var type = FPDFPage_HasFormFieldAtPoint(form, page, x, y);
            switch (type)
            {
                case 6: case 15: break;
                default: return (type, "");
            }
            // Focusing can fail even over a field; that case reports -1, as for an empty spot.
            if (FORM_OnFocus(form, page, 0, x, y) == 0) return (-1, "");
            // The size counts bytes of UTF-16 text including the two-byte terminator, so an empty
            // field gives 2 and "ab" gives 6.
            var size = FORM_GetFocusedText(form, page, null, 0);
            // Below 2 bytes nothing valid came back, and above 65536 the read is refused to bound
            // the allocation; both return the type with an empty value.
            if (size is < 2 or > 65536) return (type, "");
            var buffer = new byte[(int)size];
            // The second call fills exactly size bytes; the field stays focused after Probe
            // returns.
            FORM_GetFocusedText(form, page, buffer, size);
            // TrimEnd strips the terminator that the byte count included.
            return (type, Encoding.Unicode.GetString(buffer).TrimEnd('\0'));
        }

        /// <summary>
        /// A non-null text replaces the field's value; null clicks at the point instead. In both
        /// cases the result is whether the final release of focus succeeded.
        /// </summary>
        internal bool SetField(IntPtr page, double x, double y, string? text)
        {
            if (text is not null)
            {
                // The whole value is selected first so that the replacement overwrites it instead of inserting.
                if (FORM_OnFocus(form, page, 0, x, y) == 0) return false;
                // A failed select-all is tolerated only when the field is empty, with a focused
                // text size of 2 bytes or less; otherwise the replacement would insert into
                // existing text, so the method gives up.
                if (FORM_SelectAllText(form, page) == 0 &&
                    FORM_GetFocusedText(form, page, null, 0) > 2) return false;
                FORM_ReplaceSelection(form, page, text);
            }
            else if (!Click(page, x, y)) return false;
            // Killing focus commits the edit or click to the field.
            return FORM_ForceToKillFocus(form) != 0;
        }

        /// <summary>Posts both events rather than short-circuiting.</summary>
        private bool Click(IntPtr page, double x, double y)
        {
            // Both events are sent before combining: with down 0 and up 1 the click still counts
            // as handled.
            var down = FORM_OnLButtonDown(form, page, 0, x, y);
            var up = FORM_OnLButtonUp(form, page, 0, x, y);
            return down != 0 || up != 0;
        }

        public void Dispose()
        {
            // Page notifications and closes need the environment, so they run only while form is
            // nonzero and before it is exited.
            if (form != 0)
            {
                // Cleared first so any engine callback during teardown gets zero instead of
                // loading a page again.
                loaded = false;
                // Every page is withdrawn from the form before any page is closed.
                foreach (var page in pages.Values) FORM_OnBeforeClosePage(page, form);
                foreach (var page in pages.Values) FPDF_ClosePage(page);
                pages.Clear();
                // The environment is exited only after its pages are gone, and form is zeroed so a
                // second Dispose skips this block.
                FPDFDOC_ExitFormFillEnvironment(form);
                form = 0;
            }
            // The blocks are freed only after the environment exits because the engine kept their
            // addresses; zeroing them makes repeated Dispose calls harmless.
            if (info != 0) { Marshal.FreeHGlobal(info); info = 0; }
            if (js != 0) { Marshal.FreeHGlobal(js); js = 0; }
        }
    }
}
