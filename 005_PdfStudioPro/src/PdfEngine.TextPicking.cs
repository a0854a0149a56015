/*
 * Reads and writes image placement and picks text objects on a PDFium page, working in normalized
 * view coordinates where 0..1 spans the rendered page. The point helpers convert between PDF page
 * space and those fractions through a virtual 1,000,000 by 1,000,000 device. The image helpers
 * turn an object matrix into an ImageFrame and back again. PickText and RenderSlide hold the Gate
 * lock and open the document, page and text page inside it. They walk the page's text objects,
 * build TextTarget values through ReadTextTarget, and then either group them into blocks, cells or
 * paragraphs, or hide them and render the page without them.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PdfStudioPro;

static partial class PdfEngine
{
    /// <summary>
    /// Maps the matrix origin and the ends of its two unit axes to view fractions, then scales them
    /// by page size so lengths and angles are in page units. The frame is rejected when an axis is
    /// 0.1 or shorter, when the axes are mirrored (cross product of zero or less), or when they are
    /// skewed (dot product above 0.5% of width times height). The rectangle is centred on the
    /// midpoint of xEnd and yEnd, which is the centre of the parallelogram.
    /// </summary>
    static ImageFrame? ReadImageFrame(Page page, nint item)
    {
        if (FPDFPageObj_GetMatrix(item, out var matrix) == 0) return null;
        var origin = ImageViewPoint(page, matrix.E, matrix.F);
        var xEnd = ImageViewPoint(page, matrix.E + matrix.A, matrix.F + matrix.B);
        var yEnd = ImageViewPoint(page, matrix.E + matrix.C, matrix.F + matrix.D);
        var size = ReadPageSize(page);
        var widthAxis = new Vector((xEnd.X - origin.X) * size.Width, (xEnd.Y - origin.Y) * size.Height);
        var heightAxis = new Vector((origin.X - yEnd.X) * size.Width, (origin.Y - yEnd.Y) * size.Height);
        var width = widthAxis.Length;
        var height = heightAxis.Length;
        if (width <= .1 || height <= .1 || Vector.CrossProduct(widthAxis, heightAxis) <= 0 ||
            Math.Abs(Vector.Multiply(widthAxis, heightAxis)) > width * height * .005) return null;
        var angle = ImageFrame.NormalizeAngle(Math.Atan2(widthAxis.Y, widthAxis.X) * 180 / Math.PI);
        return new ImageFrame(new Rect((xEnd.X + yEnd.X - width / size.Width) / 2,
            (xEnd.Y + yEnd.Y - height / size.Height) / 2, width / size.Width, height / size.Height), angle);
    }

    /// <summary>
    /// The virtual device is 1,000,000 pixels on each side, so dividing by that gives page
    /// fractions to six decimal places.
    /// </summary>
    static Point ImageViewPoint(Page page, double x, double y)
    {
        Require(Pdfium.FPDF_PageToDevice(page.Handle, 0, 0, 1000000, 1000000, 0, x, y, out var left, out var top));
        return new(left / 1000000.0, top / 1000000.0);
    }

    /// <summary>
    /// Inverse of ImageViewPoint. The device call takes integers, so fractions are rounded to the
    /// nearest millionth before the conversion.
    /// </summary>
    static Point ToPdf(Page page, Point point)
    {
        Require(Pdfium.FPDF_DeviceToPage(page.Handle, 0, 0, 1000000, 1000000, 0,
            (int)Math.Round(point.X * 1000000), (int)Math.Round(point.Y * 1000000), out var x, out var y));
        return new(x, y);
    }

    /// <summary>
    /// The three mapped frame points become the origin, the x-axis end and the y-axis end that
    /// SetImageAxes writes, which match the points that ReadImageFrame reads back.
    /// </summary>
    static void PlaceImage(Page page, nint item, ImageFrame frame)
    {
        var size = ReadPageSize(page);
        SetImageAxes(item,
            ToPdf(page, frame.Map(new Point(0, 1), size)),
            ToPdf(page, frame.Map(new Point(1, 1), size)),
            ToPdf(page, frame.Map(new Point(0, 0), size)));
    }

    /// <summary>
    /// Builds the matrix with a,b = right minus left, c,d = top minus left, and e,f = left, so the
    /// image's unit square spans those three points.
    /// </summary>
    static void SetImageAxes(nint item, Point left, Point right, Point top) =>
        Require(Pdfium.FPDFImageObj_SetMatrix(item, right.X - left.X, right.Y - left.Y,
            top.X - left.X, top.Y - left.Y, left.X, left.Y));

    /// <summary>
    /// Pixels are converted to Bgr32, which drops any alpha, before being set. If any step throws,
    /// the new object is destroyed and the exception is rethrown. Otherwise it is inserted into the
    /// page and returned.
    /// </summary>
    static nint InsertPageImage(Document document, Page page, BitmapSource pixels, Rect bounds, string mark, double angle = 0)
    {
        var item = Require(Pdfium.FPDFPageObj_NewImageObj(document.Handle));
        try
        {
            SetImageBitmap(item, new FormatConvertedBitmap(pixels, PixelFormats.Bgr32, null, 0));
            PlaceImage(page, item, new ImageFrame(bounds, angle));
            Require(FPDFPageObj_AddMark(item, mark));
            Pdfium.FPDFPage_InsertObject(page.Handle, item);
            return item;
        }
        catch
        {
            Pdfium.FPDFPageObj_Destroy(item);
            throw;
        }
    }

    internal static TextTarget? PickText(string path, int index, Point normalized, bool paragraph = false,
        Rect[]? selectedRows = null)
    {
        lock (Gate)
        {
            using var document = new Document(path);
            using var page = new Page(document, index);
            using var text = new TextPage(page);
            // Only paragraph picks look for a cell: first a region of the picked table layout that
            // contains the point, then a native cell at the point.
            var picked = paragraph ? PickTable(path, index, normalized) : null;
            var cell = picked?.Layout.Regions()
                .Where(region => region.Bounds.Contains(normalized)).Select(region => (Rect?)region.Bounds).FirstOrDefault();
            if (paragraph && cell == null) cell = OfficeExports.NativeCellAt(path, index, normalized);
            var mapped = ReadObjectUnicode(text);
            // Per-object glyph fragments are read only for native cells, meaning a cell was found
            // but no table was picked.
            var cellGlyphs = cell != null && picked == null ? ReadCellGlyphs(page, text) : null;
            var candidates = new List<TextTarget>();
            TextTarget? hit = null;
            // Objects are walked from last to first, so the first hit found is the topmost drawn
            // object.
            for (var objectIndex = Pdfium.FPDFPage_CountObjects(page.Handle) - 1; objectIndex >= 0; objectIndex--)
            {
                var item = Pdfium.FPDFPage_GetObject(page.Handle,
                    objectIndex);
                if (Pdfium.FPDFPageObj_GetType(item) != Pdfium.FPDF_PAGEOBJ_TEXT) continue;
                switch (FPDFTextObj_GetTextRenderMode(item))
                {
                    case Pdfium.FPDF_TEXTRENDERMODE_INVISIBLE: continue;
                    case Pdfium.FPDF_TEXTRENDERMODE_CLIP: continue;
                }
                // Table-marked text is ignored unless a table was picked.
                if (picked == null && TableMark(item) != 0) continue;
                if (DecorationMark(item, out _) != null) continue;
                if (!GetPageBounds(page, item, out var bounds)) continue;
                IReadOnlyList<CellGlyph>? selected = null;
                // Inside a cell, an object with glyph fragments keeps only its glyphs that lie in
                // the cell. Objects with no non-whitespace glyph inside are skipped. If
                // non-whitespace glyphs also lie outside, bounds shrink to the inside glyphs;
                // otherwise selected is cleared because the whole object belongs to the cell.
                // Objects without fragments need their centre inside the cell.
                if (cell is Rect limit)
                {
                    var fragments = cellGlyphs != null && cellGlyphs.TryGetValue(item, out var glyphs)
                        ? glyphs : null;
                    if (fragments != null)
                    {
                        selected = fragments.Where(glyph => glyph.IsIn(limit)).ToArray();
                        if (!selected.Any(glyph => !string.IsNullOrWhiteSpace(glyph.Text))) continue;
                        if (fragments.Any(glyph => !glyph.IsIn(limit) && !string.IsNullOrWhiteSpace(glyph.Text)))
                        {
                            bounds = selected.Select(glyph => glyph.Area).Aggregate(Rect.Union);
                        }
                        else selected = null;
                    }
                    else if (!limit.Contains(new Point(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2)))
                        continue;
                }
                // Adds a tolerance of 0.006 page fractions on each side, so a click just beside a
                // glyph run still counts as a hit.
                var hover = bounds; hover.Inflate(.006, .006);
                var isHit = hover.Contains(normalized);
                // Point picks keep only hits. Paragraph picks keep every candidate so neighbouring
                // lines can be grouped.
                if (!isHit && !paragraph) continue;
                var target = ReadTextTarget(item, text, objectIndex, bounds,
                    mapped.GetValueOrDefault(item)?.ToString(), true);
                if (target == null) continue;
                if (selected != null)
                {
                    // Replaces the object's text with only the glyphs inside the cell, and flags
                    // that the object's text is shared with other cells.
                    target = target with
                    {
                        Text = NormalizeEditableText(string.Concat(selected.Select(glyph => glyph.Text))).Trim(),
                        SharedCellText = true
                    };
                }
                if (FPDFPageObj_GetMatrix(item, out var matrix) != 0 && Pdfium.FPDFTextObj_GetFontSize(item, out var glyphSize) != 0)
                {
                    // Rendered size is the font size times the length of the matrix's vertical
                    // axis. For example, font size 10 with scale 1.5 gives 15, clamped to 1..512.
                    // Blocks marked SourceRows "1" use the smaller of the two axis scales instead.
                    var fullScaleY = Math.Sqrt(matrix.C * matrix.C + matrix.D * matrix.D);
                    var visibleSourceRows = ReadStudioValue(ReadStudioBlock(item).Mark, "SourceRows", 16) == "1";
                    var fullScaleX = Math.Sqrt(matrix.A * matrix.A + matrix.B * matrix.B);
                    var renderedSize = glyphSize * (visibleSourceRows ? Math.Min(fullScaleY, fullScaleX) : fullScaleY);
                    if (double.IsFinite(renderedSize) && renderedSize > 0) target = target with
                    {
                        Size = Math.Clamp(renderedSize, 1, 512)
                    };
                    // Baseline is the device y of the text origin on a 100,000 grid, stored as a
                    // page fraction.
                    if (Pdfium.FPDF_PageToDevice(page.Handle, 0, 0, 100000, 100000, 0, matrix.E, matrix.F,
                        out _, out var baseline) != 0) target = target with { Baseline = baseline / 100000.0 };
                }
                if (isHit && hit == null) hit = target;
                if (!paragraph) return target;
                candidates.Add(target);
            }
            var pageHeight = ReadPageSize(page).Height;
            if (cell is Rect cellBox)
            {
                // An empty cell still yields a placeholder target with index -1. Its size is at
                // most 12 and otherwise 60% of the cell height in page units: a 0.02-high cell on
                // a 792-unit page gives 9.5.
                if (candidates.Count == 0)
                    return new TextTarget(-1, "", cellBox,
                        Math.Min(12, cellBox.Height * pageHeight * .6), "Arial", 0, 0, 0, [], 0,
                        BoxAlignment.Left, null, null) { Cell = cellBox, Table = picked };
                // When every candidate belongs to one studio block, the block is rebuilt in object
                // order. Otherwise the candidates are merged as a visual paragraph.
                var first = candidates.OrderBy(item => item.Index).First();
                var native = first.Block != null && candidates.All(item => item.Block == first.Block)
                    ? CollectStudioBlock(page,
                        first, candidates.OrderBy(item => item.Index).ToArray())
                    : CollectVisualParagraph(first, candidates.ToArray(), pageHeight);
                return native with
                {
                    Cell = cellBox,
                    Table = picked,
                    SharedCellText = candidates.Any(item => item.SharedCellText)
                };
            }
            // Row selection keeps candidates that fit any selected row, then pulls in every other
            // member of the blocks those touch, deduplicated by object index.
            if (selectedRows is { Length: > 0 })
            {
                var selected = candidates.Where(item => selectedRows.Any(row => FitsText(item.Bounds, row))).ToArray();
                if (selected.Length == 0) return null;
                var ids = selected.Where(item => item.Block != null)
                    .Select(item => item.Block!).ToHashSet();
                selected = selected.Concat(candidates.Where(item => item.Block != null && ids.Contains(item.Block))).DistinctBy(item => item.Index).ToArray();
                if (ids.Count == 1 && selected.All(item => item.Block != null))
                    return CollectStudioBlock(page, selected[0], selected.OrderBy(item => item.Index).ToArray());
                return CollectVisualParagraph(selected[0], selected, pageHeight);
            }
            // With no direct hit, the smallest studio block whose combined bounds contain the
            // point is chosen, so nested or overlapping blocks resolve to the innermost one.
            if (hit == null && paragraph)
            {
                var studio = candidates.Where(item => item.Block != null)
                    .GroupBy(item => item.Block!)
                    .Select(group => group.OrderBy(item => item.Index).ToArray())
                    .Select(group => (group, bounds: group.Select(item => item.Bounds).Aggregate(Rect.Union)))
                    .Where(group => group.bounds.Contains(normalized))
                    .OrderBy(group => group.bounds.Width * group.bounds.Height)
                    .FirstOrDefault();
                if (studio.group is { Length: > 0 }) return CollectStudioBlock(page, studio.group[0], studio.group);
            }
            if (hit == null) return null;
            // A hit inside a studio block returns the whole block. Unblocked hits try native
            // layout analysis first and fall back to expanding by nearby lines.
            if (hit.Block != null) return CollectStudioBlock(page, hit,
                candidates.Where(item => item.Block == hit.Block).OrderBy(item => item.Index).ToArray());
            var unblocked = candidates.Where(item => item.Block == null).ToList();
            return AnalyzeNativeBlock(path, index, normalized, hit, unblocked, pageHeight)
                ?? ExpandParagraph(hit, unblocked, pageHeight);
        }
    }

    static TextTarget? ReadTextTarget(nint item, TextPage text, int index, Rect box, string? mapped = null,
        bool editor = false)
    {
        // The first call, with no buffer, returns the needed byte count including a two-byte
        // UTF-16 terminator. A count of 2 or less means empty, and counts above 16384 bytes are
        // not read.
        var length = Pdfium.FPDFTextObj_GetText(item, text.Handle, null, 0);
        string value = "";
        if (length is > 2 and <= 16384)
        {
            var buffer = new byte[(int)length];
            var written = Pdfium.FPDFTextObj_GetText(item, text.Handle, buffer, length);
            if (written > 2 && written <= length)
                value = Encoding.Unicode.GetString(buffer, 0, (int)written - 2 & ~1).TrimEnd('\0');
        }
        value = RecoverCharacters(value, mapped);
        if (value.Length == 0) return null;
        Pdfium.FPDFTextObj_GetFontSize(item, out var size);
        var nameBytes = new byte[512];
        var font = FPDFTextObj_GetFont(item);
        if (font != 0) FPDFFont_GetFamilyName(font, nameBytes, (nuint)nameBytes.Length);
        var family = Encoding.UTF8.GetString(nameBytes).TrimEnd('\0');
        Array.Clear(nameBytes);
        if (font != 0) FPDFFont_GetBaseFontName(font, nameBytes, (nuint)nameBytes.Length);
        var baseName = Encoding.UTF8.GetString(nameBytes).TrimEnd('\0');
        var (bold, italic) = TextFace.ReadEmphasis(baseName, family);
        // A weight of 600 or more forces bold. In editor mode this applies only when neither the
        // family nor the base name matches a known face, whose own emphasis already came from
        // ReadEmphasis.
        if (font != 0 && FPDFFont_GetWeight(font) >= 600) if (!editor || TextFace.Match(family) < 0 && TextFace.Match(baseName) < 0) bold = true;
        // For comma-joined family names, the last segment decides the face when it matches a known
        // one.
        if (editor && family.Contains(','))
        {
            var candidates = family.Split(',');
            var matched = TextFace.Match(candidates[^1]);
            if (matched >= 0) family = TextFace.All[matched].Family;
        }
        // Used as the fill colour when the object's fill colour cannot be read.
        byte r = 27, g = 34, b = 48;
        if (FPDFPageObj_GetFillColor(item, out var fr, out var fg, out var fb, out _) != 0)
        {
            r = (byte)fr; g = (byte)fg;
            b = (byte)fb;
        }
        var (blockId, savedBox, _) = ReadStudioBlock(item);
        return new TextTarget(index, value, box, Math.Clamp(size, 6, 120),
            family.Length > 0 ? family : baseName, r, g, b, null, 0, BoxAlignment.Left, blockId, savedBox, bold, italic,
            value.Contains('�') || (value.Contains('?') && (mapped?.Contains('�') ?? false)));
    }

    /// <summary>
    /// Collects the visible text objects that lie fully on the page, deactivates them, and renders
    /// the page without them. Only the texts whose deactivation succeeded are returned with the
    /// image.
    /// </summary>
    internal static (PageImage Image, TextTarget[] Texts) RenderSlide(string path, int index, bool word = false)
    {
        lock (Gate)
        {
            using var document = new Document(path);
            using var page = new Page(document, index);
            using var text = new TextPage(page);
            var hidden = new List<(nint Item, TextTarget Text)>();
            for (var itemIndex = 0; itemIndex < Pdfium.FPDFPage_CountObjects(page.Handle); itemIndex++)
            {
                var item = Pdfium.FPDFPage_GetObject(page.Handle, itemIndex);
                if (Pdfium.FPDFPageObj_GetType(item) != Pdfium.FPDF_PAGEOBJ_TEXT) continue;
                switch (FPDFTextObj_GetTextRenderMode(item))
                {
                    case Pdfium.FPDF_TEXTRENDERMODE_INVISIBLE: continue;
                    case Pdfium.FPDF_TEXTRENDERMODE_CLIP: continue;
                }
                // Word mode also requires render mode 0 and upright, unmirrored horizontal text,
                // and later drops texts whose characters are unmapped.
                if (word && (FPDFTextObj_GetTextRenderMode(item) != 0 || !HorizontalWordText(page, item))) continue;
                if (!GetPageBounds(page, item, out var box) || box.Width <= 0 || box.Height <= 0) continue;
                // Boxes must lie entirely inside the unit page square.
                if (!new Rect(0, 0, 1, 1).Contains(box)) continue;
                var target = ReadTextTarget(item, text, itemIndex, box);
                if (target == null || string.IsNullOrWhiteSpace(target.Text)) continue;
                if (word && target.UnmappedText) continue;
                hidden.Add((item, target));
            }
            var texts = new List<TextTarget>();
            foreach (var entry in hidden)
                if (Pdfium.FPDFPageObj_SetIsActive(entry.Item, 0) != 0) texts.Add(entry.Text);
            return (RenderPage(document, page, word ? 2.8 : 2.0, word ? 3200 : 2200, ""), texts.ToArray());
        }
    }

    static bool HorizontalWordText(Page page, nint item)
    {
        if (FPDFPageObj_GetMatrix(item, out var matrix) == 0) return false;
        // Subtracts the page rotation in quarter turns. A cosine above 0.996 allows about 5.1
        // degrees of tilt, and a positive determinant rejects mirrored text.
        var angle = Math.Atan2(matrix.B, matrix.A) - Pdfium.FPDFPage_GetRotation(page.Handle) * Math.PI / 2;
        return Math.Cos(angle) > .996 && matrix.A * matrix.D - matrix.B * matrix.C > 0;
    }

    /// <summary>
    /// A text box fits a band when at least 35% of its height overlaps it and the overlap width
    /// exceeds the smaller of 0.001 and 20% of its width. For example, a box 0.02 high needs at
    /// least 0.007 of vertical overlap.
    /// </summary>
    static bool FitsText(Rect text, Rect band)
    {
        var overlap = Rect.Intersect(text, band);
        return !overlap.IsEmpty && overlap.Height >= text.Height * .35 &&
            overlap.Width > Math.Min(.001, text.Width * .2);
    }
}
