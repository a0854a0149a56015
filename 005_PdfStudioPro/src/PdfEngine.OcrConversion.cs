/*
 * Converts scanned page images into editable PDF content with text boxes, tables and cropped
 * illustrations, and also reads internal links and SelneRaText block marks. ConvertScans opens the
 * document once and works through each selected page. ScanSources picks the bitmaps to recognize,
 * AnalyzeScan keeps only the layout that passes its filters, and WriteScan rewrites the page from
 * what remains. Invisible text lying under the written areas is then removed and the page content
 * is regenerated. All PDFium work happens inside the shared Gate lock. Any page rotation is set to
 * 0 while coordinates are mapped and is restored in finally blocks. Positions are fractions of the
 * page (0 to 1), produced by projecting onto a 10000×10000 device.
 */
using CydeVan;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Media.Imaging;

namespace PdfStudioPro
{
static partial class PdfEngine
{
    /// <summary>
    /// Projects the object's PDF-space box corners (left/top and right/bottom) onto a 10000×10000
    /// device with no rotation, then divides by 10000 to get page fractions. Min/Max put the
    /// corners in order, because device y grows downward while PDF y grows upward. If any of the
    /// three PDFium calls fails, result stays Rect.Empty and false is returned.
    /// </summary>
    private static bool GetPageBounds(Page page, IntPtr item, out System.Windows.Rect result)
    {
        result = System.Windows.Rect.Empty;
        if (Pdfium.FPDFPageObj_GetBounds(item, out float left, out float bottom, out float right, out float top) == 0 ||
            Pdfium.FPDF_PageToDevice(page.Handle, 0, 0, 10000, 10000, 0, left, top, out int x1, out int y1) == 0 ||
            Pdfium.FPDF_PageToDevice(page.Handle, 0, 0, 10000, 10000, 0, right, bottom, out int x2, out int y2) == 0)
            return false;
        result = new System.Windows.Rect(new System.Windows.Point(Math.Min(x1, x2) / 10000.0,
                                                                   Math.Min(y1, y2) / 10000.0),
                                         new System.Windows.Point(Math.Max(x1, x2) / 10000.0,
                                                                   Math.Max(y1, y2) / 10000.0));
        return true;
    }
    /// <summary>
    /// Walks the object's marks in order and returns the normalized Id, the optional Box and the
    /// mark handle of the first qualifying mark. If none qualifies, it returns (null, null,
    /// IntPtr.Zero).
    /// </summary>
    private static (string Id, System.Windows.Rect? Bounds, IntPtr Mark) ReadStudioBlock(IntPtr obj)
    {
        // A negative count is clamped to 0 before the cast to ulong; without the clamp it would
        // wrap to a huge loop bound.
        ulong count = (ulong)Math.Max(0, FPDFPageObj_CountMarks(obj));
        for (ulong i = 0; i < count; i++)
        {
            IntPtr mark = FPDFPageObj_GetMark(obj, (uint)i);
            if (mark == IntPtr.Zero) continue;
            // One 256-byte buffer is reused for the name, Id and Box. A value longer than the
            // buffer makes ReadMarkString return "", so an overlong name or Id fails its check and
            // an overlong Box leaves bounds null.
            var name = new byte[256];
            // Only a mark named SelneRaText that carries a 32-digit "N" format Guid Id qualifies.
            // The first such mark is returned.
            if (FPDFPageObjMark_GetName(mark, name, (uint)name.Length, out uint nameBytes) == 0 ||
                ReadMarkString(name, nameBytes) != "SelneRaText")
                continue;
            if (FPDFPageObjMark_GetParamStringValue(mark, "Id", name, (uint)name.Length, out uint idBytes) == 0 ||
                !Guid.TryParseExact(ReadMarkString(name, idBytes), "N", out Guid id))
                continue;
            System.Windows.Rect? bounds = null;
            if (FPDFPageObjMark_GetParamStringValue(mark, "Box", name, (uint)name.Length, out uint boundsBytes) != 0)
            {
                // Box holds x|y|width|height as invariant-culture page fractions. Each part must
                // be finite and within 0..1, width and height must be positive, and the right and
                // bottom edges may pass 1 only by 0.00001 of rounding slack. For example,
                // "0.1|0.2|0.5|0.3" gives Rect(0.1,0.2,0.5,0.3), while "0.6|0|0.5|0.1" is rejected
                // because 0.6+0.5 is 1.1. A rejected Box still returns the Id with null bounds.
                string[] cells = ReadMarkString(name, boundsBytes).Split('|');
                var values = new double[4];
                if (cells.Length == 4 && Enumerable.Range(0, 4).All(index => double.TryParse(cells[index], NumberStyles.Float, CultureInfo.InvariantCulture, out values[index]) &&
                                         double.IsFinite(values[index]) && values[index] >= 0 && values[index] <= 1) &&
                    values[2] > 0 && values[3] > 0 && values[0] + values[2] <= 1.00001 && values[1] + values[3] <= 1.00001)
                    bounds = new System.Windows.Rect(values[0], values[1], values[2], values[3]);
            }
            // Guid.ToString("N") gives 32 lowercase hex digits, so callers always compare one
            // canonical form whatever case was stored.
            return (id.ToString("N"), bounds, mark);
        }
        return (null, null, IntPtr.Zero);
    }
    /// <summary>
    /// Reads the value in two passes. The first call, with an empty buffer, only reports the byte
    /// size, which includes the 2-byte UTF-16 terminator. Sizes under 2 or above maximum return
    /// null, so maximum caps the allocation: 16 allows at most 7 characters, and "1" needs 4 bytes.
    /// </summary>
    private static string ReadStudioValue(IntPtr mark, string key, uint maximum)
    {
        if (mark == IntPtr.Zero) return null;
        byte[] empty = Array.Empty<byte>();
        if (FPDFPageObjMark_GetParamStringValue(mark, key, empty, 0, out uint size) == 0 || size < 2 || size > maximum)
            return null;
        var buffer = new byte[(int)size];
        return FPDFPageObjMark_GetParamStringValue(mark, key, buffer, size, out size) == 0
            ? null : ReadMarkString(buffer, size);
    }
    /// <summary>
    /// Decodes UTF-16LE and drops the trailing 2-byte terminator. A length below 2 or beyond the
    /// buffer yields "" rather than throwing.
    /// </summary>
    private static string ReadMarkString(byte[] buffer, uint length)
    {
        return length < 2 || length > buffer.Length
            ? "" : Encoding.Unicode.GetString(buffer, 0, (int)length - 2);
    }
    /// <summary>
    /// Always adds a fresh SelneRaText mark carrying Id and Box. Passing null content stops there,
    /// so the text properties are written only for blocks with content. Leading uses the "R" format
    /// so it reads back as the same double. Alignment is stored as its integer value. Emphasis
    /// packs bold as 1 and italic as 2, so bold italic is written as 3.
    /// </summary>
    private static void SetStudioBlock(IntPtr document, IntPtr obj, string id, string bounds,
                                       string content, double leading, BoxAlignment alignment, bool bold, bool italic)
    {
        IntPtr mark = Require(FPDFPageObj_AddMark(obj, "SelneRaText"));
        Require(FPDFPageObjMark_SetStringParam(document, obj, mark, "Id", id));
        Require(FPDFPageObjMark_SetStringParam(document, obj, mark, "Box", bounds));
        if (content == null) return;
        Require(FPDFPageObjMark_SetStringParam(document, obj, mark, "Content", content));
        Require(FPDFPageObjMark_SetStringParam(document, obj, mark, "Leading",
            FormattableString.Invariant($"{leading:R}")));
        Require(FPDFPageObjMark_SetStringParam(document, obj, mark, "Alignment",
            FormattableString.Invariant($"{(int)alignment}")));
        Require(FPDFPageObjMark_SetStringParam(document, obj, mark, "Emphasis",
            FormattableString.Invariant($"{(bold ? 1 : 0) + (italic ? 2 : 0)}")));
    }
    /// <summary>
    /// Opens the document and page under Gate and keeps a link only if its annotation rect maps to
    /// a non-empty on-page area and it resolves to a page inside the document. The destination
    /// comes from the link itself or, failing that, from a GoTo action. Other action types are
    /// dropped.
    /// </summary>
    internal static InternalLink[] ReadInternalLinks(string path, string password, int index)
    {
        lock (Gate)
        {
            using var document = new Document(path, password);
            using var page = new Page(document, index);
            var result = new List<InternalLink>();
            int position = 0;
            // FPDFLink_Enumerate advances position itself, and the loop ends when it returns 0.
            while (FPDFLink_Enumerate(page.Handle, ref position, out IntPtr link) != 0)
            {
                if (link == IntPtr.Zero || FPDFLink_GetAnnotRect(link, out Pdfium.PdfRect bounds) == 0 ||
                    !ToViewRect(page, bounds, out System.Windows.Rect area) || area.IsEmpty)
                    continue;
                IntPtr destination = FPDFLink_GetDest(document.Handle, link);
                if (destination == IntPtr.Zero)
                {
                    IntPtr action = FPDFLink_GetAction(link);
                    if (action != IntPtr.Zero && FPDFAction_GetType(action) == Pdfium.PDFACTION_GOTO)
                        destination = FPDFAction_GetDest(document.Handle, action);
                }
                if (destination == IntPtr.Zero) continue;
                int target = FPDFDest_GetDestPageIndex(document.Handle, destination);
                if (target < 0 || target >= document.Count) continue;
                System.Windows.Point? location = null;
                // A location is built only when the destination gives X or Y. The missing axis
                // takes the matching coordinate from DevicePoint(targetPage, 0, 0). If neither
                // axis is given, location stays null.
                if (FPDFDest_GetLocationInPage(destination, out int hasX, out int hasY, out _,
                    out float x, out float y, out _) != 0 && (hasX != 0 || hasY != 0))
                {
                    // The target page is opened only for links that carry a location, and it is
                    // disposed after each link.
                    using var targetPage = new Page(document, target);
                    var origin = DevicePoint(targetPage, 0, 0);
                    if (ToViewPoint(targetPage, hasX != 0 ? x : origin.X,
                                    hasY != 0 ? y : origin.Y, out System.Windows.Point point))
                        location = point;
                }
                result.Add(new InternalLink(area, target, location));
            }
            return result.ToArray();
        }
    }
    /// <summary>
    /// Uses the same 10000-unit device scaling as GetPageBounds. Points off the page yield values
    /// outside 0..1 instead of failing.
    /// </summary>
    private static bool ToViewPoint(Page page, double x, double y, out System.Windows.Point point)
    {
        if (Pdfium.FPDF_PageToDevice(page.Handle, 0, 0, 10000, 10000, 0, x, y, out int deviceX, out int deviceY) == 0)
        {
            point = default;
            return false;
        }
        point = new System.Windows.Point(deviceX / 10000.0, deviceY / 10000.0);
        return true;
    }
    /// <summary>
    /// The Rect built from two points orders the corners itself, and it is then clipped to the unit
    /// page. For example, a link spanning x 0.9 to 1.2 becomes 0.9 to 1.0. A link entirely off the
    /// page, or one with zero width or height, returns false.
    /// </summary>
    private static bool ToViewRect(Page page, Pdfium.PdfRect bounds, out System.Windows.Rect area)
    {
        area = System.Windows.Rect.Empty;
        if (!ToViewPoint(page, bounds.Left, bounds.Top, out System.Windows.Point first) ||
            !ToViewPoint(page, bounds.Right, bounds.Bottom, out System.Windows.Point second))
            return false;
        area = System.Windows.Rect.Intersect(new System.Windows.Rect(first, second),
                                             new System.Windows.Rect(0, 0, 1, 1));
        return !area.IsEmpty && area.Width > 0 && area.Height > 0;
    }
    /// <summary>
    /// Reports whether any object on the page carries the ConvertedScan flag "1" that WriteScan
    /// sets. The document is opened without a password.
    /// </summary>
    internal static bool HasConvertedOcr(string source, int index)
    {
        lock (Gate)
        {
            using var document = new Document(source, null);
            using var page = new Page(document, index);
            for (int position = 0; position < Pdfium.FPDFPage_CountObjects(page.Handle); position++)
            {
                IntPtr mark = ScanImageMark(Pdfium.FPDFPage_GetObject(page.Handle, position));
                if (mark != IntPtr.Zero && ReadStudioValue(mark, ConvertedScan, 16) == "1") return true;
            }
            return false;
        }
    }
    /// <summary>
    /// Returns the number of pages that received recognized content, and saves to output only when
    /// that number is above zero. Protected, signed or XFA documents are refused before anything is
    /// opened. One Document instance is shared by all pages, and embedded fonts are reused across
    /// pages through the fonts dictionary keyed by PDF font name. The finally block disposes both
    /// under Gate, on cancellation or failure too.
    /// </summary>
    internal static int ConvertScans(string source, string output, int[] selected,
                                     IProgress<string> progress, CancellationToken token)
    {
        Info info = Inspect(source, null);
        if (info.Protected || info.Signatures > 0 || info.Xfa)
            throw new InvalidOperationException(UiText.Get("L’OCR richiede un PDF modificabile e senza firme digitali."));
        ValidateSelection(selected, info.Pages);
        ImageRecognition recognizer = new ImageRecognition(null);
        Document document;
        lock (Gate) document = new Document(source, null);
        var fonts = new Dictionary<string, EmbeddedTextFont>();
        int converted = 0;
        try
        {
            for (int item = 0; item < selected.Length; item++)
            {
                token.ThrowIfCancellationRequested();
                int index = selected[item];
                progress?.Report(UiText.Format($"OCR · pagina {item + 1} di {selected.Length}"));
                int rotation;
                // Rotation is read first, so existing glyph bounds can be brought into the
                // rotation-0 frame used for writing.
                lock (Gate) using (var page = new Page(document, index)) rotation = Pdfium.FPDFPage_GetRotation(page.Handle);
                // Single-character bullets and dashes are dropped, so a page holding only list
                // markers still counts as having no native text when glyphs.Length is tested
                // below. They also never count as existing lines in AnalyzeScan.
                TextGlyph[] glyphs = ReadGlyphs(source, index, null)
                    .Where(glyph => !(glyph.Text.Trim().Length == 1 &&
                                      "•‣▪◦‧∙·-‐‑–—−".Contains(glyph.Text.Trim())))
                    .Select(glyph => glyph with { Bounds = UnrotatedScanBounds(glyph.Bounds, rotation) })
                    .ToArray();
                ImageTarget[] images = ReadImages(source, null, index, true, true);
                var scans = new List<ScanContent>();
                foreach (var scanSource in ScanSources(document, source, index, images, glyphs.Length == 0, rotation))
                {
                    token.ThrowIfCancellationRequested();
                    ScanContent scan = AnalyzeScan(scanSource, recognizer, glyphs, token);
                    if (scan != null) scans.Add(scan);
                }
                // A page whose sources all produced null is skipped and not counted as converted.
                if (scans.Count == 0) continue;
                // Rotation is set to 0 while writing, so the rotation-0 coordinates used
                // throughout match the page. The finally block restores it even if WriteScan
                // throws.
                lock (Gate) using (var page = new Page(document, index))
                {
                    if (rotation != 0) Pdfium.FPDFPage_SetRotation(page.Handle, 0);
                    try
                    {
                        var masks = new List<System.Windows.Rect>();
                        foreach (ScanContent scan in scans)
                            WriteScan(document, page, scan, fonts, masks, token);
                        // The loop runs backwards so that removing an object does not shift the
                        // indices still to be visited. Only invisible or clip-mode text is
                        // removed, and only when it fits inside a mask widened by 0.012 on each
                        // side. A mask spanning x 0.10 to 0.40, for example, accepts text from
                        // 0.088 to 0.412. Visible text is kept.
                        for (int position = Pdfium.FPDFPage_CountObjects(page.Handle) - 1; position >= 0; position--)
                        {
                            IntPtr old = Pdfium.FPDFPage_GetObject(page.Handle, position);
                            if (Pdfium.FPDFPageObj_GetType(old) == Pdfium.FPDF_PAGEOBJ_TEXT &&
                                FPDFTextObj_GetTextRenderMode(old) is Pdfium.FPDF_TEXTRENDERMODE_INVISIBLE or Pdfium.FPDF_TEXTRENDERMODE_CLIP &&
                                GetPageBounds(page, old, out var oldBounds) &&
                                masks.Any(mask => oldBounds.Left >= mask.Left - 0.012 && oldBounds.Right <= mask.Right + 0.012 &&
                                                   oldBounds.Top >= mask.Top - 0.012 && oldBounds.Bottom <= mask.Bottom + 0.012))
                                Remove(old, page);
                        }
                        // Content is regenerated while rotation is still 0, after all removals and
                        // insertions.
                        Require(Pdfium.FPDFPage_GenerateContent(page.Handle));
                    }
                    finally
                    {
                        if (rotation != 0) Pdfium.FPDFPage_SetRotation(page.Handle, rotation);
                    }
                }
                converted++;
            }
            // A cancellation requested after the last page still prevents the save.
            token.ThrowIfCancellationRequested();
            if (converted > 0) lock (Gate) Save(document, output);
        }
        finally
        {
            lock (Gate)
            {
                foreach (EmbeddedTextFont font in fonts.Values) font.Dispose();
                document.Dispose();
            }
        }
        return converted;
    }
    /// <summary>
    /// Rotation counts quarter turns as PDFium reports them (0 to 3); any other value leaves bounds
    /// unchanged. For rotation 1, Rect(0.1,0.2,0.3,0.4) has Right 0.4, so it becomes x 0.2, y
    /// 1-0.4=0.6, width 0.4, height 0.3.
    /// </summary>
    private static System.Windows.Rect UnrotatedScanBounds(System.Windows.Rect bounds, int rotation)
    {
        return rotation switch
        {
            1 => new System.Windows.Rect(bounds.Top, 1 - bounds.Right, bounds.Height, bounds.Width),
            2 => new System.Windows.Rect(1 - bounds.Right, 1 - bounds.Bottom, bounds.Width, bounds.Height),
            3 => new System.Windows.Rect(1 - bounds.Bottom, bounds.Left, bounds.Height, bounds.Width),
            _ => bounds
        };
    }
    /// <summary>
    /// This is a lazy iterator: the Gate section runs on the first MoveNext, and the lock is
    /// released before anything is yielded. It yields either one full-page render with Index -1
    /// over the unit field or one bitmap per image target. Images are skipped when they are nested
    /// (Children not null), marked as illustrations or already converted. A candidate must pass
    /// CanSplitScanImage and lie wholly on the page.
    /// </summary>
    private static IEnumerable<ScanSource> ScanSources(Document document, string source, int index,
                                                       ImageTarget[] images, bool noNativeText, int rotation)
    {
        var field = new System.Windows.Rect(0, 0, 1, 1);
        var targets = new List<ImageTarget>();
        System.Windows.Media.Imaging.BitmapSource rendered = null;
        lock (Gate)
        {
            using var page = new Page(document, index);
            if (rotation != 0) Pdfium.FPDFPage_SetRotation(page.Handle, 0);
            try
            {
                bool converted = false;
                foreach (var image in images.Where(item => item.Children == null && !item.IsIllustration))
                {
                    IntPtr obj = Pdfium.FPDFPage_GetObject(page.Handle, image.Index);
                    IntPtr mark = ScanImageMark(obj);
                    if (mark != IntPtr.Zero && ReadStudioValue(mark, ConvertedScan, 16) == "1")
                    {
                        converted = true;
                        continue;
                    }
                    if (CanSplitScanImage(page, obj) && GetPageBounds(page, obj, out System.Windows.Rect bounds) &&
                        field.Contains(bounds))
                        targets.Add(image with { Bounds = bounds });
                }
                // 0.53 is a share of page area; for example, an image of 0.8×0.7 covers 0.56 and
                // qualifies.
                bool paperPicture = images.Any(picture => picture.Bounds.Width * picture.Bounds.Height >= 0.53);
                // The whole page is rendered only if all of these hold. The page has no native
                // text and nothing on it is converted. Some image covers at least 53% of the page,
                // but no splittable target is that large. Every object on the page is an image, a
                // shading, or invisible or clip-mode text. A single visible path or visible text
                // run makes the code fall back to the per-image targets.
                if (noNativeText && !converted && paperPicture &&
                    (targets.Count == 0 || !targets.Any(image => image.Bounds.Width * image.Bounds.Height >= 0.53)) &&
                    Enumerable.Range(0, Pdfium.FPDFPage_CountObjects(page.Handle)).Select(
                        n => Pdfium.FPDFPage_GetObject(page.Handle, n))
                        .All(item => { int type = Pdfium.FPDFPageObj_GetType(item); return type is Pdfium.FPDF_PAGEOBJ_IMAGE or Pdfium.FPDF_PAGEOBJ_SHADING ||
                                                       (Pdfium.FPDFPageObj_GetType(item) == Pdfium.FPDF_PAGEOBJ_TEXT &&
                                                        ((type = FPDFTextObj_GetTextRenderMode(item)) is Pdfium.FPDF_TEXTRENDERMODE_INVISIBLE or Pdfium.FPDF_TEXTRENDERMODE_CLIP)); }))
                    rendered = RenderPage(document, page, 3.35, 3600, "", false).Bitmap;
            }
            finally
            {
                if (rotation != 0) Pdfium.FPDFPage_SetRotation(page.Handle, rotation);
            }
        }
        // When a render exists, the per-image targets are ignored entirely.
        if (rendered != null)
            yield return new ScanSource(-1, field, rendered);
        else foreach (ImageTarget image in targets)
        {
            BitmapSource pixels;
            try
            {
                // An InvalidOperationException from CopyImage skips only that image. Results
                // smaller than 24×14 pixels are dropped as too small to recognize.
                pixels = CopyImage(source, null, index, image, true, false);
            }
            catch (InvalidOperationException)
            {
                continue;
            }
            if (pixels == null || pixels.PixelWidth < 24 || pixels.PixelHeight < 14) continue;
            yield return new ScanSource(image.Index, image.Bounds, pixels);
        }
    }
    /// <summary>
    /// Recognized boxes are fractions of the source bitmap, and they are compared with the existing
    /// glyph boxes as they are. A table survives only if it is wider than 0.055, has an area above
    /// 0.006, and is crossed by at least two existing glyph runs longer than one character.
    /// </summary>
    private static ScanContent AnalyzeScan(ScanSource source, ImageRecognition recognizer,
                                           TextGlyph[] existing, CancellationToken token)
    {
        var scan = recognizer.ReadLayout(source.Pixels, token, 52f, true);
        RecognizedTable[] tables = scan.Tables.Where(table => table.Bounds.Width > 0.055 &&
            table.Bounds.Width * table.Bounds.Height > 0.006 &&
            existing.Count(line => line.Bounds.Top < table.Bounds.Bottom && line.Bounds.Bottom > table.Bounds.Top &&
                line.Text.Trim().Length > 1 &&
                line.Bounds.Left < table.Bounds.Right && line.Bounds.Right > table.Bounds.Left) >= 2).ToArray();
        // A recognized line is kept only if some existing glyph run overlaps it by more than 55%
        // of the smaller box's area and the text lengths are within a 0.55 ratio both ways. For
        // example, "Invoice" (7) against "Invoice 12" (10) gives 0.7 and 1.43, so it passes.
        // Paragraphs left empty are dropped.
        var paragraphs = scan.Paragraphs
            .Select(paragraph => paragraph.Where(line => existing.Any(old =>
            {
                var cover = System.Windows.Rect.Intersect(old.Bounds, line.Bounds);
                return !cover.IsEmpty && cover.Width * cover.Height >
                       Math.Min(old.Bounds.Width * old.Bounds.Height,
                                line.Bounds.Width * line.Bounds.Height) * 0.55 &&
                       (double)old.Text.Length / Math.Max(1, line.Text.Length) >= 0.55 &&
                       (double)line.Text.Length / Math.Max(1, old.Text.Length) >= 0.55;
            })).ToArray()).Where(paragraph => paragraph.Length > 0).ToArray();
        if (tables.Length == 0 && paragraphs.Length == 0) return null;
        var occupied = paragraphs.SelectMany(paragraph => paragraph)
            .Select(line => line.Bounds)
            .Concat(tables.Select(table => table.Bounds)).ToArray();
        // Illustration regions are searched outside the kept lines and tables. They must be wider
        // than 0.08, taller than 0.055 and larger in area than 0.012.
        System.Windows.Rect[] figures = ScanIllustrations(source.Pixels, scan.Images, occupied, token)
            .Where(bounds => bounds.Width > 0.08 && bounds.Height > 0.055 &&
                             bounds.Width * bounds.Height > 0.012).ToArray();
        return new ScanContent(source, paragraphs, tables, figures);
    }
    /// <summary>
    /// The masks list receives page-space areas for lines and tables but not for figures.
    /// ConvertScans uses them afterwards to remove old invisible text.
    /// </summary>
    private static void WriteScan(Document document, Page page, ScanContent content,
                                  Dictionary<string, EmbeddedTextFont> fonts,
                                  List<System.Windows.Rect> masks, CancellationToken token)
    {
        IntPtr image;
        var paper = new ScanPixels(content.Source.Pixels);
        var size = ReadPageSize(page);
        ImageRecognition.TextLine[] lines = content.Paragraphs.SelectMany(paragraph => paragraph).ToArray();
        // Each paragraph's ink is sampled under its widest line, which gives the most pixels to
        // read, before the text is cleared from the paper.
        System.Windows.Media.Color[] colors = content.Paragraphs.Select(paragraph => paper.ReadInk(paragraph.MaxBy(row => row.Bounds.Width)!.Bounds)).ToArray();
        foreach (ImageRecognition.TextLine line in lines)
        {
            paper.Clear(line.Bounds, 1);
            masks.Add(ImageArea(line.Bounds));
        }
        foreach (RecognizedTable table in content.Tables)
        {
            paper.Clear(table.Bounds, 1);
            masks.Add(ImageArea(table.Bounds));
        }
        foreach (System.Windows.Rect bounds in content.Figures) paper.Clear(bounds, 0);
        // A full-page source (Index -1) empties the page and inserts the cleaned bitmap as a new
        // background over the field. Otherwise the original image object gets the cleaned pixels
        // in place.
        if (content.Source.Index < 0)
        {
            for (int position = Pdfium.FPDFPage_CountObjects(page.Handle) - 1; position >= 0; position--)
                Remove(Pdfium.FPDFPage_GetObject(page.Handle, position), page);
            image = InsertPageImage(document, page, paper.ToBitmap(), content.Source.Field, OcrBackgroundMark, 0);
        }
        else
        {
            image = Require(Pdfium.FPDFPage_GetObject(page.Handle, content.Source.Index));
            SetImageBitmap(image, paper.ToBitmap());
        }
        // The ConvertedScan flag is set to "1" on the image's mark, which is what HasConvertedOcr
        // and ScanSources test to skip the image on a later run.
        SaveScanIllustrations(document, image, Array.Empty<System.Windows.Rect>());
        Require(FPDFPageObjMark_SetStringParam(document.Handle, image,
            ScanImageMark(image), ConvertedScan, "1"));
        foreach (System.Windows.Rect bounds in content.Figures)
        {
            token.ThrowIfCancellationRequested();
            // Figures are cropped from the original pixels, not from the cleared paper, so their
            // content survives as separate images.
            var crop = new CroppedBitmap(content.Source.Pixels, paper.PixelBounds(bounds, 0));
            InsertPageImage(document, page, crop, ImageArea(bounds), OcrIllustrationMark, 0);
        }
        foreach (RecognizedTable table in content.Tables)
        {
            token.ThrowIfCancellationRequested();
            // Grid positions are mapped from image fractions to page fractions. With a field Left
            // of 0.2 and Width of 0.5, x 0.4 becomes 0.2+0.4×0.5=0.4.
            ApplyTable(document, page, table with
            {
                X = table.X.Select(item => content.Source.Field.Left + item * content.Source.Field.Width).ToArray(),
                Y = table.Y.Select(item => content.Source.Field.Top + item * content.Source.Field.Height).ToArray()
            }, null, false);
        }
        for (int paragraphIndex = 0; paragraphIndex < content.Paragraphs.Length; paragraphIndex++)
        {
            token.ThrowIfCancellationRequested();
            // Rows are mapped to the page and ordered by baseline from top to bottom, which the
            // spacing and block top below rely on.
            var rows = content.Paragraphs[paragraphIndex]
                .Select(line => line with { Bounds = ImageArea(line.Bounds),
                                            Baseline = content.Source.Field.Top + line.Baseline * content.Source.Field.Height })
                .OrderBy(line => line.Baseline).ToArray();
            var bounds = rows.Select(line => line.Bounds).Aggregate(System.Windows.Rect.Union);
            // Leading is the median row height in page units, clamped to 5..96. With an even count
            // the upper middle is taken: heights 10, 12, 14 and 20 give index 2, so 14.
            double leading = Math.Clamp(rows.Select(row => row.Bounds.Height * size.Height).Order()
                .ElementAt(rows.Length / 2), 5, 96);
            // Line spacing is the mean baseline gap in page units; a single row uses leading×1.22
            // instead. For example, baselines 0.10 and 0.13 on an 800-unit-high page give
            // 0.03×800/1=24.
            double height = rows.Length > 1
                ? (rows[^1].Baseline - rows[0].Baseline) * size.Height / (rows.Length - 1)
                : leading * 1.22;
            // The block is padded 4 units to the left and starts leading×0.9+3 units above the
            // first baseline. It ends 6 units right of the text and extends down far enough for
            // rows×spacing+5 units. Every edge is clamped to the source field, and width and
            // height never fall below 0.004.
            var block = new System.Windows.Rect(
                Math.Max(content.Source.Field.Left, bounds.Left - 4 / size.Width),
                Math.Max(content.Source.Field.Top, rows[0].Baseline - (leading * 0.9 + 3) / size.Height), 0, 0);
            block.Width = Math.Max(0.004, Math.Min(content.Source.Field.Right, bounds.Right + 6 / size.Width) - block.X);
            block.Height = Math.Max(0.004, Math.Min(content.Source.Field.Bottom,
                Math.Max(bounds.Bottom + 3 / size.Height, block.Top + (height * rows.Length + 5) / size.Height)) - block.Y);
            string[] text = rows.Select(row => row.Text).ToArray();
            var first = rows[0];
            // The font follows the first row's bold and italic and all of the paragraph text. One
            // EmbeddedTextFont per font name is created and then reused.
            string pdfFont = TextFace.FontForText(TextFace.All[0].PdfName(first.Bold, first.Italic), text, first.Bold, first.Italic);
            if (!fonts.TryGetValue(pdfFont, out EmbeddedTextFont embeddedFont))
                fonts[pdfFont] = embeddedFont = new EmbeddedTextFont(document.Handle, pdfFont);
            var color = colors[paragraphIndex];
            ApplyTextBox(document, page, new BoxText(block, text, pdfFont, leading, color.R, color.G, color.B,
                                                     null, height, BoxAlignment.Left, string.Join(" ", text),
                                                     first.Bold, first.Italic, null, null, false), null, false, rows, embeddedFont, fonts);
        }

        // Maps a rect from source-image fractions to page fractions. With a field of
        // (0.1,0.2,0.5,0.4), area (0.5,0.5,0.2,0.1) becomes (0.35,0.4,0.1,0.04).
        System.Windows.Rect ImageArea(System.Windows.Rect area) => new System.Windows.Rect(
            content.Source.Field.Left + area.Left * content.Source.Field.Width,
            content.Source.Field.Top + area.Top * content.Source.Field.Height,
            area.Width * content.Source.Field.Width,
            area.Height * content.Source.Field.Height);
    }
    /// <summary>
    /// The object is detached from the page before it is destroyed. After FPDFPage_RemoveObject the
    /// page no longer owns the object, so the caller must free it.
    /// </summary>
    private static void Remove(IntPtr item, Page page)
    {
        Require(Pdfium.FPDFPage_RemoveObject(page.Handle, item));
        Pdfium.FPDFPageObj_Destroy(item);
    }
    /// <summary>
    /// Adds up the widths of glyph overlaps whose height reaches 55% of the smaller of the glyph
    /// and line heights. It returns true as soon as the total passes 32% of the line width; for a
    /// 0.5-wide line, that means more than 0.16. Overlapping glyphs are each counted.
    /// </summary>
    private static bool HasVisibleWords(TextGlyph[] glyphs, System.Windows.Rect line)
    {
        double covered = 0;
        foreach (TextGlyph glyph in glyphs)
        {
            var cover = System.Windows.Rect.Intersect(glyph.Bounds, line);
            if (!cover.IsEmpty && cover.Height >= Math.Min(glyph.Bounds.Height, line.Height) * .55) covered += cover.Width;
            if (covered > line.Width * .32) return true;
        }
        return false;
    }
    /// <summary>
    /// Writes a new document with a single empty page of 595.28×841.89 points, which is A4. Content
    /// is generated before saving.
    /// </summary>
    internal static void CreateBlank(string output)
    {
        lock (Gate)
        {
            using var document = new Document(null, null);
            using (var page = new Page(Pdfium.FPDFPage_New(document.Handle, 0, 595.28, 841.89)))
                Require(Pdfium.FPDFPage_GenerateContent(page.Handle));
            Save(document, output);
        }
    }
}
}
