/*
 * Builds a Word (WordprocessingML) package inside the given zip from a PDF, one page at a time.
 * Each page's layout blocks, native tables and pictures become pieces positioned in page-relative
 * coordinates (0 to 1). Pictures can also be embedded straight into the body, and recognised text
 * from pictures becomes further pieces. When DetectWordColumns finds a two-column split, the
 * pieces are divided into header, column body and footer sections, and AddColumn lays each one out
 * top to bottom, turning vertical gaps into spacing. The shared body, numbering and links are
 * written out as document.xml, numbering.xml and the relationship parts after the last page.
 */
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;
using CydeVan;
using CydeVan.Text;

namespace PdfStudioPro;

static partial class OfficeExports
{
    static void Word(string source,ZipArchive zip,CancellationToken cancellation)
    {
        // The document stays open until the package parts after the page loop have been written.
        using var document = PdfDocument.Open(source);
        var recognizer = new ImageRecognition();
        var body = new XElement(W + "body");
        // The numbering relationship comes first because numbering.xml is always written. Image
        // relationships are appended in the order pictures are embedded.
        var links = new List<(string Id, string Type, string Target)> {
            ("rIdNumbering", "numbering", "numbering.xml")
        };
        // One list numbering is shared by all pages, so list definitions from every page end up in
        // the single numbering.xml.
        var numbering = new WordLists();
        // This counter is also advanced inside table lambdas, which run only when AddColumn builds
        // the element, so image ids follow output order rather than discovery order.
        int imageId = 0;
        // A picture stored in the package: its relationship id and a drawing number unique in the document.
        (string Id, int Index) EmbeddedImage(int id, BitmapSource image)
        {
            SavePng(zip, $"word/media/image{id}.png", image);
            links.Add(($"rIdImage{id}", "image", $"media/image{id}.png"));
            // The drawing number is the id plus one, so image id 0 gives relationship rIdImage0
            // and drawing number 1.
            return ($"rIdImage{id}", id + 1);
        }
        for (int index = 0; index < document.PageCount; index++)
        {
            cancellation.ThrowIfCancellationRequested();
            var page = document.GetPage(index + 1);
            var physical = PageSize(page);
            // A 612×792 page gives 1584/792 = 2, clamped to 1, so it keeps its size. A 2000×3000
            // page is scaled by 0.528, so its longest side becomes 1584.
            var shrink = Math.Min(1, 1584 / Math.Max(physical.Width, physical.Height));
            var size = new Size(physical.Width * shrink, physical.Height * shrink);
            var geometry = PdfLayoutAnalyzer.Analyze(page, new TextExtractionOptions { IncludeHiddenLayers = false });
            // Block rectangles are page-relative fractions, and clipping them to this unit
            // rectangle drops any part lying off the page.
            var whole = new Rect(0, 0, 1, 1);
            var pieces = new List<WordPiece>();
            var glyphs = PdfEngine.ReadGlyphs(source, index);
            // Any invisible glyph sends every picture on this page down the erase-and-place-behind
            // path instead of text recognition.
            bool hasHiddenText = glyphs.Any(glyph => glyph.Invisible);
            var blocks = geometry.Blocks.Select(block =>
                {
                    var area = ProfessionalPdf.ViewRect(page, block.Bounds);
                    area.Intersect(whole);
                    return (block, area);
                })
                .Where(item => !item.area.IsEmpty && !string.IsNullOrWhiteSpace(item.block.Text) &&
                    item.block.Text.Length > 0).ToArray();
            // Both local functions share this raster, so the page is rendered at most once and
            // only if something asks for it.
            BitmapSource? raster = null;
            // A negative index means no highlight. Otherwise the raster's pixels, 4 bytes each,
            // are searched for highlights, and the colour of the nth one is returned, or null when
            // fewer are found.
            Color? HighlightColor(int highlightIndex)
            {
                if (highlightIndex < 0)
                    return null;
                raster ??= PdfEngine.Render(source, null, index, 220 / 72d, 3600).Bitmap;
                int width = raster.PixelWidth, height = raster.PixelHeight;
                var pixels = new byte[width * height * 4];
                raster.CopyPixels(pixels, width * 4, 0);
                var highlights = PageHighlights.Find(pixels, width, height);
                return highlightIndex < highlights.Length ? highlights[highlightIndex].Color : null;
            }
            // Each caller gets its own frozen copy, so the shared raster itself is never handed
            // out.
            BitmapSource PageRaster()
            {
                raster ??= PdfEngine.Render(source, null, index, 220 / 72d, 3600).Bitmap;
                var image = new WriteableBitmap(raster);
                image.Freeze();
                return image;
            }
            var ink = new WordInk(PdfEngine.ReadHighlights(source, null, index,
                HighlightColor),
                () =>
                {
                    return PdfEngine.ReadGlyphs(source, index);
                },
                PageRaster);
            // The page counts as Latin when ASCII letters outnumber letters above U+024F. For
            // example, 120 against 40 gives true, and a tie gives false.
            var latinPage = blocks.Sum(item => item.block.Text.Count(c => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z')) >
                blocks.Sum(item => item.block.Text.Count(c => char.IsLetter(c) && c > 0x024F));
            // Tables whose cells are all empty are dropped, so they neither become pieces nor
            // suppress overlapping blocks.
            var tables = NativeTables(page, blocks.Select(item => item.block).ToArray(), physical).Where(table =>
                table.Cells.Any(cell => cell.Text.Length > 0)).ToList();
            foreach (var table in tables) pieces.Add(new WordPiece(table.Area,
                _ => TableXml(table, ink, latinPage, image => EmbeddedImage(imageId++, image)), false, false));
            foreach (var item in blocks)
            {
                var block = item.block;
                var area = item.area;
                // Blocks belonging to a table, or overlapping a kept table, are skipped so that
                // table text is not emitted twice.
                if (block.Table is not null || string.IsNullOrWhiteSpace(block.Text) || tables.Any(table => table.Area.IntersectsWith(area))) continue;
                pieces.Add(new WordPiece(area,
                    fragment => ParagraphXml(block, fragment, ink, latinPage),
                    block.Kind is LayoutBlockKind.Figure or LayoutBlockKind.Formula));
            }
            // These words are later erased from pictures on hidden-text pages, and they also
            // remove recognised lines whose tokens are already native text at that spot.
            var nativeWords = blocks.Where(item => item.block.Table is null)
                .SelectMany(item => DistinctWords(item.block.Text).Select(text => (
                    Area: WordBoundingBox(item.block, text, item.area, physical), Tokens: WordTokens(text))))
                .Where(item => item.Tokens.Count > 0 && !item.Area.IsEmpty).ToArray();
            var images = PdfEngine.ReadImages(source, null, index, true, true);
            // A page counts as a scan when no text block survived the filter above.
            bool scanPage = blocks.Length == 0;
            foreach (var image in images)
            {
                cancellation.ThrowIfCancellationRequested();
                BitmapSource crop;
                // When the image cannot be copied directly, its bounds are cut out of the rendered
                // page instead.
                try { crop = PdfEngine.CopyImage(source, null, index, image, false, false); }
                catch (InvalidOperationException) { crop = CropBitmap(PageRaster(), image.Bounds); }
                AddImage(crop, image.Bounds);
            }
            // A page with no text, table or picture pieces still produces its full-page image.
            if (pieces.Count == 0) AddImage(PageRaster(), whole);
            // Content margins follow the outermost pieces but are kept within fixed ranges. A
            // leftmost piece at .02 gives .045, and a page without pieces gives .065.
            var contentLeft = Math.Clamp(pieces.Select(piece => piece.Area.Left).DefaultIfEmpty(.065).Min(), .045, .12);
            var contentRight = Math.Clamp(pieces.Select(piece => piece.Area.Right).DefaultIfEmpty(.935).Max(), .88, .955);
            var contentTop = Math.Clamp(pieces.Select(piece => piece.Area.Top).DefaultIfEmpty(.055).Min(), .038, .115);
            var contentBottom = Math.Clamp(pieces.Select(piece => piece.Area.Bottom).DefaultIfEmpty(.95).Max(), .885, .963);
            // On scan pages the ranges widen and padding is added. For example, a rightmost edge
            // of .95 becomes .964.
            if (scanPage && pieces.Any(piece => piece.Scan))
            {
                contentLeft = Math.Clamp(pieces.Min(piece => piece.Area.Left), .012, .18);
                contentRight = Math.Clamp(pieces.Max(piece => piece.Area.Right) + .014, .84, .991);
                contentTop = Math.Clamp(pieces.Min(piece => piece.Area.Top) - .009, .010, .38);
                contentBottom = Math.Clamp(pieces.Max(piece => piece.Area.Bottom) + .025, .880, .991);
            }
            var contentRegion = new Rect(contentLeft, contentTop, contentRight - contentLeft, contentBottom - contentTop);
            WordColumns? pageColumns = DetectWordColumns(pieces, contentRegion, scanPage);
            var wordLayoutSections = new List<(WordPiece[] Pieces, WordColumns? Columns)>();
            // With the margins clamped as above, no piece can pass both the header and the footer
            // test, so every piece lands in exactly one section.
            if (pageColumns is not null)
            {
                var header = pieces.Where(piece => piece.Area.Bottom < contentRegion.Top + .006).ToArray();
                var footer = pieces.Where(piece => piece.Area.Top > contentRegion.Bottom - .055).ToArray();
                if (header.Length > 0) wordLayoutSections.Add((header, null));
                wordLayoutSections.Add((pieces.Where(piece => piece.Area.Bottom >= contentRegion.Top + .006 &&
                    piece.Area.Top <= contentRegion.Bottom - .055).ToArray(), pageColumns));
                if (footer.Length > 0) wordLayoutSections.Add((footer, null));
            }
            else wordLayoutSections.Add((pieces.ToArray(), null));
            for (int wordSection = 0; wordSection < wordLayoutSections.Count; wordSection++)
            {
                var layoutSection = wordLayoutSections[wordSection];
                var columns = layoutSection.Columns;
                if (columns is not null)
                {
                    // A split of .5 with a gap of .04 gives a left column ending at .48 and a
                    // right column starting at .52.
                    double leftEnd = columns.Split - columns.Gap / 2, rightStart = columns.Split + columns.Gap / 2;
                    var left = new Rect(contentRegion.Left, contentRegion.Top, leftEnd - contentRegion.Left, contentRegion.Height);
                    var right = new Rect(rightStart, contentRegion.Top, contentRegion.Right - rightStart, contentRegion.Height);
                    // On scan pages after the header, this is the distance in page units from the
                    // previous section's lowest piece down to the column top, minus 8. Each column
                    // starts fresh after the column break, so the spacer is added before both.
                    double flowGap = scanPage && wordSection > 0
                        ? Math.Max(0, (columns.Top - wordLayoutSections[wordSection - 1].Pieces.Max(piece => piece.Area.Bottom)
                        ) * size.Height - 8) : 0;
                    if (flowGap > 3) body.Add(ScanWordSpacer(flowGap));
                    AddColumn(layoutSection.Pieces.Where(piece => piece.Area.Left + piece.Area.Width / 2 < columns.Split),
                        left, columns.Top);
                    // A one-line paragraph holding a column break moves the following pieces into
                    // the right-hand column.
                    body.Add(new XElement(W + "p", new XElement(W + "pPr", WordSpacing(1)),
                        new XElement(W + "r", new XElement(W + "br", WA("type", "column")))));
                    if (flowGap > 3) body.Add(ScanWordSpacer(flowGap));
                    AddColumn(layoutSection.Pieces.Where(piece => piece.Area.Left + piece.Area.Width / 2 >= columns.Split),
                        right, columns.Top);
                }
                else AddColumn(layoutSection.Pieces, contentRegion,
                    wordSection == 0 ? contentRegion.Top : pageColumns?.Bottom ?? contentRegion.Top);
                // Header and footer sections get null columns, so only the body section is laid
                // out in two columns.
                var flowingSection = FlowWordSection(size, contentRegion, wordSection == 0, layoutSection.Columns);
                // The PDF page size is supplied in every section's `w:sectPr`.  Only the final section may be
                // the document's final root-level element; middle flow sections are paragraphs containing a
                // section break, so additional body elements continue to parse as valid Word content.
                if (index + 1 == document.PageCount && wordSection + 1 == wordLayoutSections.Count)
                    body.Add(flowingSection);
                else body.Add(new XElement(W + "p", new XElement(W + "pPr", WordSpacing(1), flowingSection)));
            }

            // Block bounds are mapped through the page's view transform, with this page's size and
            // shrink factor.
            XElement ParagraphXml(LayoutBlock block, Rect fragment, WordInk blockInk, bool latin) =>
                BlockParagraph(block, fragment, blockInk, latin, size, shrink, numbering, bounds => ProfessionalPdf.ViewRect(page, bounds));
            // A picture goes in as it is, unless it carries text: a scan whose text the page already
            // holds invisibly has that text erased and lies behind it; otherwise recognised
            // paragraphs and tables (not already native text) become Word text over the picture,
            // erased from it.
            void AddImage(BitmapSource image, Rect area)
            {
                // The placement converts page fractions to scaled page units. For example, X .1 on
                // a 612-wide page gives 61.2.
                var place = new Rect(area.X * size.Width, area.Y * size.Height, area.Width * size.Width, area.Height * size.Height);
                if (hasHiddenText)
                {
                    // Each overlapping native word is converted into coordinates relative to the
                    // picture before being erased, so its invisible text is what shows over the
                    // picture.
                    var (hidden, hiddenIndex) = EmbeddedImage(imageId++, EraseBitmapRegions(image,
                        nativeWords.Where(word => word.Area.IntersectsWith(area)).Select(word => Within(area, word.Area))));
                    body.Add(PictureParagraph(hidden, hiddenIndex, place, 0, true));
                    return;
                }
                // Recognition runs only on pictures covering at least 1.6% of the page (for
                // example .2 by .08) and measuring at least 32×24 pixels.
                var scan = area.Width * area.Height >= .016 && image.PixelWidth >= 32 && image.PixelHeight >= 24
                    ? recognizer.ReadLayout(image, cancellation, 53f, true) : null;
                var grids = scan?.Tables.Where(table => table.IsValid).ToArray() ?? [];
                // A recognised line is dropped when it mostly lies in a recognised table or
                // figure, or when every token it contains already exists as a native word
                // overlapping the line's position on the page.
                var paragraphs = scan?.Paragraphs.Select(lines => lines.Where(line =>
                        !grids.Any(table => Overlap(table.Bounds, line.Bounds) > .6) && !scan.Images.Any(figure => Overlap(figure, line.Bounds) > .7) &&
                        !WordTokens(line.Text).All(token => nativeWords.Any(word => word.Tokens.Contains(token) && word.Area.IntersectsWith(PlaceIn(area, line.Bounds)))))
                    .ToArray()).Where(lines => lines.Length > 0).ToArray() ?? [];
                // When nothing was recognised, the picture becomes an ordinary flowing piece
                // instead of a background.
                if (grids.Length + paragraphs.Length == 0)
                {
                    // A picture taller than most text areas lies behind the text instead of taking its height.
                    var (id, index) = EmbeddedImage(imageId++, image);
                    pieces.Add(new WordPiece(area, fragment => PictureParagraph(id, index, place, fragment.Y, area.Height >= .7)));
                    return;
                }
                // The scan ink is tied to this picture and its area, so recognised text can draw
                // on it.
                var scanInk = ink.WithScan(image, area);
                foreach (var grid in grids)
                {
                    var table = OcrTable(grid, area, physical);
                    pieces.Add(new WordPiece(table.Area, _ => TableXml(table, scanInk, latinPage, picture => EmbeddedImage(imageId++, picture)), false, true));
                }
                foreach (var lines in paragraphs)
                {
                    var placed = lines.Select(line => new WordLine(line.Text, PlaceIn(area, line.Bounds),
                        Math.Clamp(line.Bounds.Height * area.Height * size.Height * .85, 4, 72), "Arial", line.Bold, line.Italic)).ToArray();
                    // The paragraph piece covers the union of its lines, and that union drives
                    // both column detection and vertical spacing.
                    pieces.Add(new WordPiece(placed.Select(line => line.Area).Aggregate(Rect.Union),
                        fragment => LinesParagraph(placed, fragment, scanInk, latinPage, size, null, 0), false, true));
                }
                // Every recognised region is erased, and the picture goes straight into the body
                // behind the text, ahead of this page's section content.
                var (erased, erasedIndex) = EmbeddedImage(imageId++, EraseBitmapRegions(image,
                    paragraphs.SelectMany(lines => lines).Select(line => line.Bounds).Concat(grids.Select(table => table.Bounds))));
                body.Add(PictureParagraph(erased, erasedIndex, place, 0, true));
            }
            // The pieces of one column top to bottom: each keeps its distance from the one above
            // (tables through a spacer) and its indent from the column edge.
            void AddColumn(IEnumerable<WordPiece> column, Rect region, double top)
            {
                // The cursor starts at the section's top and then moves down to the lowest bottom
                // placed so far.
                double cursor = top;
                foreach (var piece in column.OrderBy(piece => piece.Area.Top).ThenBy(piece => piece.Area.Left))
                {
                    // Fragment X is the indent from the column edge, and fragment Y is the gap
                    // below the cursor in page units. For example, a cursor at .2 and a top at .25
                    // on a 792 page give 39.6, and overlaps give 0.
                    var fragment = new Rect(Math.Max(0, piece.Area.Left - region.Left) * size.Width, Math.Max(0, piece.Area.Top - cursor) * size.Height,
                        piece.Area.Width * size.Width, piece.Area.Height * size.Height);
                    var element = piece.Element(fragment);
                    // Only non-paragraph elements such as tables need a separate spacer, because
                    // paragraph builders receive the gap through the fragment.
                    if (element.Name != W + "p" && fragment.Y >= 1) body.Add(ScanWordSpacer(fragment.Y));
                    body.Add(element);
                    // Taking the maximum stops the cursor from moving back up when a shorter piece
                    // sits beside a taller one.
                    cursor = Math.Max(cursor, piece.Area.Bottom);
                }
            }
        }
        // Content types are registered for the main document and the numbering part.
        AddTypes(zip, new[] {
            ("word/document.xml", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"),
            ("word/numbering.xml", "application/vnd.openxmlformats-officedocument.wordprocessingml.numbering+xml")
        }, true);
        // The package root relationship points at the main document.
        AddRels(zip, "_rels/.rels", [("rId1", "officeDocument", "word/document.xml")]);
        // The drawing namespaces are declared on the root so that picture paragraphs anywhere in
        // the body can use their prefixes.
        Xml(zip, "word/document.xml", new XElement(W + "document", new XAttribute(XNamespace.Xmlns + "w", W), new XAttribute(XNamespace.Xmlns + "r", R),
            new XAttribute(XNamespace.Xmlns + "wp", "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing"),
            new XAttribute(XNamespace.Xmlns + "a", "http://schemas.openxmlformats.org/drawingml/2006/main"),
            new XAttribute(XNamespace.Xmlns + "pic", "http://schemas.openxmlformats.org/drawingml/2006/picture"), body));
        Xml(zip, "word/numbering.xml", numbering.Xml());
        // Written last, after every page has added its image relationships.
        AddRels(zip, "word/_rels/document.xml.rels", links);
    }

    /// <summary>
    /// Sweeps candidate split lines across the middle of the content region and keeps the one
    /// giving the most pieces on its weaker side. It returns null when no split passes every test.
    /// </summary>
    static WordColumns? DetectWordColumns(List<WordPiece> pieces, Rect region, bool scan = false)
    {
        // Only pieces narrower than 55% of the region (60% on scans) can belong to a column. At
        // least two are needed.
        var candidates = pieces.Where(piece => piece.Area.IntersectsWith(region) &&
            piece.Area.Width < region.Width * (scan ? .6 : .55)).ToArray();
        if (candidates.Length < 2) return null;
        WordColumns? best = null;
        int bestCount = 0;
        // The sweep covers 32% to 68% of the region width in absolute steps of .015.
        for (double x = region.Left + region.Width * .32; x <= region.Left + region.Width * .68; x += .015)
        {
            var left = candidates.Where(piece => piece.Area.Right <= x).ToArray();
            var right = candidates.Where(piece => piece.Area.Left >= x).ToArray();
            if (left.Length == 0 || right.Length == 0) continue;
            // On scans, each side must contain a flagged piece. Other pieces count toward a side's
            // body only if they share vertical extent with a piece on the opposite side.
            if (scan && (!left.Any(piece => piece.Scan) || !right.Any(piece => piece.Scan))) continue;
            var leftBody = scan ? left.Where(piece => piece.Scan || right.Any(other =>
                other.Area.Top < piece.Area.Bottom && other.Area.Bottom > piece.Area.Top)).ToArray() : left;
            var rightBody = scan ? right.Where(piece => piece.Scan || left.Any(other =>
                other.Area.Top < piece.Area.Bottom && other.Area.Bottom > piece.Area.Top)).ToArray() : right;
            if (leftBody.Length == 0 || rightBody.Length == 0) continue;
            double top = Math.Min(leftBody.Min(piece => piece.Area.Top), rightBody.Min(piece => piece.Area.Top));
            double bottom = Math.Max(leftBody.Max(piece => piece.Area.Bottom), rightBody.Max(piece => piece.Area.Bottom));
            // A split is rejected when the two sides overlap vertically by less than .055, or when
            // any piece on the page straddles the line within the body's height.
            if (Math.Min(left.Max(piece => piece.Area.Bottom), right.Max(piece => piece.Area.Bottom)) -
                Math.Max(left.Min(piece => piece.Area.Top), right.Min(piece => piece.Area.Top)) < .055 ||
                pieces.Any(piece => piece.Area.Left < x && piece.Area.Right > x &&
                    piece.Area.Top < bottom && piece.Area.Bottom > top)) continue;
            double end = leftBody.Max(piece => piece.Area.Right), start = rightBody.Min(piece => piece.Area.Left);
            // The gap is capped at .085. Edges at .48 and .52 give .04, while edges .12 apart give
            // .085.
            double gap = Math.Min(.085, start - end);
            int count = Math.Min(leftBody.Length, rightBody.Length);
            // Because the count must strictly improve, the leftmost split wins ties.
            if (gap < .014 || count <= bestCount) continue;
            // When pieces within .08 above the body fall cleanly on both sides of the gap, the
            // columns start at the highest of them.
            var above = pieces.Where(piece => piece.Area.Bottom <= top && piece.Area.Top >= top - .08).ToArray();
            if (above.Any(piece => piece.Area.Right <= end) && above.Any(piece => piece.Area.Left >= start) &&
                above.All(piece => piece.Area.Right <= end || piece.Area.Left >= start))
                top = above.Min(piece => piece.Area.Top);
            // The split lies midway between the left body's right edge and the right body's left
            // edge.
            best = new WordColumns((end + start) / 2, gap, top, bottom);
            bestCount = count;
        }
        return best;
    }
}
