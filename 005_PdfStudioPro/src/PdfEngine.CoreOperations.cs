/*
 * Wraps the PDFium native API for whole-document work: inspecting, rendering pages, thumbnails and
 * widget patches, text search and extraction, page assembly, moving, deletion and rotation,
 * stamps, text replacement, sticky notes and building PDFs from images. Each internal entry point
 * takes the shared Gate lock, opens its own Document from a path, and disposes it before
 * returning, so no native handle outlives a call. Many methods map page coordinates to and from
 * fractions of the displayed page by asking PDFium for a square device space of 10000 or 100000
 * pixels and dividing by that size. Edits go through Edit or Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static PdfStudioPro.Pdfium;

namespace PdfStudioPro;

internal static partial class PdfEngine
{
    /// <summary>
    /// Groups the page's usable characters by the handle of the text object that draws them. A
    /// character is skipped if it has no object, is not a valid Unicode scalar, is a control
    /// character, was generated by PDFium's text layout rather than drawn, or any box or origin
    /// lookup fails. Each kept glyph stores its box as a fraction of the displayed page and its
    /// origin in page units. For example, device 25000 in the 100000 space becomes 0.25. The Rect
    /// built from two corners is normalised, so page rotation cannot give a negative size.
    /// </summary>
    static Dictionary<nint, List<CellGlyph>> ReadCellGlyphs(Page page, TextPage reader)
    {
        var results = new Dictionary<nint, List<CellGlyph>>();
        for (int index = 0, count = FPDFText_CountChars(reader.Handle); index < count; index++)
        {
            nint handle = FPDFText_GetTextObject(reader.Handle, index);
            var scalar = (int)FPDFText_GetUnicode(reader.Handle, index);
            if (handle == 0 || !Rune.TryCreate(scalar, out var rune) ||
                Rune.IsControl(rune) || FPDFText_IsGenerated(reader.Handle, index) != 0 ||
                FPDFText_GetCharOrigin(reader.Handle, index, out double x, out double y) == 0 ||
                FPDFText_GetCharBox(reader.Handle, index, out double left, out double right,
                    out double bottom, out double top) == 0 ||
                FPDF_PageToDevice(page.Handle, 0, 0, 100000, 100000, 0,
                    left, top, out int deviceLeft, out int deviceTop) == 0 ||
                FPDF_PageToDevice(page.Handle, 0, 0, 100000, 100000, 0,
                    right, bottom, out int deviceRight, out int deviceBottom) == 0)
                continue;
            var displayed = new Rect(new Point(deviceLeft / 100000.0, deviceTop / 100000.0),
                new Point(deviceRight / 100000.0, deviceBottom / 100000.0));
            // The first glyph of an object creates its list, and later glyphs of the same object
            // are appended in character order.
            if (!results.TryGetValue(handle, out var glyphs))
                results[handle] = glyphs = [];
            glyphs.Add(new(rune.ToString(), displayed, x, y));
        }
        return results;
    }

    /// <summary>
    /// Splits each listed text object so that the glyphs lying outside the cell become separate
    /// single-character text objects in the same font, size, colour and matrix. The split copies
    /// are checked against what PDFium reads back. The original objects are left in place and
    /// reactivated at the end.
    /// </summary>
    static void PreserveOutsideCell(Document doc, Page page, IReadOnlyList<nint> originals, Rect cell)
    {
        using var reader = new TextPage(page);
        Dictionary<nint, List<CellGlyph>> byObject = ReadCellGlyphs(page, reader);
        foreach (nint original in originals)
        {
            // An object with no readable glyphs on this page is passed over.
            if (!byObject.TryGetValue(original, out var current)) continue;
            CellGlyph[] preserved = current.Where(glyph =>
                !glyph.IsIn(cell) && !string.IsNullOrWhiteSpace(glyph.Text)).ToArray();
            // If every visible glyph lies inside the cell, nothing needs preserving for this
            // object.
            if (preserved.Length == 0) continue;
            // Only fill-mode text with a readable size, matrix and fill colour can be copied
            // faithfully. Anything else stops the operation instead of producing a partial copy.
            if (FPDFTextObj_GetTextRenderMode(original) != 0 ||
                FPDFTextObj_GetFontSize(original, out float fontSize) == 0 ||
                FPDFPageObj_GetMatrix(original, out PageMatrix actual) == 0 ||
                FPDFPageObj_GetFillColor(original, out uint red, out uint green,
                    out uint blue, out uint alpha) == 0)
                throw new InvalidOperationException(UiText.Get("Impossibile isolare il testo nella cella."));
            var created = new List<(nint Handle, string Text)>();
            foreach (CellGlyph glyph in preserved)
            {
                // One new object per glyph. It reuses the original font handle and size so the
                // glyph keeps its shape.
                nint target = Require(FPDFPageObj_CreateTextObj(doc.Handle,
                    FPDFTextObj_GetFont(original), fontSize));
                try
                {
                    Require(FPDFText_SetText(target, glyph.Text));
                    Require(FPDFPageObj_SetFillColor(target, red, green, blue, alpha));
                    // The original matrix gives rotation, scale and skew, and the glyph's own
                    // origin becomes the translation, so each copy lands where the glyph was
                    // drawn.
                    FPDFPageObj_Transform(target, actual.A, actual.B,
                        actual.C, actual.D, glyph.X, glyph.Y);
                    FPDFPage_InsertObject(page.Handle, target);
                    created.Add((target, glyph.Text));
                    // After InsertObject the page owns the object. Zeroing the local stops the
                    // finally block from destroying an object that is now on the page.
                    target = 0;
                }
                finally
                {
                    if (target != 0) FPDFPageObj_Destroy(target);
                }
            }
            // The original is inactive while the check runs, so the text page built next reflects
            // only the new copies at those positions.
            Require(FPDFPageObj_SetIsActive(original, 0));
            try
            {
                using var generated = new TextPage(page);
                foreach (var expected in created)
                {
                    // Each copy's read-back text, trimmed, must equal the normalised expected
                    // text. A null read is not counted as a mismatch.
                    if (ReadTextTarget(expected.Handle, generated, 0, Rect.Empty, null, false)?
                        .Text is { } actualText && actualText.Trim() !=
                        NormalizeEditableText(expected.Text))
                        throw new InvalidOperationException(
                            UiText.Get("Impossibile isolare il testo nella cella."));
                }
            }
            finally { Require(FPDFPageObj_SetIsActive(original, 1)); }
        }
    }

    /// <summary>
    /// Opens the file once and reports page count, encryption, signature count, XFA presence and
    /// form type. A non-negative security handler revision is taken as encrypted, and a negative
    /// signature count is clamped to zero.
    /// </summary>
    internal static Info Inspect(string path, string? password = null)
    {
        // Gate serialises every call into PDFium in this class.
        lock (Gate)
        {
            using var d = new Document(path, password);
            // A document with no pages is rejected here rather than failing later when a page is
            // opened.
            if (d.Count < 1)
                throw new InvalidDataException(UiText.Get("Il PDF non contiene pagine."));
            return new Info(d.Count, FPDF_GetSecurityHandlerRevision(d.Handle) >= 0,
                Math.Max(0, FPDF_GetSignatureCount(d.Handle)), d.Xfa is not null,
                FPDF_GetFormType(d.Handle) == 1);
        }
    }

    /// <summary>
    /// Renders one page of a file, with optional search highlights, by opening the document under
    /// the lock and delegating to RenderPage.
    /// </summary>
    internal static PageImage Render(string path, string? password, int index,
        double scale, int maxPixels, string query = "")
    {
        lock (Gate)
        {
            using var d = new Document(path, password);
            return RenderPage(d, index, scale, maxPixels, query);
        }
    }

    /// <summary>
    /// Renders small previews for the given page indices in one document session. The cancellation
    /// token is checked before opening and before each page.
    /// </summary>
    internal static BitmapSource[] RenderThumbnails(string path, string? password,
        int[] indices, System.Threading.CancellationToken cancellation)
    {
        lock (Gate)
        {
            cancellation.ThrowIfCancellationRequested();
            using var document = new Document(path, password);
            var results = new BitmapSource[indices.Length];
            for (int offset = 0; offset < indices.Length; offset++)
            {
                cancellation.ThrowIfCancellationRequested();
                // A scale of 1 with a 104-pixel cap gives thumbnails whose longer side is at most
                // 104 pixels. A page that fails to render leaves a null slot instead of aborting
                // the batch.
                try { results[offset] = RenderPage(document, indices[offset], 1, 104, "").Bitmap; }
                catch (InvalidOperationException)
                {
                }
                catch (InvalidDataException)
                {
                }
            }
            return results;
        }
    }

    static PageImage RenderPage(Document document, int index, double scale,
        int maxPixels, string query)
    {
        using var page = new Page(document, index);
        return RenderPage(document, page, scale, maxPixels, query);
    }

    /// <summary>
    /// Renders a full page to a frozen Bgr32 bitmap and pairs it with the page size in points and
    /// the search highlight rectangles.
    /// </summary>
    static PageImage RenderPage(Document document, Page page, double scale,
        int maxPixels, string query, bool annotations = true)
    {
        Size size = ReadPageSize(page);
        double width = size.Width, height = size.Height;
        // The requested scale is lowered when it would exceed maxPixels on the longer side. For
        // example, a 612 by 792 point page at scale 2 with maxPixels 1000 uses 1000 / 792 ≈ 1.263
        // and gives 773 by 1000 pixels.
        double actual = Math.Min(scale, maxPixels / Math.Max(width, height));
        int w = Math.Max(1, (int)Math.Round(width * actual)),
            h = Math.Max(1, (int)Math.Round(height * actual));
        var data = RenderPagePixels(document, page, w, h, new(0, 0, w, h), annotations);
        var bitmap = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr32, null,
            data, w * 4);
        // Freezing makes the bitmap usable from threads other than the one that created it.
        bitmap.Freeze();
        return new(bitmap, width, height, SearchRects(page, query));
    }

    /// <summary>
    /// Renders small pixel patches of a page, each covering a region given as fractions of the
    /// page, at the page resolution pixelWidth by pixelHeight. The document is always opened
    /// without a password.
    /// </summary>
    internal static WidgetPixels[] RenderWidgetRegions(string path, int index,
        int pixelWidth, int pixelHeight, Rect[] regions)
    {
        lock (Gate)
        {
            using var document = new Document(path, null);
            using var page = new Page(document, index);
            return [.. regions.Select(region =>
            {
                // Each region is widened by 2 pixels and clamped to the bitmap. The Clamp lower
                // bounds of left + 1 and top + 1 keep every patch at least one pixel wide and
                // high. For example, with width 1000, Left 0.1 and Right 0.2, this gives columns
                // 98 to 202.
                int left = Math.Clamp((int)Math.Floor(region.Left * pixelWidth) - 2, 0, pixelWidth - 1);
                int top = Math.Clamp((int)Math.Floor(region.Top * pixelHeight) - 2, 0, pixelHeight - 1);
                int right = Math.Clamp((int)Math.Ceiling(region.Right * pixelWidth) + 2, left + 1, pixelWidth);
                int bottom = Math.Clamp((int)Math.Ceiling(region.Bottom * pixelHeight) + 2, top + 1, pixelHeight);
                Int32Rect output = new(left, top, right - left, bottom - top);
                // The area actually rendered extends a further 8 pixels where the bitmap allows.
                // Only the inner output rectangle is copied out. In the example above, the sample
                // spans columns 90 to 210, which is 120 pixels wide.
                int halo = 8, sampleLeft = Math.Max(0, left - halo), sampleTop = Math.Max(0, top - halo);
                Int32Rect sample = new(sampleLeft, sampleTop,
                    Math.Min(pixelWidth, right + halo) - sampleLeft,
                    Math.Min(pixelHeight, bottom + halo) - sampleTop);
                byte[] sampled = RenderPagePixels(document, page, pixelWidth, pixelHeight, sample, true);
                int outputStride = output.Width * 4;
                var values = new byte[checked(outputStride * output.Height)];
                // Copies each output row from the sample. The source offset is the row inside the
                // sample times the sample width, plus the horizontal inset, all times 4 bytes per
                // pixel.
                for (int y = 0; y < output.Height; y++)
                    Buffer.BlockCopy(sampled, ((top - sampleTop + y) * sample.Width + left - sampleLeft) * 4,
                        values, y * outputStride, outputStride);
                return new WidgetPixels(output, values);
            })];
        }
    }

    /// <summary>
    /// Renders one rectangular area of a page, as if the whole page were pixelWidth by pixelHeight,
    /// into a new managed BGRX byte array.
    /// </summary>
    static byte[] RenderPagePixels(Document document, Page page, int pixelWidth,
        int pixelHeight, Int32Rect area, bool annotations)
    {
        int stride = checked(area.Width * 4);
        byte[] data = new byte[checked(stride * area.Height)];
        // The array is pinned so PDFium can write straight into it through the external-buffer
        // bitmap. It must stay pinned until the bitmap is destroyed, which is why the bitmap's
        // finally runs inside this one.
        GCHandle gc = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            nint bitmap = Require(FPDFBitmap_CreateEx(area.Width, area.Height, Bgrx,
                gc.AddrOfPinnedObject(), stride));
            try
            {
                // The page is drawn over an opaque white background, so transparent content shows
                // as white.
                FPDFBitmap_FillRect(bitmap, 0, 0, area.Width, area.Height, 0xFFFFFFFF);
                // A negative offset shifts the full-size page so that only the requested area
                // falls inside the small bitmap.
                FPDF_RenderPageBitmap(bitmap, page.Handle, -area.X, -area.Y,
                    pixelWidth, pixelHeight, 0, annotations ? DrawAnnotations : 0);
                if (annotations)
                {
                    // Form fields are drawn by the XFA handler when the document has one,
                    // otherwise by RenderForm with the same area offset.
                    if (document.Xfa is { } xfa)
                        xfa.Draw(bitmap, page.Handle, pixelWidth, pixelHeight);
                    else
                        RenderForm(document.Handle, page.Handle, bitmap, pixelWidth,
                            pixelHeight, area.X, area.Y);
                }
            }
            finally { FPDFBitmap_Destroy(bitmap); }
        }
        finally { gc.Free(); }
        return data;
    }

    /// <summary>
    /// Reads the page size in points and rejects NaN, infinite, zero or negative sizes, which would
    /// break the scale and cell arithmetic that depends on it.
    /// </summary>
    static Size ReadPageSize(Page page)
    {
        double width = FPDF_GetPageWidthF(page.Handle), height = FPDF_GetPageHeightF(page.Handle);
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
            throw new InvalidDataException(UiText.Get("Dimensioni della pagina non valide."));
        return new(width, height);
    }

    /// <summary>
    /// Returns the zero-based indices of pages whose text contains the query, checking cancellation
    /// before each page.
    /// </summary>
    internal static int[] FindPages(string path, string? password, string query,
        System.Threading.CancellationToken cancellation)
    {
        var matches = new List<int>();
        lock (Gate)
        {
            using var d = new Document(path, password);
            for (int i = 0; i < d.Count; i++)
            {
                cancellation.ThrowIfCancellationRequested();
                using var p = new Page(d, i);
                using var t = new TextPage(p);
                WithSearch(t, query, search =>
                {
                    // A single FindNext is enough, since one hit marks the whole page.
                    if (FPDFText_FindNext(search) != 0) matches.Add(i);
                });
            }
        }
        return matches.ToArray();
    }

    /// <summary>
    /// Collects highlight rectangles for the query, as fractions of the displayed page. An empty
    /// query returns none without building a text page.
    /// </summary>
    static IReadOnlyList<Rect> SearchRects(Page page, string query)
    {
        if (query.Length == 0) return [];
        using var text = new TextPage(page);
        var result = new List<Rect>();
        WithSearch(text, query, search =>
        {
            // The 1000 cap is checked between matches. The last match may add all of its
            // rectangles and go somewhat past it.
            while (result.Count < 1000 && FPDFText_FindNext(search) != 0)
            {
                // One match can span several lines, so it may produce several rectangles.
                int count = FPDFText_CountRects(text.Handle,
                    FPDFText_GetSchResultIndex(search), FPDFText_GetSchCount(search));
                for (int rect = 0; rect < count; rect++)
                {
                    if (FPDFText_GetRect(text.Handle, rect, out double left, out double top,
                        out double right, out double bottom) == 0 ||
                        FPDF_PageToDevice(page.Handle, 0, 0, 10000, 10000, 0,
                            left, top, out int x1, out int y1) == 0 ||
                        FPDF_PageToDevice(page.Handle, 0, 0, 10000, 10000, 0,
                            right, bottom, out int x2, out int y2) == 0) continue;
                    // The two corners are ordered with Min and Abs because rotation can swap them
                    // in device space.
                    result.Add(new(Math.Min(x1, x2) / 10000.0, Math.Min(y1, y2) / 10000.0,
                        Math.Abs(x2 - x1) / 10000.0, Math.Abs(y2 - y1) / 10000.0));
                }
            }
        });
        return result;
    }

    /// <summary>
    /// Opens a PDFium search with flags and start index 0, runs visit on it, and always closes the
    /// handle. If PDFium returns no handle, visit is not called.
    /// </summary>
    static void WithSearch(TextPage text, string query, Action<nint> visit)
    {
        nint search = FPDFText_FindStart(text.Handle, query, 0, 0);
        if (search == 0) return;
        try { visit(search); }
        finally { FPDFText_FindClose(search); }
    }

    /// <summary>
    /// Extracts plain text from one page when pageIndex is given, or from every page otherwise.
    /// Pages are separated by a blank line.
    /// </summary>
    internal static string ExtractText(string path, string? password = null, int? pageIndex = null)
    {
        lock (Gate)
        {
            using var d = new Document(path, password);
            var text = new StringBuilder();
            // With a selected page the loop runs exactly once, from selected to selected + 1.
            for (int i = pageIndex ?? 0; i < (pageIndex is { } selected ? selected + 1 : d.Count); i++)
            {
                using var p = new Page(d, i);
                using var t = new TextPage(p);
                if (text.Length > 0) text.Append("\r\n\r\n");
                text.Append(t.Extract());
            }
            return text.ToString();
        }
    }

    /// <summary>
    /// Plain assembly. Each source is opened without a password and must pass RequireEditable.
    /// </summary>
    internal static void Assemble(string output, params (string Path, int[]? Pages)[] sources) =>
        AssembleCore(output, sources, null);

    /// <summary>
    /// Assembly with per-path passwords. Sources are checked with RequireCombinable instead of
    /// RequireEditable.
    /// </summary>
    internal static void AssembleAuthorized(string output,
        (string Path, int[]? Pages)[] sources,
        IReadOnlyDictionary<string, string?> passwords) =>
        AssembleCore(output, sources, passwords);

    /// <summary>
    /// Opens a source and throws if it could not take part in AssembleAuthorized, so the check can
    /// run before the output is built.
    /// </summary>
    internal static void CheckCombination(string path, string? password)
    {
        lock (Gate)
        {
            using var source = new Document(path, password);
            RequireCombinable(source);
        }
    }
    /// <summary>
    /// Tests permission bit 1 &lt;&lt; 4, which is the copy and extract flag in the PDF permission
    /// word.
    /// </summary>
    internal static bool CanCopyText(string path, string? password)
    {
        lock (Gate)
        { using var source = new Document(path, password);
            return (FPDF_GetDocPermissions(source.Handle) & 1u << 4) != 0; }
    }

    /// <summary>
    /// Rejects XFA and signed documents. It then requires both the extract flag (1 &lt;&lt; 4) and
    /// the assemble flag (1 &lt;&lt; 10). If either is missing, it throws PdfPasswordException.
    /// </summary>
    static void RequireCombinable(Document source)
    {
        if (source.Xfa is not null || FPDF_GetSignatureCount(source.Handle) > 0)
            throw new InvalidOperationException(UiText.Get(
                "La combinazione richiede PDF senza firma e senza moduli XFA."));
        const uint required = 1u << 4 | 1u << 10;
        if ((FPDF_GetDocPermissions(source.Handle) & required) != required)
            throw new PdfPasswordException();
    }

    /// <summary>
    /// Builds a new document by appending, in order, the selected pages of each source, then saves
    /// it to output. The passwords argument also chooses the permission check.
    /// </summary>
    static void AssembleCore(string output, (string Path, int[]? Pages)[] sources,
        IReadOnlyDictionary<string, string?>? passwords)
    {
        lock (Gate)
        {
            using var dest = new Document(null, null);
            foreach (var (path, pages) in sources)
            {
                // A path missing from the dictionary is opened with no password. Keys must match
                // the source path exactly.
                if (passwords is null || !passwords.TryGetValue(path, out string? password))
                    password = null;
                using var src = new Document(path, password);
                if (passwords is null) src.RequireEditable();
                else RequireCombinable(src);
                // Null Pages means every page. An empty array contributes nothing and is skipped.
                int[] selected = pages ?? [.. Enumerable.Range(0, src.Count)];
                if (selected.Length == 0) continue;
                // Inserting at dest.Count appends after the pages already imported.
                Require(FPDF_ImportPagesByIndex(dest.Handle, src.Handle,
                    selected, (uint)selected.Length, dest.Count));
            }
            // Saving is refused if every source contributed zero pages.
            if (dest.Count == 0)
                throw new InvalidOperationException(UiText.Get("Seleziona almeno una pagina."));
            Save(dest, output);
        }
    }

    /// <summary>
    /// Moves the page at from so that it ends at index to, then saves to output.
    /// </summary>
    internal static void MovePage(string source, string output, int from, int to)
    {
        lock (Gate)
        {
            using var doc = new Document(source, null);
            doc.RequireEditable();
            Require(FPDF_MovePages(doc.Handle, [from], 1, to));
            Save(doc, output);
        }
    }

    /// <summary>
    /// Deletes one page. Removing the only page is refused, and the count is checked afterwards
    /// because FPDFPage_Delete reports no result.
    /// </summary>
    internal static void DeletePage(string source, string output, int index)
    {
        lock (Gate)
        {
            using var doc = new Document(source, null);
            doc.RequireEditable();
            int count = doc.Count;
            if (count < 2 || index < 0 || index >= count)
                throw new ArgumentOutOfRangeException(nameof(index));
            FPDFPage_Delete(doc.Handle, index);
            if (doc.Count != count - 1)
                throw new InvalidOperationException(UiText.Get("Impossibile eliminare la pagina."));
            Save(doc, output);
        }
    }

    /// <summary>
    /// Adds quarterTurns to the page rotation modulo 4. Adding 4 keeps the sum non-negative for
    /// turns down to -4. For example, rotation 0 with -1 gives 3.
    /// </summary>
    internal static void Rotate(string source, string output, int index, int quarterTurns) =>
        Edit(source, output, (doc, page) =>
        {
            FPDFPage_SetRotation(page.Handle,
                (FPDFPage_GetRotation(page.Handle) + quarterTurns + 4) % 4);
        }, index);

    /// <summary>
    /// Draws value as 16-point Helvetica text at a point given as fractions of the displayed page,
    /// turned with the page rotation.
    /// </summary>
    internal static void AddStamp(string source, string output, int index, double x, double y, string value)
    {
        ValidateSimpleText(value);
        Edit(source, output, (doc, page) =>
        {
            // Converts the clicked fraction into page units through the same 10000 device space
            // used for display.
            var point = DevicePoint(page, x, y);
            nint text = Require(FPDFPageObj_NewTextObj(doc.Handle, "Helvetica", 16));
            try
            {
                Require(FPDFText_SetText(text, value));
                Require(FPDFPageObj_SetFillColor(text, 0x19, 0x45, 0x9D, 0xFF));
                // The page rotation in quarter turns becomes an angle in radians for a pure
                // rotation matrix, with the converted point as translation.
                double angle = FPDFPage_GetRotation(page.Handle) * Math.PI / 2d;
                double cos = Math.Cos(angle), sin = Math.Sin(angle);
                FPDFPageObj_Transform(text, cos, sin, -sin, cos,
                    point.X, point.Y);
                FPDFPage_InsertObject(page.Handle, text);
                // Ownership passes to the page on insert, so the finally block only destroys text
                // that was never inserted.
                text = 0;
                Require(FPDFPage_GenerateContent(page.Handle));
            }
            finally
            {
                if (text != 0) FPDFPageObj_Destroy(text);
            }
        }, index);
    }

    /// <summary>
    /// Replaces the text of the one text object whose full text equals original. It then checks
    /// that the saved page's extracted text contains the replacement, and deletes the output if it
    /// does not.
    /// </summary>
    internal static void ReplaceText(string source, string output, int index, string original, string replacement)
    {
        ValidateSimpleText(original);
        ValidateSimpleText(replacement);
        Edit(source, output, (doc, page) =>
        {
            using var text = new TextPage(page);
            var matches = new List<nint>();
            for (int i = 0; i < FPDFPage_CountObjects(page.Handle); i++)
            {
                nint obj = FPDFPage_GetObject(page.Handle, i);
                if (FPDFPageObj_GetType(obj) != FPDF_PAGEOBJ_TEXT) continue;
                // The first call returns the needed size in bytes of UTF-16 including the
                // terminator. Below 2 means empty text, and above 4096 bytes the object is not
                // considered.
                uint required = FPDFTextObj_GetText(obj, text.Handle, null, 0);
                if (required < 2 || required > 4096) continue;
                var buffer = new byte[(int)required];
                FPDFTextObj_GetText(obj, text.Handle, buffer, required);
                if (Encoding.Unicode.GetString(buffer).TrimEnd('\0') == original)
                    matches.Add(obj);
            }
            // Zero or several exact matches are both refused, so an ambiguous replacement is never
            // made.
            if (matches.Count != 1)
                throw new InvalidOperationException(UiText.Get("Serve un solo blocco di testo corrispondente esattamente al testo originale."));
            Require(FPDFText_SetText(matches[0], replacement));
            Require(FPDFPage_GenerateContent(page.Handle));
        }, index);
        // Runs after Edit has saved output. The replacement must survive text extraction with the
        // original font, and if it does not, the file is removed.
        if (!ExtractText(output, null, index)
            .Contains(replacement, StringComparison.Ordinal))
        {
            File.Delete(output);
            throw new InvalidOperationException(UiText.Get("Il font originale non supporta correttamente questa sostituzione."));
        }
    }

    /// <summary>
    /// Adds a sticky note about 18 points square at the given page fraction, with value as its
    /// contents.
    /// </summary>
    internal static void AddNote(string source, string output, int index, double x, double y, string value)
    {
        Edit(source, output, (doc, page) =>
        {
            Size pageSize = ReadPageSize(page);
            // The note size becomes a fraction of the page, capped at the whole page. Clamping the
            // corner keeps the square on the page. For example, on a page 600 points wide the
            // width is 0.03, and x 0.99 moves to 0.97.
            double cellWidth = Math.Min(1d, 18d / pageSize.Width);
            double cellHeight = Math.Min(1d, 18d / pageSize.Height);
            double left = Math.Clamp(x, 0d, 1d - cellWidth);
            double top = Math.Clamp(y, 0d, 1d - cellHeight);
            var first = DevicePoint(page, left, top);
            var second = DevicePoint(page, left + cellWidth, top + cellHeight);
            // Min and Max order the converted corners, since rotation can swap which one is left
            // or bottom.
            var rect = new PdfRect
            {
                Left = (float)Math.Min(first.X, second.X),
                Bottom = (float)Math.Min(first.Y, second.Y),
                Right = (float)Math.Max(first.X, second.X),
                Top = (float)Math.Max(first.Y, second.Y)
            };
            nint note = Require(FPDFPage_CreateAnnot(page.Handle, NoteSubtype));
            try
            {
                Require(FPDFAnnot_SetRect(note, ref rect));
                Require(FPDFAnnot_SetStringValue(note, "Contents", value));
                Require(FPDFAnnot_SetStringValue(note, "T", "RG-PdfPro"));
            }
            finally { FPDFPage_CloseAnnot(note); }
        }, index);
    }

    /// <summary>
    /// Rewrites the contents of an existing note. index is the annotation's position on the page,
    /// as returned in Note, and is rechecked to still be a note.
    /// </summary>
    internal static void UpdateNote(string source, string output, int pageIndex,
        int index, string value)
    {
        Edit(source, output, (_, page) =>
        {
            nint note = Require(FPDFPage_GetAnnot(page.Handle, index));
            try
            {
                if (FPDFAnnot_GetSubtype(note) != NoteSubtype)
                    throw new InvalidOperationException(UiText.Get(
                        "La nota non è più disponibile."));
                Require(FPDFAnnot_SetStringValue(note, "Contents", value));
            }
            finally { FPDFPage_CloseAnnot(note); }
        }, pageIndex);
    }

    /// <summary>
    /// Reads the notes of one page under the lock.
    /// </summary>
    internal static Note[] GetNotes(string source, string? password, int pageIndex)
    {
        lock (Gate)
        {
            using var document = new Document(source, password);
            return ReadNotes(document, pageIndex);
        }
    }

    /// <summary>
    /// Reads the notes of every page in order, checking cancellation before each page.
    /// </summary>
    internal static Note[] GetAllNotes(string source, string? password,
        System.Threading.CancellationToken cancellation)
    {
        lock (Gate)
        {
            using var document = new Document(source, password);
            var notes = new List<Note>();
            for (int index = 0; index < document.Count; index++)
            {
                cancellation.ThrowIfCancellationRequested();
                notes.AddRange(ReadNotes(document, index));
            }
            return notes.ToArray();
        }
    }

    /// <summary>
    /// Lists the notes on a page with their contents, label, annotation index, one-based page
    /// number, and bounds as fractions of the displayed page.
    /// </summary>
    static Note[] ReadNotes(Document doc, int pageIndex)
    {
        using var page = new Page(doc, pageIndex);
        var notes = new List<Note>();
        for (int index = 0; index < FPDFPage_GetAnnotCount(page.Handle); index++)
        {
            nint annotation = FPDFPage_GetAnnot(page.Handle, index);
            if (annotation == 0) continue;
            try
            {
                if (FPDFAnnot_GetSubtype(annotation) != NoteSubtype ||
                    FPDFAnnot_GetRect(annotation, out PdfRect value) == 0) continue;
                // The rectangle goes through the 10000 device space, then is cut to the unit
                // square. A note lying wholly off the page is skipped.
                if (FPDF_PageToDevice(page.Handle, 0, 0, 10000, 10000, 0,
                        value.Left, value.Top, out int firstX, out int firstY) == 0 ||
                    FPDF_PageToDevice(page.Handle, 0, 0, 10000, 10000, 0,
                        value.Right, value.Bottom, out int secondX, out int secondY) == 0)
                    continue;
                var bounds = new Rect(new Point(firstX / 10000.0, firstY / 10000.0),
                    new Point(secondX / 10000.0, secondY / 10000.0));
                bounds.Intersect(new Rect(0, 0, 1, 1));
                if (bounds.IsEmpty) continue;
                // Contents over 1 MiB are skipped. A size of 2 bytes or less is only the
                // terminator, so the buffer stays zeroed and decodes to an empty string.
                uint required = FPDFAnnot_GetStringValue(annotation, "Contents", null, 0);
                if (required > 1048576) continue;
                var buffer = new byte[(int)required];
                if (required > sizeof(ushort))
                    FPDFAnnot_GetStringValue(annotation, "Contents", buffer, required);
                // The label is read the same way; one over 1 KiB is left out.
                uint labelSize = FPDFAnnot_GetStringValue(annotation, "T", null, 0);
                var label = new byte[labelSize is > sizeof(ushort) and <= 1024 ? (int)labelSize : 0];
                if (label.Length > 0) FPDFAnnot_GetStringValue(annotation, "T", label, labelSize);
                // The page number is stored one-based, while index stays the zero-based annotation
                // index used by UpdateNote.
                notes.Add(new(pageIndex + 1,
                    Encoding.Unicode.GetString(buffer).TrimEnd('\0'), bounds, index,
                    Encoding.Unicode.GetString(label).TrimEnd('\0')));
            }
            finally { FPDFPage_CloseAnnot(annotation); }
        }
        return notes.ToArray();
    }

    /// <summary>
    /// Creates a PDF with one page per image, scaling each image so its longer side is 841.89
    /// points. For example, 3000 by 2000 pixels gives 841.89 by about 561.26 points.
    /// </summary>
    internal static void FromImages(string output, IReadOnlyList<BitmapSource> images)
    {
        lock (Gate)
        {
            using var doc = new Document(null, null);
            foreach (var image in images)
            {
                double scale = 841.89 / Math.Max(image.PixelWidth, image.PixelHeight);
                AppendImage(doc, image, image.PixelWidth * scale, image.PixelHeight * scale);
            }
            Save(doc, output);
        }
    }

    /// <summary>
    /// Appends a page of the given size filled by the image, converted to Bgr32 and limited to 24
    /// million pixels.
    /// </summary>
    static void AppendImage(Document doc, BitmapSource source, double pageWidth, double pageHeight)
    {
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgr32, null, 0);
        // The long multiply avoids overflow before the limit check.
        if ((long)converted.PixelWidth * converted.PixelHeight > 24000000)
            throw new InvalidDataException(UiText.Get("Immagine troppo grande (massimo 24 megapixel)."));
        using var page = new Page(FPDFPage_New(doc.Handle, doc.Count, pageWidth, pageHeight));
        nint image = Require(FPDFPageObj_NewImageObj(doc.Handle));
        try
        {
            SetImageBitmap(image, converted);
            // Image objects are drawn in a unit square, so this matrix stretches the image across
            // the whole page.
            Require(FPDFImageObj_SetMatrix(image, pageWidth, 0,
                0, pageHeight, 0, 0));
            FPDFPage_InsertObject(page.Handle, image);
            // The page owns the image once inserted, so it must not be destroyed in finally.
            image = 0;
            Require(FPDFPage_GenerateContent(page.Handle));
        }
        finally { if (image != 0) FPDFPageObj_Destroy(image); }
    }

    /// <summary>
    /// Copies the image's pixels into a pinned array and sets them as the image object's bitmap.
    /// The PDFium bitmap wrapper and the pin are released afterwards in that order.
    /// </summary>
    static void SetImageBitmap(nint obj, BitmapSource image)
    {
        int width = image.PixelWidth, height = image.PixelHeight;
        int stride = checked(width * 4);
        var data = new byte[checked(stride * height)];
        image.CopyPixels(data, stride, 0);
        GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
        nint bitmap = 0;
        try
        {
            bitmap = Require(FPDFBitmap_CreateEx(width, height, Bgrx,
                handle.AddrOfPinnedObject(), stride));
            Require(FPDFImageObj_SetBitmap(0, 0, obj, bitmap));
        }
        finally
        {
            if (bitmap != 0) FPDFBitmap_Destroy(bitmap);
            handle.Free();
        }
    }

    /// <summary>
    /// Inverse of the device mapping. It turns a fraction of the displayed page into page units
    /// through a 10000 square device space, truncating to 1/10000 steps.
    /// </summary>
    static System.Windows.Point DevicePoint(Page page, double x, double y)
    {
        Require(FPDF_DeviceToPage(page.Handle, 0, 0, 10000, 10000, 0,
            (int)(x * 10000), (int)(y * 10000), out double pageX, out double pageY));
        return new(pageX, pageY);
    }
}
