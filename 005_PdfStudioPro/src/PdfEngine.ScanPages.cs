/*
 * Draws measured text rows as marked PDFium text objects, rebuilds inline runs and paragraphs from
 * native glyph rows, and runs page-level work on scanned pages: tone adjustment, splitting each
 * page into two halves, straightening, and building a PDF from image files. It also reads visible
 * text ink for spreadsheet use, and it finds and writes recognized tables as marked vector paths
 * with text. Each entry point takes the Gate lock, opens a Document, edits pages through PDFium
 * and, where it writes, saves to the output path last. Studio data travels in content-mark string
 * parameters such as "Id", "Data" and "Figures", and the readers check these values before using
 * them.
 */
using CydeVan;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using static PdfStudioPro.Pdfium;

namespace PdfStudioPro;

/// <summary>
/// In-process CydeVan/PDFium access. Every native call is serialized and never owns UI objects.
/// </summary>
internal static partial class PdfEngine
{
    /// <summary>
    /// Writes every piece of every row as its own text object, walking rows top to bottom. The
    /// running y and x offsets are in page units and are divided by the page size to give
    /// normalized positions inside box.Bounds. All objects share one group id, so SetStudioBlock
    /// ties them together as one block.
    /// </summary>
    private static void DrawInlineRows(Document doc, Page page, BoxText box)
    {
        var rows = box.InlineRows;
        // A new id is made on every call, so each redraw forms a separate group.
        var groupId = Guid.NewGuid().ToString("N");
        var bounds = EncodeTextBounds(box.Bounds);
        // The edited text and the inline paragraphs are encoded once here. They are attached only
        // to the first object inserted, because both are cleared after that first insertion.
        string? text = box.EditableContent is { } edited
            ? Convert.ToBase64String(Encoding.UTF8.GetBytes(edited))
            : null;
        string? inline = box.InlineParagraphs is { Length: > 0 } values
            ? EncodeInline(values)
            : null;
        // Studio text follows rotated pages so its measured lines remain selectable after save.
        double radians = Pdfium.FPDFPage_GetRotation(page.Handle) * Math.PI / 2;
        // For a rotation value of 1 the angle is π/2, which gives cos ≈ 0 and sin = 1, so every
        // glyph is turned a quarter turn with the page.
        double cos = Math.Cos(radians), sin = Math.Sin(radians);
        var size = ReadPageSize(page);
        // Rows start 3 units below the top of the box, and x starts 4 units in from the left, plus
        // any indent.
        double y = 3;
        // Each face is embedded once per call and reused by every piece that needs it. The finally
        // block disposes all of them whether drawing succeeds or throws.
        var fonts = new Dictionary<string, EmbeddedTextFont>();
        try
        {
            foreach (var row in rows)
            {
                y += row.Before;
                // Worked example: Bounds.Y = 0.1, page height 800, y = 3, Before = 0 and Baseline
                // = 12 give rowY = 0.1 + 15/800 = 0.11875, the normalized baseline of the row.
                double rowY = box.Bounds.Y + (y + row.Baseline) / size.Height;
                // x stays in page units here. It becomes normalized only when it is divided by the
                // page width to place each piece.
                double x = 4 + row.Indent;
                // Native editors cannot follow arbitrary text onto another page. Preserve the
                // document rather than silently truncating the rest of the paragraph.
                if (rowY > box.Bounds.Bottom + 0.001)
                    throw new InvalidOperationException(UiText.Get("Il testo supera l’area della pagina."));
                foreach (var piece in row.Pieces)
                {
                    var (value, font) = piece.Run;
                    // A blank piece creates no object but still advances x, so the pieces after it
                    // keep their measured spacing.
                    if (string.IsNullOrWhiteSpace(value)) { x += piece.Width; continue; }
                    // A negative match means the family is unknown, and the first entry of
                    // TextFace.All is used instead. FontForText then chooses the face from that
                    // PDF name, this piece's text and its bold and italic flags.
                    int family = TextFace.Match(font.Family);
                    string face = TextFace.FontForText(
                        (family >= 0 ? TextFace.All[family] : TextFace.All[0]).PdfName(
                            font.Bold, font.Italic), new[] { value }, font.Bold, font.Italic);
                    if (!fonts.TryGetValue(face, out EmbeddedTextFont? embedded))
                        fonts[face] = embedded = new EmbeddedTextFont(doc.Handle, face);
                    // Until it is inserted, this object belongs to this method. The finally block
                    // destroys it on any failure before insertion.
                    nint text_object = Require(FPDFPageObj_CreateTextObj(doc.Handle, embedded.Handle, (float)font.Points));
                    try
                    {
                        Require(Pdfium.FPDFText_SetText(text_object, value));
                        Require(Pdfium.FPDFPageObj_SetFillColor(
                            text_object, font.R, font.G, font.B, 255));
                        var point = DevicePoint(page, box.Bounds.X + x / size.Width, rowY);
                        // Applies the rotation and then moves the origin to the device point, so
                        // the baseline starts at the measured position on a rotated page.
                        Pdfium.FPDFPageObj_Transform(text_object, cos, sin, -sin, cos, point.X, point.Y);
                        SetStudioBlock(doc.Handle, text_object, groupId, bounds, text,
                            row.Height, row.Alignment, font.Bold, font.Italic);
                        // The Scan and Inline parameters are written onto the object's first mark.
                        nint mark = FPDFPageObj_GetMark(text_object, 0);
                        if (box.ScanText)
                            Require(FPDFPageObjMark_SetStringParam(
                                doc.Handle, text_object, mark, "Scan", "1"));
                        if (inline != null)
                            Require(FPDFPageObjMark_SetStringParam(
                                doc.Handle, text_object, mark, "Inline", inline));
                        // Clearing these after the first object means later pieces carry no copy
                        // of the full edited text or the inline paragraph data.
                        text = null;
                        inline = null;
                        Pdfium.FPDFPage_InsertObject(page.Handle, text_object);
                        // After insertion the page owns the object. Zeroing the handle stops the
                        // finally block from destroying it.
                        text_object = 0;
                    }
                    finally
                    {
                        if (text_object != 0) Pdfium.FPDFPageObj_Destroy(text_object);
                    }
                    x += piece.Width;
                }
                y += row.Height;
            }
        }
        finally
        {
            // Disposes the embedded font wrappers once every object that uses them has been
            // inserted or discarded.
            foreach (var font in fonts.Values) font.Dispose();
        }
    }

    /// <summary>
    /// Converts glyphs from one PDFium row into inline runs while preserving sub/superscripts and
    /// the horizontal geometry that was measured locally. They may be written back as fluid text.
    /// </summary>
    private static InlineRun[] NativeRuns(TextTarget[] row, double pageHeight)
    {
        // Glyphs are trimmed, and glyphs that are only whitespace are skipped without becoming the
        // previous glyph. A word break comes either from whitespace at the edge of the raw text or
        // from a measured gap.
        var runs = new List<InlineRun>();
        TextTarget? previous = null;
        foreach (var glyph in row)
        {
            string value = glyph.Text.Trim();
            if (value.Length == 0) continue;
            if (previous is { } before)
            {
                // Checks the raw, untrimmed text, so a trailing space on the previous glyph or a
                // leading space on this one adds a space run.
                bool before_space = char.IsWhiteSpace(before.Text[^1]) || char.IsWhiteSpace(glyph.Text[0]);
                // A visible layout gap is often one PDF space glyph plus text-matrix advance.
                bool gap = (glyph.Bounds.Left - before.Bounds.Right) * pageHeight >
                    Math.Min(before.Size, glyph.Size) * .17;
                // Worked example with sizes 10 and 12: the threshold is 1.7. A normalized gap of
                // .003 times a page height of 800 is 2.4, which inserts a space; a gap of .002
                // gives 1.6, which does not. The space takes the previous glyph's font.
                if (before_space || gap)
                    AppendNativeRun(runs, " ", FontOf(before));
            }
            // Adjacent text in the same font is merged, so there is one run per change of font
            // rather than one run per glyph.
            AppendNativeRun(runs, value, FontOf(glyph));
            previous = glyph;
        }
        return runs.ToArray();
    }

    /// <summary>
    /// Joins the rows into one paragraph and drops empty rows. The first kept row gets no
    /// separator, because no run exists before it.
    /// </summary>
    private static InlineParagraph JoinNativeLines(
        IEnumerable<InlineRun[]> rows, BoxAlignment alignment, double leading)
    {
        var runs = new List<InlineRun>();
        foreach (var row in rows.Where(row => row.Length > 0))
        {
            var previous = runs.LastOrDefault();
            if (previous != null)
            {
                // A trailing soft hyphen joins the word across lines; otherwise the break becomes a space.
                if (previous.Text.EndsWith('\u00AD'))
                    runs[^1] = previous with { Text = previous.Text[..^1] };
                else
                    AppendNativeRun(runs, " ", previous.Font);
            }
            foreach (var run in row)
                AppendNativeRun(runs, run.Text, run.Font);
        }
        // Native paragraphs already contain every visual wrap as a rendered space; do not add their
        // source PDF line breaks back as another soft wrap. Later inline edits are local override
        // paragraphs, so the native text still wraps after one Enter.
        return new InlineParagraph(runs.ToArray(), alignment, 0, leading, false);
    }

    /// <summary>
    /// Appends to the last run when its font compares equal with ==. Otherwise, including when the
    /// list is empty, it adds a new run.
    /// </summary>
    private static void AppendNativeRun(
        List<InlineRun> runs, string value, InlineFont font)
    {
        var previous = runs.LastOrDefault();
        if (previous != null && previous.Font == font)
            runs[^1] = previous with { Text = previous.Text + value };
        else
            runs.Add(new InlineRun(value, font));
    }

    /// <summary>
    /// Adjusts only locally recognized paper/scan images.
    /// </summary>
    /// <returns>Number of flattened scan/photo pages changed.</returns>
    internal static int AdjustScanPages(
        string input, string output, int[] pages, ScanTone tone, CancellationToken cancellation)
    {
        // Pages without recognized scan layers are skipped. Cancellation is checked before each
        // page and before saving, so a cancelled run writes no output.
        lock (Gate)
        {
            using var document = new Document(input, null);
            // Both checks run before any page is touched, so an uneditable document or a bad
            // selection fails without doing any work.
            document.RequireEditable();
            ValidateSelection(pages, document.Count);
            int changed = 0;
            foreach (int index in pages)
            {
                cancellation.ThrowIfCancellationRequested();
                using var page = new Page(document, index);
                ScanLayers? layers = FindScanLayers(page);
                // A null result means the page is not a recognized scan, and it is left unchanged.
                if (layers == null) continue;
                // The page is rendered from its current content before the old images are removed,
                // so the tone is applied to what the page shows now.
                BitmapSource bitmap = RenderPage(
                    document, page, 4, RestoreResolution, "", true).Bitmap;
                BitmapSource result = tone.Apply(bitmap, cancellation);
                foreach (nint image in layers.Images)
                {
                    // Removing an object hands it back to this code, so it must also be destroyed.
                    Require(Pdfium.FPDFPage_RemoveObject(page.Handle, image));
                    Pdfium.FPDFPageObj_Destroy(image);
                }
                // The hidden layer was recognized from the original pixels; keep its geometry and text.
                InsertRestoredImage(document, page, result);
                // Content is regenerated so that removing the old images and inserting the
                // restored one reach the page stream before saving.
                Require(Pdfium.FPDFPage_GenerateContent(page.Handle));
                ++changed;
            }
            // If no selected page qualified, the method throws and no output file is saved.
            if (changed == 0)
                throw new InvalidOperationException(
                    UiText.Get("Le regolazioni sono disponibili sulle pagine scansionate o fotografiche prive di annotazioni."));
            cancellation.ThrowIfCancellationRequested();
            Save(document, output);
            return changed;
        }
    }

    /// <summary>
    /// Repaginates each selected page in two halves. The page is copied once, text outside each
    /// half is removed, and the page boxes are set to that half.
    /// </summary>
    internal static void SplitScanPages(
        string input, string output, int[] pages, bool sideBySide, CancellationToken cancellation)
    {
        // Picks whichever of min, the midpoint or max lies nearest. For a box from 0 to 612, a
        // value of 306.0002 snaps to 306.
        static float Snap(double value, float min, float max) =>
            new[] { min, min + (max - min) / 2, max }
                .MinBy(edge => Math.Abs(edge - value));

        lock (Gate)
        {
            using var document = new Document(input, null);
            // Trims one page to a normalized half. Side by side gives (0,0)-(0.5,1) for the first
            // half and (0.5,0)-(1,1) for the second. Otherwise the halves are (0,0)-(1,0.5) and
            // (0,0.5)-(1,1).
            void SetHalf(int index, bool second)
            {
                using var page = new Page(document, index);
                // A copied page may still carry the original box until the split boxes replace it.
                Require(Pdfium.FPDF_GetPageBoundingBox(page.Handle, out Pdfium.PdfRect old_box));
                double startX = sideBySide ? .5 : 0;
                double startY = sideBySide ? 0 : .5;
                var half = new Rect(
                    new Point(second ? startX : 0, second ? startY : 0),
                    new Point(second ? 1 : 1 - startX, second ? 1 : 1 - startY));
                // Objects are scanned from last to first, so removing one never shifts the index
                // of an object still to be visited.
                bool changed = false;
                // Remove only text objects outside the requested half; an object on the exact
                // divider belongs to both outputs.
                for (int objectIndex = Pdfium.FPDFPage_CountObjects(page.Handle) - 1; objectIndex >= 0; objectIndex--)
                {
                    nint item = Require(Pdfium.FPDFPage_GetObject(page.Handle, objectIndex));
                    // Only text objects are removed. Images and paths stay and are hidden by the
                    // new page boxes.
                    if (Pdfium.FPDFPageObj_GetType(item) == FPDF_PAGEOBJ_TEXT &&
                        GetPageBounds(page, item, out Rect bounds) &&
                        !bounds.IntersectsWith(half))
                    {
                        Require(Pdfium.FPDFPage_RemoveObject(page.Handle, item));
                        Pdfium.FPDFPageObj_Destroy(item);
                        changed = true;
                    }
                }
                // The page stream is rebuilt only when text was actually removed.
                if (changed) Require(Pdfium.FPDFPage_GenerateContent(page.Handle));
                // The corners are ordered with min and max below, because rotation or the y flip
                // between normalized and device space can swap them.
                var points = new[]
                {
                    DevicePoint(page, half.Left, half.Top),
                    DevicePoint(page, half.Right, half.Bottom)
                };
                // Several PDFium edits can legitimately move a corner by a floating-point epsilon
                // while describing the same paper edge. Snap each edge to the page's edges or midline.
                float left = Snap(Math.Min(points[0].X, points[1].X), old_box.Left, old_box.Right);
                float right = Snap(Math.Max(points[0].X, points[1].X), old_box.Left, old_box.Right);
                float bottom = Snap(Math.Min(points[0].Y, points[1].Y), old_box.Bottom, old_box.Top);
                float top = Snap(Math.Max(points[0].Y, points[1].Y), old_box.Bottom, old_box.Top);
                // Only a split half is published.
                Pdfium.FPDFPage_SetMediaBox(page.Handle, left, bottom, right, top);
                Pdfium.FPDFPage_SetCropBox(page.Handle, left, bottom, right, top);
            }
            // A second, unedited copy of the input is the import source. Its page indices never
            // change while pages are inserted into the document.
            using var source = new Document(input, null);
            document.RequireEditable();
            ValidateSelection(pages, document.Count);
            // Going in descending order means every page still to be processed sits below the
            // insertion point. Its index in the edited document therefore still matches its index
            // in the source.
            foreach (int index in Enumerable.Reverse(pages))
            {
                cancellation.ThrowIfCancellationRequested();
                // Inserts a copy of the page just after the original, which gives the two pages
                // that become the first and second half.
                Require(Pdfium.FPDF_ImportPagesByIndex(
                    document.Handle, source.Handle, new[] { index }, 1, index + 1));
                SetHalf(index, false);
                SetHalf(index + 1, true);
            }
            cancellation.ThrowIfCancellationRequested();
            Save(document, output);
        }
    }

    /// <summary>
    /// Finds likely illustrations from preserved raster pixels.
    /// </summary>
    internal static Rect[] ScanIllustrations(
        BitmapSource bitmap, Rect[] images, Rect[] excluded, CancellationToken cancellation) =>
        ScanIllustrations(new ScanPixels(bitmap), images, excluded, cancellation);

    /// <summary>
    /// An image rectangle counts as a figure only if each side is over 1.5% of the page, its area
    /// is under 90%, and it is not at least 62% covered by an excluded area in either direction.
    /// Duplicates are dropped, and the kept regions come first in the result.
    /// </summary>
    private static Rect[] ScanIllustrations(
        ScanPixels paper, Rect[] images, Rect[] excluded, CancellationToken cancellation)
    {
        // Text and whole-page background layers are never candidates for figure regions.
        var regions = images.Where(area =>
            area.Width > .015 && area.Height > .015 && area.Width * area.Height < .9 &&
            !excluded.Any(text => CoveredBy(area, text) || CoveredBy(text, area))).Distinct().ToArray();
        var figures = new List<Rect>(regions);
        // The kept image regions and the excluded areas are both passed on to FindIllustrations.
        figures.AddRange(paper.FindIllustrations(regions.Concat(excluded).ToArray(), cancellation));
        return figures.ToArray();
    }

    /// <summary>True when most of <paramref name="inside"/> lies within <paramref name="region"/>.</summary>
    private static bool CoveredBy(Rect inside, Rect region)
    {
        // Worked example: for inside = 0.1×0.1 (area .01), an overlap of .07×.1 = .007 meets the
        // .0062 threshold and returns true. An empty intersection always returns false.
        Rect overlap = Rect.Intersect(inside, region);
        return !overlap.IsEmpty && overlap.Width * overlap.Height >= inside.Width * inside.Height * .62;
    }

    /// <summary>
    /// Returns the name of the image's scan mark. It returns null when there is no such mark or
    /// when its name cannot be read into the 64-byte buffer.
    /// </summary>
    private static string? OcrImageKind(nint item)
    {
        nint mark = ScanImageMark(item);
        if (mark == 0) return null;
        var value = new byte[64];
        return FPDFPageObjMark_GetName(mark, value, (uint)value.Length,
                   out uint length) == 0 ? null : ReadMarkString(value, length);
    }

    /// <summary>
    /// Returns the first mark on an image object named as either the OCR background or the
    /// illustration mark. For other objects, or images without such a mark, it returns 0.
    /// </summary>
    private static nint ScanImageMark(nint item)
    {
        if (Pdfium.FPDFPageObj_GetType(item) != FPDF_PAGEOBJ_IMAGE) return 0;
        int count = FPDFPageObj_CountMarks(item);
        // PDFium reports a failed count as negative, so both zero and failure end the search.
        if (count <= 0) return 0;
        var value = new byte[64];
        for (uint index = 0; index < count; index++)
        {
            nint candidate = FPDFPageObj_GetMark(item, index);
            if (candidate != 0 &&
                FPDFPageObjMark_GetName(candidate, value, (uint)value.Length,
                    out uint length) != 0 &&
                ReadMarkString(value, length) is var kind &&
                (kind == OcrBackgroundMark || kind == OcrIllustrationMark))
                return candidate;
        }
        return 0;
    }

    private static Rect[] ReadScanIllustrations(nint mark)
    {
        // With no mark, or no Figures value within the 128_000 limit, an empty array is returned.
        string? payload = mark == 0 ? null :
            ReadStudioValue(mark, "Figures", 128_000);
        if (payload == null) return [];
        try
        {
            // Keeps only four finite numbers that form an x, y, width, height rectangle inside the
            // unit square, with a 0.00001 tolerance. [0.2,0.3,0.5,0.7] passes, because 0.7 and 1.0
            // are both within bounds. Malformed JSON yields an empty array.
            return ((JsonSerializer.Deserialize<double[][]>(payload) ?? [])
                .Where(values => values.Length == 4 && values.All(double.IsFinite) &&
                    values[0] >= 0 && values[1] >= 0 && values[2] > 0 && values[3] > 0 &&
                    values[0] + values[2] <= 1.00001 && values[1] + values[3] <= 1.00001)
                .Select(values => new Rect(values[0], values[1], values[2], values[3]))).ToArray();
        }
        catch (JsonException) { return []; }
    }

    private static void SaveScanIllustrations(Document document, nint image, Rect[] regions)
    {
        // Reuses an existing background or illustration mark. Otherwise it adds a new background
        // mark to carry the figures.
        nint mark = ScanImageMark(image) != 0
            ? ScanImageMark(image)
            : Require(FPDFPageObj_AddMark(image, OcrBackgroundMark));
        // Writes each region as [x, y, width, height], the same shape that ReadScanIllustrations
        // accepts.
        string payload = JsonSerializer.Serialize(regions.Select(area =>
            new[] { area.X, area.Y, area.Width, area.Height }));
        Require(FPDFPageObjMark_SetStringParam(
            document.Handle, image, mark, "Figures", payload));
    }

    /// <summary>
    /// Maps a region that is normalized inside field into field's own space. Field
    /// (0.1,0.2,0.5,0.4) with region (0.5,0.5,0.2,0.25) gives (0.35,0.4,0.1,0.1).
    /// </summary>
    private static Rect PlaceScanRegion(Rect field, Rect region) =>
        new(field.X + region.X * field.Width, field.Y + region.Y * field.Height,
            region.Width * field.Width, region.Height * field.Height);

    /// <summary>
    /// A.C+B.D is the dot product of the image's two axis vectors. Requiring it to stay within 0.5%
    /// of the product of their lengths rejects skewed images but allows rotation and uneven
    /// scaling.
    /// </summary>
    private static bool CanSplitScanImage(Page page, nint image) =>
        image != 0 && Pdfium.FPDFPageObj_GetType(image) == FPDF_PAGEOBJ_IMAGE &&
        HorizontalWordText(page, image) &&
        FPDFPageObj_GetMatrix(image, out var matrix) != 0 &&
        // The two clipped halves must remain upright in the repaginated page.
        Math.Abs(matrix.A * matrix.C + matrix.B * matrix.D) <= .005 *
            Math.Sqrt((matrix.A * matrix.A + matrix.B * matrix.B) *
                      (matrix.C * matrix.C + matrix.D * matrix.D));

    /// <summary>
    /// Lists each visible text object with non-blank text, giving its bounds, its packed fill color
    /// and its bold and italic flags. Objects are read in page order.
    /// </summary>
    internal static SpreadsheetInk[] ReadSpreadsheetInk(string path, int index)
    {
        lock (Gate)
        {
            using var document = new Document(path, null);
            using var page = new Page(document, index);
            using var text = new TextPage(page);
            var lines = new List<SpreadsheetInk>();
            for (int i = 0; i < Pdfium.FPDFPage_CountObjects(page.Handle); i++)
            {
                nint item = Pdfium.FPDFPage_GetObject(page.Handle, i);
                if (Pdfium.FPDFPageObj_GetType(item) != FPDF_PAGEOBJ_TEXT)
                    continue;
                // Invisible and clip-only text, such as OCR layers, carries no visible ink.
                int mode = FPDFTextObj_GetTextRenderMode(item);
                if (mode == FPDF_TEXTRENDERMODE_INVISIBLE || mode == FPDF_TEXTRENDERMODE_CLIP)
                    continue;
                // Objects whose fill color cannot be read, or that are fully transparent, are
                // skipped.
                if (FPDFPageObj_GetFillColor(item, out uint red, out uint green, out uint blue,
                        out uint alpha) == 0 || alpha == 0 || !GetPageBounds(page, item, out Rect bounds))
                    continue;
                TextTarget? target = ReadTextTarget(item, text, i, bounds, null, false);
                if (target == null || string.IsNullOrWhiteSpace(target.Text)) continue;
                // Packs the color as 0xRRGGBB: red 0x12, green 0x34 and blue 0x56 give 0x123456.
                // Alpha is dropped.
                uint color = (red << 16) | (green << 8) | blue;
                lines.Add(new SpreadsheetInk(bounds, color, target.Bold, target.Italic));
            }
            return lines.ToArray();
        }
    }

    internal static void Straighten(string input, string output, int[] pages, Straightening adjustment,
        CancellationToken cancellation)
    {
        // A page with annotations or form fields makes the whole call throw before saving, so none
        // of the straightened pages are written.
        lock (Gate)
        {
            using var document = new Document(input, null);
            foreach (int index in pages)
            {
                cancellation.ThrowIfCancellationRequested();
                // The sheet itself is rotated and clipped. Annotations/forms are page metadata with
                // their own normalized coordinate spaces; refuse instead of mislocating them.
                using var page = new Page(document, index);
                if (Pdfium.FPDFPage_GetAnnotCount(page.Handle) != 0)
                    throw new InvalidDataException(UiText.Format(
                        $"La pagina {index + 1} contiene annotazioni o campi. Seleziona pagine senza questi elementi."));
                ApplyStraightening(page.Handle, adjustment);
            }
            Save(document, output);
        }
    }

    internal static void FromScans(string output, IReadOnlyList<ScanPage> scans, CancellationToken cancellation)
    {
        lock (Gate)
        {
            // Starts from an empty document and appends one page per scan, in list order.
            using var document = new Document(null, null);
            foreach (var scan in scans)
            {
                cancellation.ThrowIfCancellationRequested();
                var source = ScanPage.Load(scan.Path);
                // Page size in points is pixels × 72 / dpi. For example, 2480 px at 300 dpi is
                // 595.2 pt.
                AppendImage(document, source, source.PixelWidth * 72.0 / scan.DpiX,
                    source.PixelHeight * 72.0 / scan.DpiY);
                // Straightening is applied only to the page just appended, and only when its angle
                // is non-zero.
                if (scan.Adjustment.Angle != 0)
                    using (var page = new Page(document, document.Count - 1)) ApplyStraightening(page.Handle, scan.Adjustment);
            }
            Save(document, output);
        }
    }

    /// <summary>
    /// Applies a centered-page transform and then crops to the original page rectangle.
    /// Internal geometry outside the crop is clipped; when Expand is set those pixels become part of
    /// the rotated result instead.
    /// </summary>
    private static void ApplyStraightening(nint page, Straightening adjustment)
    {
        // A zero angle does nothing. Angles that are not finite or exceed 15 degrees either way
        // are rejected before the page is touched.
        if (adjustment.Angle == 0) return;
        if (!double.IsFinite(adjustment.Angle) || Math.Abs(adjustment.Angle) > 15)
            throw new ArgumentOutOfRangeException(nameof(adjustment));
        Require(Pdfium.FPDF_GetPageBoundingBox(page, out Pdfium.PdfRect box));
        var (width, height, scale) = adjustment.Fit(box.Right - box.Left, box.Top - box.Bottom);
        var cx = (box.Left + box.Right) / 2.0;
        var cy = (box.Top + box.Bottom) / 2.0;
        // The angle is negated and converted from degrees to radians.
        var angle = -adjustment.Angle * Math.PI / 180.0;
        var cos = (float)(scale * Math.Cos(angle));
        var sin = (float)(scale * Math.Sin(angle));
        // The translation keeps the page centre fixed: cos·cx − sin·cy + (cx − cos·cx + sin·cy) =
        // cx, and the same holds for y. The page therefore rotates and scales about its centre.
        var matrix = new Pdfium.PageMatrix(
            cos, sin, -sin, cos, (float)(cx - cos * cx + sin * cy), (float)(cy - sin * cx - cos * cy));
        // The clip path is cut to the original page box before the transform.
        nint clip = Require(Pdfium.FPDF_CreateClipPath(box.Left, box.Bottom, box.Right, box.Top));
        try { Pdfium.FPDFPage_InsertClipPath(page, clip); }
        finally { Pdfium.FPDF_DestroyClipPath(clip); }
        // With Expand, the media and crop boxes become the width and height from Fit, centred on
        // the same point. The transform below then uses that enlarged box.
        if (adjustment.Expand)
        {
            box.Left = (float)(cx - width / 2);
            box.Right = (float)(cx + width / 2);
            box.Bottom = (float)(cy - height / 2);
            box.Top = (float)(cy + height / 2);
            Pdfium.FPDFPage_SetMediaBox(page, box.Left, box.Bottom, box.Right, box.Top);
            Pdfium.FPDFPage_SetCropBox(page, box.Left, box.Bottom, box.Right, box.Top);
        }
        Require(Pdfium.FPDFPage_TransFormWithClip(page, in matrix, in box));
    }

    internal static TableTarget? PickTable(string input, int pageIndex, Point point)
    {
        // The fallback locates tables solely from grid/table marker geometry. Do not rescan all page
        // text here: pointer movement over a large catalog would repeatedly allocate every glyph.
        lock (Gate)
        {
            using var document = new Document(input, null);
            using var page = new Page(document, pageIndex);
            // Scans from last to first, so the topmost table path under the point is tried first.
            for (int i = Pdfium.FPDFPage_CountObjects(page.Handle) - 1; i >= 0; i--)
            {
                nint item = Pdfium.FPDFPage_GetObject(page.Handle, i);
                nint mark = TableMark(item);
                // Only path objects that carry a table mark and whose bounds contain the point are
                // considered.
                if (mark == 0 || Pdfium.FPDFPageObj_GetType(item) != FPDF_PAGEOBJ_PATH ||
                    !GetPageBounds(page, item, out Rect bounds) || !bounds.Contains(point))
                    continue;
                string? value = ReadStudioValue(mark, "Data", 2_000_000);
                if (value == null) continue;
                string? id = ReadStudioValue(mark, "Id", 120);
                // The id must be 32 hex digits in Guid "N" form, which is the form ApplyTable
                // creates.
                if (id == null || !Guid.TryParseExact(id, "N", out _)) continue;
                try
                {
                    var layout = JsonSerializer.Deserialize<RecognizedTable>(
                        Convert.FromBase64String(value));
                    // The stored layout must be valid and contain the point. Its top-left corner
                    // must also lie within .003 of the path's bounds, or the path is skipped.
                    if (layout == null || !layout.IsValid || !layout.Bounds.Contains(point) ||
                        Math.Abs(bounds.Left - layout.Bounds.Left) >= .003 ||
                        Math.Abs(bounds.Top - layout.Bounds.Top) >= .003) continue;
                    return new TableTarget(id, layout);
                }
                catch (Exception exception) when
                    (exception is JsonException or FormatException) { }
            }
            return null;
        }
    }

    internal static void PutTable(
        string input, string output, int pageIndex, RecognizedTable layout, string? replace)
    {
        // Runs ApplyTable on the one page through Edit, passing the input and output paths.
        Edit(input, output, (document, page) =>
            ApplyTable(document, page, layout, replace), pageIndex);
    }

    /// <summary>
    /// Draws a recognized table as native vector borders and text. An existing table with the
    /// <paramref name="replace"/> id is removed first.
    /// </summary>
    private static void ApplyTable(
        Document document, Page page, RecognizedTable layout, string? replace, bool generate = true)
    {
        // An invalid layout throws before any existing table is removed.
        if (!layout.IsValid)
            throw new ArgumentException(UiText.Get("La tabella contiene celle o dimensioni non supportate."));
        // Every object whose mark Id equals replace is removed, not just the first. The scan runs
        // backward so that removals don't shift the indices still to come.
        if (replace != null)
            for (int i = Pdfium.FPDFPage_CountObjects(page.Handle) - 1; i >= 0; i--)
            {
                nint item = Pdfium.FPDFPage_GetObject(page.Handle, i);
                nint mark = TableMark(item);
                if (mark != 0 && ReadStudioValue(mark, "Id", 120) == replace)
                {
                    Require(Pdfium.FPDFPage_RemoveObject(page.Handle, item));
                    Pdfium.FPDFPageObj_Destroy(item);
                }
            }
        Rect box = layout.Bounds;
        // Reusing the replaced id keeps the same table id across edits.
        var id = replace ?? Guid.NewGuid().ToString("N");
        double width = Pdfium.FPDF_GetPageWidthF(page.Handle);
        double height = Pdfium.FPDF_GetPageHeightF(page.Handle);
        double rotation = Pdfium.FPDFPage_GetRotation(page.Handle) * Math.PI / 2;
        // The payload is stable while text and line content may be recognized later. Store only the
        // editable recipe, not every OCR word's fingerprint and geometry, to keep PDFium loads bounded.
        string payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(layout));
        // The first path covers the whole table bounds and is drawn before any cell borders.
        AddVector(box, 0xFF, payload);
        // Line thickness is 0.65 pt, expressed in normalized units. A page 612 pt wide gives about
        // .00106.
        double lineWidth = .65 / width, lineHeight = .65 / height;
        var cells = layout.Regions().ToArray();
        // Each cell gets its own four edges, so a merged cell is framed as one rectangle. The
        // clamps keep every line inside the table bounds.
        if (layout.Bordered)
            foreach (var (bounds, _, _) in cells)
            {
                // Every visible grid cell's own boundary makes a merged cell a single native frame.
                foreach (double x in new[] { bounds.Left, bounds.Right })
                    AddVector(new Rect(Math.Clamp(x - lineWidth / 2, box.Left, box.Right - lineWidth),
                        bounds.Top, lineWidth, bounds.Height), 0x2E, null);
                foreach (double y in new[] { bounds.Top, bounds.Bottom })
                    AddVector(new Rect(bounds.Left, Math.Clamp(y - lineHeight / 2, box.Top, box.Bottom - lineHeight),
                        bounds.Width, lineHeight), 0x2E, null);
            }
        // Any character above 0xFF requires the embedded font. Otherwise the standard Helvetica
        // text object is used.
        bool unicode = layout.Cells.SelectMany(row => row).Any(value => value.Any(c => c > 0xFF));
        using var unicodeFont = unicode ? new EmbeddedTextFont(document.Handle, "Helvetica") : null;
        foreach (var (rect, value, _) in cells)
        {
            var lines = value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (lines.Length == 0) continue;
            // The inset is 4 pt or 12% of the cell's smaller side, whichever is less. For a 100×20
            // pt cell, the inset is 2.4 and the text height is 15.2.
            double inset = Math.Min(4, Math.Min(rect.Width * width, rect.Height * height) * .12), textHeight = rect.Height * height - 2 * inset;
            // Continuing the example, one line gives 15.2 / 1.18 ≈ 12.9 pt, below the 16 pt cap.
            float size = (float)Math.Min(16, textHeight / (lines.Length * 1.18));
            for (int line = 0; line < lines.Length; line++)
            {
                // Each baseline sits 0.9 size below the inset, and each later line is 1.18 size
                // lower.
                var point = DevicePoint(page, rect.Left + inset / width,
                    rect.Top + (inset + size * .9 + line * size * 1.18) / height);
                nint text = Require(unicodeFont == null
                    ? Pdfium.FPDFPageObj_NewTextObj(document.Handle, "Helvetica", size)
                    : FPDFPageObj_CreateTextObj(document.Handle, unicodeFont.Handle, size));
                try
                {
                    Require(Pdfium.FPDFText_SetText(text, lines[line]));
                    double textScale = 1;
                    // Worked example: an advance of 120 pt in a cell with 95.2 pt of usable width
                    // gives a scale of about 0.79. A scale never exceeds 1.
                    if (Pdfium.FPDFPageObj_GetBounds(text, out float left, out float _, out float right, out float _) != 0 &&
                        // If the font's total advance is too wide, shrink only this object's text matrix.
                        right > left)
                        textScale = Math.Min(
                            1, (rect.Width * width - 2 * inset) / (right - left));
                    Require(Pdfium.FPDFPageObj_SetFillColor(text, 0x10, 0x19, 0x1C, 255));
                    // The scale is applied only to the first column of the matrix, so text is
                    // narrowed without changing its height.
                    Pdfium.FPDFPageObj_Transform(
                        text, Math.Cos(rotation) * textScale, Math.Sin(rotation) * textScale,
                        -Math.Sin(rotation), Math.Cos(rotation), point.X, point.Y);
                    // Cell text goes through the same marking as the paths, so it carries the
                    // table id and payload too.
                    AddPathObject(text, null);
                    text = 0;
                }
                finally
                {
                    if (text != 0) Pdfium.FPDFPageObj_Destroy(text);
                }
            }
        }
        // Open/Save must draw vector objects into the output with the other studio additions.
        if (generate) Require(Pdfium.FPDFPage_GenerateContent(page.Handle));

        void AddVector(Rect rect, uint gray, string? table)
        {
            // Each side is at least 1 pt, so very thin grid lines still produce a visible path.
            double pathWidth = Math.Max(1, rect.Width * width), pathHeight = Math.Max(1, rect.Height * height);
            nint path = Require(Pdfium.FPDFPageObj_CreateNewPath(0, 0));
            try
            {
                Require(Pdfium.FPDFPath_LineTo(path, (float)pathWidth, 0));
                Require(Pdfium.FPDFPath_LineTo(path, (float)pathWidth, (float)(pathHeight * 1.0015)));
                Require(Pdfium.FPDFPath_LineTo(path, 0, (float)(pathHeight * 1.0015)));
                Require(Pdfium.FPDFPath_LineTo(path, 0, 0));
                // The path is drawn from the origin and then moved to the rectangle's top-left
                // device point, rotated with the page.
                var point = DevicePoint(page, rect.Left, rect.Top);
                Pdfium.FPDFPageObj_Transform(path, Math.Cos(rotation), Math.Sin(rotation),
                    -Math.Sin(rotation), Math.Cos(rotation), point.X, point.Y);
                AddPath(path, gray, gray, gray, 255, table);
                path = 0;
            }
            finally
            {
                if (path != 0) Pdfium.FPDFPageObj_Destroy(path);
            }
        }

        void AddPath(nint path, uint red, uint green, uint blue, uint alpha, string? table) =>
            AddPathObject(path, table);

        // Adds a content mark carrying Id, Data, Table, ContentPath and ContentTool, then inserts
        // the object into the page, which takes ownership of it.
        void AddPathObject(nint obj, string? table)
        {
            var mark = Require(FPDFPageObj_AddMark(obj, ContentMark));
            Require(FPDFPageObjMark_SetStringParam(document.Handle, obj, mark, "Id", id));
            // Data is read back from the new mark. A null read leaves Data as the payload alone,
            // while any returned value puts a newline before the payload.
            string? data = ReadStudioValue(mark, "Data", 2_000_000) is { } value
                ? (string.IsNullOrWhiteSpace(value) ? null : value) + "\n" : null;
            Require(FPDFPageObjMark_SetStringParam(
                document.Handle, obj, mark, "Data", data + payload));
            Require(FPDFPageObjMark_SetStringParam(document.Handle, obj, mark, "Table", id));
            Require(FPDFPageObjMark_SetStringParam(document.Handle, obj, mark, "ContentPath", "1"));
            Require(FPDFPageObjMark_SetStringParam(
                document.Handle, obj, mark, "ContentTool", (int)EditTool.Atlas + ""));
            Pdfium.FPDFPage_InsertObject(page.Handle, obj);
        }
    }
}
