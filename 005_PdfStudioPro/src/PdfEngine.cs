/*
 * Reads and edits PDF content through PDFium. It lists a page's text-markup annotations as
 * highlight areas, removes one annotation together with its linked popup, lists image objects
 * (including images inside form objects), and copies an image's pixels into a frozen WPF bitmap.
 * Every reader takes the shared Gate lock and opens its own Document and Page for the length of
 * the call, so no handle outlives one call. Areas are returned as fractions of the unrotated page
 * view (0 to 1 on each axis), with y growing downward. Image targets carry a top-level object
 * index plus a path of child indices that CopyImage follows back to the same object.
 */
using System.Buffers;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PdfStudioPro;

internal static partial class PdfEngine
{
    /// <summary>
    /// Annotation subtype codes as PDFium reports them; ReadHighlights keeps only the highlight,
    /// underline and strike-out values and passes the subtype on in each target.
    /// </summary>
    internal const int NoteSubtype = 1;
    internal const int HighlightSubtype = 9;
    internal const int UnderlineSubtype = 10;
    internal const int StrikeOutSubtype = 12;
    private const int DrawAnnotations = 0x01;
    private const int Bgrx = 3;
    private const long MaxInputBytes = 256L * 1024 * 1024;
    private const string WatermarkMark = "SelneRaWatermark";
    private const string PageNumberMark = "SelneRaPageNumber";
    private const string HeaderMark = "SelneRaHeader";
    private const string FooterMark = "SelneRaFooter";
    private const string LineShapeMark = "SelneRaLineShape";
    private const string ConvertedScan = "Reconstructed";
    /// <summary>
    /// Longest side, in pixels, that CopyImage gives an image when it resets the image matrix;
    /// larger images are scaled down to it and smaller ones keep their own size.
    /// </summary>
    private const int RestoreResolution = 2600;
    private const string OcrBackgroundMark = "SelneRaOcrBackground";
    private const string OcrIllustrationMark = "SelneRaOcrIllustration";
    private const double ContinuationTop = 0.055;
    private const double ContinuationBottom = 0.95;
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFAnnot_GetColor(nint annotation, int colorType,
        out uint red, out uint green, out uint blue, out uint alpha);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern nuint FPDFAnnot_CountAttachmentPoints(nint annotation);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFAnnot_GetAttachmentPoints(nint annotation, nuint index,
        out AnnotationQuad quad);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFPage_RemoveAnnot(nint page, int index);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFPage_GetAnnotIndex(nint page, nint annotation);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern nint FPDFAnnot_GetLinkedAnnot(nint annotation,
        [MarshalAs(UnmanagedType.LPStr)] string key);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFPageObj_GetMatrix(nint item, out Pdfium.PageMatrix matrix);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFImageObj_GetImagePixelSize(nint image, out uint width, out uint height);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern nint FPDFImageObj_GetRenderedBitmap(nint document, nint page, nint image);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern nint FPDFImageObj_GetBitmap(nint image);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFBitmap_GetWidth(nint bitmap);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFBitmap_GetHeight(nint bitmap);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFBitmap_GetStride(nint bitmap);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFBitmap_GetFormat(nint bitmap);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern nint FPDFBitmap_GetBuffer(nint bitmap);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFText_IsGenerated(nint text, int index);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFText_GetCharOrigin(nint text, int index, out double x, out double y);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern uint FPDF_GetDocPermissions(nint document);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern uint FPDFText_GetUnicode(nint page, int index);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFText_GetCharBox(nint page, int index, out double left, out double right,
        out double bottom, out double top);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFFont_GetWeight(nint font);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern nint FPDFText_LoadFont(nint document, byte[] data, uint size, int type, int cid);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern void FPDFFont_Close(nint font);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern nint FPDFPageObj_CreateNewRect(float x, float y, float width, float height);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFPath_SetDrawMode(nint path, int fill, int stroke);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFTextObj_GetTextRenderMode(nint text);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFPageObj_CountMarks(nint obj);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern nint FPDFPageObj_GetMark(nint obj, uint index);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern nint FPDFPageObj_AddMark(nint obj, [MarshalAs(UnmanagedType.LPStr)] string name);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFPageObjMark_GetName(nint mark, [Out] byte[] buffer, uint length, out uint actual);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFPageObjMark_GetParamStringValue(nint mark, [MarshalAs(UnmanagedType.LPStr)] string key, [Out] byte[] buffer, uint length, out uint actual);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFPageObjMark_SetStringParam(nint doc, nint obj, nint mark,
        [MarshalAs(UnmanagedType.LPStr)] string key, [MarshalAs(UnmanagedType.LPStr)] string value);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern nint FPDFTextObj_GetFont(nint item);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern nuint FPDFFont_GetFamilyName(nint font, [Out] byte[] name, nuint length);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern nuint FPDFFont_GetBaseFontName(nint font, [Out] byte[] name, nuint length);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern nint FPDFPageObj_CreateTextObj(nint document, nint font, float size);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFPageObj_GetFillColor(nint item, out uint r, out uint g, out uint b, out uint a);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFLink_Enumerate(nint page, ref int start, out nint link);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFLink_GetAnnotRect(nint link, out Pdfium.PdfRect rectangle);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern nint FPDFLink_GetDest(nint document, nint link);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern nint FPDFLink_GetAction(nint link);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern uint FPDFAction_GetType(nint action);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern nint FPDFAction_GetDest(nint document, nint action);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFDest_GetDestPageIndex(nint document, nint destination);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFDest_GetLocationInPage(nint destination, out int hasX, out int hasY,
        out int hasZoom, out float x, out float y, out float zoom);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDF_RenderPage(nint dc, nint page, int x, int y, int width, int height,
        int rotate, int flags);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFPage_InsertObjectAtIndex(nint page, nint item, nuint index);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFImageObj_LoadJpegFileInline(nint pages, int count, nint image, ref PdfMemoryFile file);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFFormObj_CountObjects(nint form);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern nint FPDFFormObj_GetObject(nint form, int index);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern nint FPDFText_GetTextObject(nint textPage, int index);
    [DllImport(Pdfium.Library, CallingConvention = CallingConvention.StdCall)]
    private static extern int FPDFText_HasUnicodeMapError(nint textPage, int index);
    /// <summary>
    /// Shared by every PDFium entry point in this class; PDFium is not thread-safe, so all document
    /// work runs under this one lock.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// The index of each returned target is the annotation's position on the page at read time, and
    /// appearanceColor receives that same index. Targets come out in descending index order because
    /// the loop walks from the last annotation down.
    /// </summary>
    internal static HighlightTarget[] ReadHighlights(string source, string password, int index,
        Func<int, Color?>? appearanceColor = null)
    {
        lock (Gate)
        {
            using var document = new Document(source, password);
            using var page = new Page(document, index);
            var targets = new List<HighlightTarget>();
            var count = Pdfium.FPDFPage_GetAnnotCount(page.Handle);
            // Each handle from FPDFPage_GetAnnot is closed in the finally block, including when
            // the loop skips the annotation with continue.
            for (var annotation = count - 1; annotation >= 0; annotation--)
            {
                var item = Pdfium.FPDFPage_GetAnnot(page.Handle, annotation);
                if (item == 0)
                    continue;

                try
                {
                    var subtype = Pdfium.FPDFAnnot_GetSubtype(item);
                    if (subtype is not HighlightSubtype and not UnderlineSubtype and not StrikeOutSubtype)
                        continue;

                    var areas = new List<Rect>();
                    // Maps a page-space box into a 10000 by 10000 device space with no rotation,
                    // then divides by 10000 to get view fractions. Passing the left-top and
                    // right-bottom corners fits device y growing downward. For example, a box
                    // across the right half of the page maps to x from 5000 to 10000, which gives
                    // 0.5 to 1. The result is clipped to the unit square, and empty or zero-width
                    // areas are dropped.
                    void AddBounds(float left, float bottom, float right, float top)
                    {
                        if (Pdfium.FPDF_PageToDevice(page.Handle, 0, 0, 10000, 10000, 0, left,
                                top, out var x1, out var y1) == 0 ||
                            Pdfium.FPDF_PageToDevice(page.Handle, 0, 0, 10000, 10000, 0, right,
                                bottom, out var x2, out var y2) == 0)
                            return;

                        var area = new Rect(new Point(x1 / 10000d, y1 / 10000d),
                            new Point(x2 / 10000d, y2 / 10000d));
                        area.Intersect(new Rect(0, 0, 1, 1));
                        if (!area.IsEmpty && area.Width > 0 && area.Height > 0)
                            areas.Add(area);
                    }

                    // Each attachment quad, usually one per marked line of text, becomes its own
                    // area: the axis-aligned box around its four corners. A quad that cannot be
                    // read is skipped.
                    var attachmentPointCount = FPDFAnnot_CountAttachmentPoints(item);
                    for (nuint point = 0; point < attachmentPointCount; point++)
                    {
                        if (FPDFAnnot_GetAttachmentPoints(item, point, out var quad) == 0)
                            continue;
                        AddBounds(Math.Min(Math.Min(quad.X1, quad.X2), Math.Min(quad.X3, quad.X4)),
                            Math.Min(Math.Min(quad.Y1, quad.Y2), Math.Min(quad.Y3, quad.Y4)),
                            Math.Max(Math.Max(quad.X1, quad.X2), Math.Max(quad.X3, quad.X4)),
                            Math.Max(Math.Max(quad.Y1, quad.Y2), Math.Max(quad.Y3, quad.Y4)));
                    }

                    // Falls back to the annotation rectangle only when no quad produced an area.
                    // If that also gives nothing, the annotation is left out of the result.
                    if (areas.Count == 0 &&
                        Pdfium.FPDFAnnot_GetRect(item, out var rectangle) != 0)
                        AddBounds(rectangle.Left, rectangle.Bottom, rectangle.Right, rectangle.Top);
                    if (areas.Count == 0)
                        continue;

                    // Color type 0 reads the annotation's main color. If PDFium cannot read it,
                    // the caller's appearanceColor callback decides, and yellow is used when that
                    // is null or returns null. Alpha is ignored.
                    var color = FPDFAnnot_GetColor(item, 0, out var red, out var green,
                        out var blue, out _) == 0
                        ? appearanceColor?.Invoke(annotation) ?? Colors.Yellow
                        : Color.FromRgb((byte)red, (byte)green, (byte)blue);
                    targets.Add(new HighlightTarget(annotation, areas.ToArray(), subtype, color));
                }
                finally
                {
                    Pdfium.FPDFPage_CloseAnnot(item);
                }
            }
            return targets.ToArray();
        }
    }

    /// <summary>
    /// Deletes the annotation at index on the given page through Edit, writing the result to
    /// output, and also deletes the popup it links to. The subtype check throws when the annotation
    /// at that index no longer has the expected subtype, for example when the page changed after
    /// the annotation was read.
    /// </summary>
    internal static void RemoveAnnotation(string source, string output, int pageIndex,
        int index, int subtype) =>
        Edit(source, output, (_, page) =>
        {
            var annotation = Require(Pdfium.FPDFPage_GetAnnot(page.Handle, index));
            var popupIndex = -1;
            try
            {
                if (Pdfium.FPDFAnnot_GetSubtype(annotation) != subtype)
                    throw new InvalidOperationException(UiText.Get("L’annotazione selezionata non è più disponibile."));
                // A popup index is recorded only when the linked annotation's subtype is 16. Both
                // handles are closed before anything is removed.
                var popup = FPDFAnnot_GetLinkedAnnot(annotation, "Popup");
                if (popup != 0)
                {
                    try
                    {
                        if (Pdfium.FPDFAnnot_GetSubtype(popup) == 16)
                            popupIndex = FPDFPage_GetAnnotIndex(page.Handle, popup);
                    }
                    finally
                    {
                        Pdfium.FPDFPage_CloseAnnot(popup);
                    }
                }
            }
            finally
            {
                Pdfium.FPDFPage_CloseAnnot(annotation);
            }
            // Removal goes from the higher index to the lower because deleting shifts later
            // indices down. With index 3 and popup 7, it removes 7 and then 3; with popup 2, it
            // removes 3 and then 2. If the popup index equals index, only one removal happens.
            if (popupIndex >= 0 && popupIndex != index)
                Require(FPDFPage_RemoveAnnot(page.Handle, Math.Max(index, popupIndex)));
            Require(FPDFPage_RemoveAnnot(page.Handle, popupIndex >= 0 ? Math.Min(index, popupIndex) : index));
        }, pageIndex);

    /// <summary>
    /// Each target keeps the top-level object index, its view bounds, and the child-index path into
    /// nested forms (null for a top-level image). It also records whether the image carries the OCR
    /// illustration mark.
    /// </summary>
    internal static ImageTarget[] ReadImages(string path, string password, int index,
        bool includeNested = false, bool includeScanBackground = false)
    {
        lock (Gate)
        {
            using var document = new Document(path, password);
            using var page = new Page(document, index);
            var targets = new List<ImageTarget>();
            // hierarchy is the product of the enclosing form matrices. It is a struct passed by
            // value, so Prepend only changes this call's copy and each sibling form starts from
            // its parent's matrix.
            void Visit(nint item, int root, int[] children, System.Windows.Media.Matrix hierarchy)
            {
                var type = Pdfium.FPDFPageObj_GetType(item);
                if (type == Pdfium.FPDF_PAGEOBJ_IMAGE && GetImageViewBounds(page, item, hierarchy, out var bounds))
                {
                    bounds.Intersect(new Rect(0, 0, 1, 1));
                    // Images no larger than 0.002 of the view in width or height after clipping
                    // are ignored.
                    if (!bounds.IsEmpty && bounds.Width > 0.002 && bounds.Height > 0.002)
                    {
                        var kind = OcrImageKind(item);
                        // Images marked as OCR background are left out unless
                        // includeScanBackground is set. A top-level one is instead split into
                        // regions by ScanImageTargets. A nested background image adds no target.
                        if (kind != OcrBackgroundMark || includeScanBackground)
                        {
                            targets.Add(new ImageTarget(root, bounds, children.Length == 0 ? null : children,
                                kind == OcrIllustrationMark));
                            return;
                        }
                        else if (children.Length == 0)
                        {
                            targets.AddRange(ScanImageTargets(item, root, bounds));
                            return;
                        }
                    }
                }
                else if (includeNested && type == (int)PageObjectType.Form && children.Length < 12 &&
                         FPDFPageObj_GetMatrix(item, out var matrix) != 0)
                {
                    var nested = new System.Windows.Media.Matrix(matrix.A, matrix.B, matrix.C, matrix.D,
                        matrix.E, matrix.F);
                    hierarchy.Prepend(nested);
                    // Children are visited from last to first, matching the reverse order used at
                    // the top level.
                    for (var childIndex = FPDFFormObj_CountObjects(item) - 1; childIndex >= 0; childIndex--)
                    {
                        var child = FPDFFormObj_GetObject(item, childIndex);
                        Visit(child, root, [.. children, childIndex], hierarchy);
                    }
                }
            }
            for (var item = Pdfium.FPDFPage_CountObjects(page.Handle) - 1; item >= 0; item--)
                Visit(Pdfium.FPDFPage_GetObject(page.Handle, item), item, Array.Empty<int>(),
                    System.Windows.Media.Matrix.Identity);
            return targets.ToArray();
        }
    }

    /// <summary>
    /// Gets the object's bounds in its own coordinate space and maps all four corners through the
    /// form hierarchy and then into view fractions. The union of the corners covers rotated or
    /// skewed placements. It returns false, with area left empty, if the bounds or any corner
    /// mapping fail.
    /// </summary>
    private static bool GetImageViewBounds(Page page, nint item,
        System.Windows.Media.Matrix hierarchy, out Rect area)
    {
        area = Rect.Empty;
        if (Pdfium.FPDFPageObj_GetBounds(item, out var left, out var bottom, out var right,
            out var top) == 0)
            return false;
        foreach (var point in new[]
        {
            new Point(left, bottom), new Point(left, top), new Point(right, bottom), new Point(right, top)
        })
        {
            var transformed = hierarchy.Transform(point);
            if (Pdfium.FPDF_PageToDevice(page.Handle, 0, 0, 10000, 10000, 0,
                    transformed.X, transformed.Y, out var x, out var y) == 0)
                return false;
            // Union of an empty Rect with the first point gives a zero-size rect at that point;
            // the later corners widen it.
            area.Union(new Point(x / 10000d, y / 10000d));
        }
        return true;
    }

    /// <summary>
    /// Returns a frozen bitmap of the image at target, following target.Children through nested
    /// forms. The rendered bitmap is used unless originalPixels is set or the target is a scan
    /// region; a scan region is cropped out of the raw pixels.
    /// </summary>
    internal static BitmapSource CopyImage(string path, string password, int index, ImageTarget target,
        bool originalPixels = false, bool withoutRotation = false)
    {
        lock (Gate)
        {
            using var document = new Document(path, password);
            // The copy is refused when bit 0x10 of the document permissions is clear.
            if ((FPDF_GetDocPermissions(document.Handle) & 0x10) == 0)
                throw new InvalidOperationException(UiText.Get("Il PDF limita la copia dei contenuti."));
            using var page = new Page(document, index);
            var item = Require(Pdfium.FPDFPage_GetObject(page.Handle, target.Index));
            foreach (var child in target.Children ?? Array.Empty<int>())
                item = Require(FPDFFormObj_GetObject(item, child));
            if (Pdfium.FPDFPageObj_GetType(item) != Pdfium.FPDF_PAGEOBJ_IMAGE)
                throw new InvalidOperationException(UiText.Get("Immagine non disponibile."));
            // For a framed target, the image matrix is replaced by a plain scale with no rotation
            // or skew, so that the rendered bitmap comes out upright. For example, a 5200 by 3000
            // image gives scale 0.5 and a 2600 by 1500 matrix, while a 1200 by 800 image keeps
            // scale 1. Math.Max keeps each side at least 1.
            if (withoutRotation && target.Frame is not null)
            {
                if (FPDFImageObj_GetImagePixelSize(item, out var width, out var height) == 0 ||
                    width == 0 || height == 0)
                    throw new InvalidOperationException(UiText.Get("Dimensioni dell’immagine non supportate."));
                var scale = Math.Min(1, RestoreResolution / (double)Math.Max(width, height));
                Require(Pdfium.FPDFImageObj_SetMatrix(item, Math.Max(1, Math.Round(width * scale)), 0, 0,
                    Math.Max(1, Math.Round(height * scale)), 0, 0));
            }
            // If the rendered bitmap cannot be produced, this falls back to the image's own
            // decoded bitmap. Require makes that fallback throw if it also fails.
            var bitmap = !originalPixels && target.ScanRegion is null
                ? FPDFImageObj_GetRenderedBitmap(document.Handle, page.Handle, item) : 0;
            if (bitmap == 0)
                bitmap = Require(FPDFImageObj_GetBitmap(item));
            try
            {
                var bitmapWidth = FPDFBitmap_GetWidth(bitmap);
                var bitmapHeight = FPDFBitmap_GetHeight(bitmap);
                var stride = FPDFBitmap_GetStride(bitmap);
                // The limit is 30,000,000 pixels: 6000 by 5000 passes, while 6000 by 5001 throws.
                // The long multiplication keeps huge dimensions from overflowing before the
                // comparison.
                if (bitmapWidth < 1 || bitmapHeight < 1 ||
                    bitmapWidth * (long)bitmapHeight > 30_000_000 || stride < 1)
                    throw new InvalidOperationException(UiText.Get("Dimensioni dell’immagine non supportate."));
                var format = FPDFBitmap_GetFormat(bitmap);
                // PDFium bitmap format codes are mapped to WPF pixel formats of the same layout;
                // any other code throws.
                var pixelFormat = format switch
                {
                    1 => PixelFormats.Gray8,
                    2 => PixelFormats.Bgr24,
                    3 => PixelFormats.Bgr32,
                    4 => PixelFormats.Bgra32,
                    5 => PixelFormats.Pbgra32,
                    _ => throw new InvalidOperationException(UiText.Get("Formato immagine non supportato."))
                };
                // The buffer is copied into a managed array before the finally block destroys the
                // PDFium bitmap. checked turns an overflowing stride times height into an
                // exception rather than a wrong length.
                var pixels = new byte[checked(stride * bitmapHeight)];
                Marshal.Copy(Require(FPDFBitmap_GetBuffer(bitmap)), pixels, 0, pixels.Length);
                var copy = BitmapSource.Create(bitmapWidth, bitmapHeight, 96, 96, pixelFormat,
                    null, pixels, stride);
                // The crop rectangle in pixels comes from ScanPixels.PixelBounds using the scan
                // region and the bitmap size.
                if (target.ScanRegion is { } scanRegion)
                    copy = new CroppedBitmap(copy, ScanPixels.PixelBounds(bitmapWidth, bitmapHeight,
                        scanRegion, 0));
                // Freezing makes the bitmap read-only, so it can be used on a thread other than
                // the one that created it.
                copy.Freeze();
                return copy;
            }
            finally
            {
                // The bitmap is destroyed on every path, whether rendered or raw, including when a
                // size or format check throws.
                Pdfium.FPDFBitmap_Destroy(bitmap);
            }
        }
    }
}
