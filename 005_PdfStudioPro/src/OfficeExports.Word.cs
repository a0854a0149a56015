using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using CydeVan;
using CydeVan.Text;

namespace PdfStudioPro;

internal static partial class OfficeExports
{
    /// <summary>The installed font families, by every name they go by.</summary>
    private static readonly Lazy<HashSet<string>> WordFonts = new(() =>
        Fonts.SystemFontFamilies.SelectMany(family => family.FamilyNames.Values).ToHashSet(StringComparer.OrdinalIgnoreCase));

    private static readonly Regex ListMark = new(@"^\s*([•◦▪●‣–*-]|\(?\d{1,3}[.)]|[a-zA-Z][.)])\s+", RegexOptions.CultureInvariant);

    /// <summary>One line of a Word paragraph: its text, its area as page fractions, size in points, font and style.</summary>
    private sealed record WordLine(string Text, Rect Area, double Points, string Family, bool Bold, bool Italic);

    /// <summary>A highlight colours a text area when their overlap is at least 55 % of the lower of the two heights.</summary>
    private static bool WordMakesInk(Rect hit, Rect area, Rect highlight) =>
        !hit.IsEmpty && hit.Width > 0 && hit.Height >= Math.Min(area.Height, highlight.Height) * .55;

    /// <summary>One black run, shaded with the highlight colour when there is one.</summary>
    private static void WriteText(XElement paragraph, string text, Rect area, double points, string family, bool bold, bool italic, int stretch, Color? background) =>
        paragraph.Add(WordRun(text, points, family, bold, italic, Colors.Black, stretch, background));

    /// <summary>The distinct words of a text.</summary>
    private static IEnumerable<string> DistinctWords(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Distinct();

    /// <summary>
    /// Where a word of the block lies, as page fractions: the union of its occurrences, mapped
    /// from the block's bounds onto its area. Empty when the block has no such word.
    /// </summary>
    private static Rect WordBoundingBox(LayoutBlock block, string word, Rect area, Size physical)
    {
        var bounds = block.Bounds;
        double width = bounds.Width > 0 ? bounds.Width : physical.Width, height = bounds.Height > 0 ? bounds.Height : physical.Height;
        var box = Rect.Empty;
        foreach (var found in block.Lines.SelectMany(line => line.Words).Where(item => item.Text == word))
            box.Union(new Rect(area.X + (found.Bounds.Left - bounds.Left) / width * area.Width, area.Y + (bounds.Top - found.Bounds.Top) / height * area.Height,
                found.Bounds.Width / width * area.Width, found.Bounds.Height / height * area.Height));
        return box;
    }

    /// <summary>An empty paragraph exactly as high as the given points, which keeps vertical distance in the flow.</summary>
    private static XElement ScanWordSpacer(double points) => new(W + "p", new XElement(W + "pPr", WordSpacing(Math.Min(points, 1584))));

    /// <summary>
    /// The section of one page band: the page size, margins around the content, a new page for
    /// the first band and a continuous break for the next, and two columns split at the gutter.
    /// </summary>
    private static XElement FlowWordSection(Size size, Rect content, bool first, WordColumns? columns)
    {
        var section = WordSection(size);
        if (!first) section.Element(W + "type")!.SetAttributeValue(W + "val", "continuous");
        var margins = section.Element(W + "pgMar")!;
        margins.SetAttributeValue(W + "top", Twips(content.Top * size.Height));
        margins.SetAttributeValue(W + "bottom", Twips((1 - content.Bottom) * size.Height));
        margins.SetAttributeValue(W + "left", Twips(content.Left * size.Width));
        margins.SetAttributeValue(W + "right", Twips((1 - content.Right) * size.Width));
        section.Add(columns is null ? new XElement(W + "cols", WA("space", 0)) : new XElement(W + "cols", WA("num", 2), WA("space", Twips(columns.Gap * size.Width)), WA("equalWidth", 0),
            new XElement(W + "col", WA("w", Twips((columns.Split - columns.Gap / 2 - content.Left) * size.Width)), WA("space", Twips(columns.Gap * size.Width))),
            new XElement(W + "col", WA("w", Twips((content.Right - columns.Split - columns.Gap / 2) * size.Width)))));
        return section;
    }

    /// <summary>
    /// A Word table of the cells, or, past Word's 63 columns, a picture of the table. Pages not
    /// written in Latin script are left out of proofing.
    /// </summary>
    private static XElement TableXml(ExportTable table, WordInk ink, bool latinPage, Func<System.Windows.Media.Imaging.BitmapSource, (string Id, int Index)> embed)
    {
        XElement element;
        if (Edges(table.Cells.SelectMany(cell => new[] { cell.Area.Left, cell.Area.Right }), table.PageSize.Width).Length - 1 <= 63)
            element = WordTable(table, table.PageSize, ink);
        else
        {
            var place = new Rect(table.Area.X * table.PageSize.Width, table.Area.Y * table.PageSize.Height, table.Area.Width * table.PageSize.Width, table.Area.Height * table.PageSize.Height);
            var (id, index) = embed(CropBitmap(ink.PagePixels(), table.Area));
            element = PictureParagraph(id, index, place, 0, false);
        }
        return latinPage ? element : Unproofed(element);
    }

    /// <summary>
    /// A paragraph holding a picture anchored to the page at place (points); it keeps its height in
    /// the flow, after gap points, unless it lies behind the text.
    /// </summary>
    private static XElement PictureParagraph(string relId, int index, Rect place, double gap, bool background) => new(W + "p",
        new XElement(W + "pPr", background ? WordSpacing(1) : new XElement(W + "spacing", WA("before", Twips(gap)), WA("after", 0),
            WA("line", Math.Max(20, Twips(Math.Min(place.Height, 1584)))), WA("lineRule", "exact"))),
        WordPicture(relId, index, place, background));

    /// <summary>
    /// A text block as one paragraph, line by line: its font per line from the first word, a list
    /// mark turned into Word numbering and a heading into an outline level.
    /// </summary>
    private static XElement BlockParagraph(LayoutBlock block, Rect fragment, WordInk ink, bool latinPage, Size size, double shrink, WordLists numbering, Func<PdfRectangle, Rect> view)
    {
        var lines = block.Lines.Where(line => !string.IsNullOrWhiteSpace(line.Text)).Select(line =>
        {
            var first = line.Words.FirstOrDefault();
            string font = first?.FontName ?? "";
            double points = first is { FontSize: > 0 } ? first.FontSize : block.FontSize;
            return new WordLine(line.Text, view(line.Bounds), Math.Clamp(points * shrink, 4, 200), WordFamily(font),
                block.IsBold || font.Contains("Bold", StringComparison.OrdinalIgnoreCase),
                font.Contains("Italic", StringComparison.OrdinalIgnoreCase) || font.Contains("Oblique", StringComparison.OrdinalIgnoreCase));
        }).ToList();
        int? list = null;
        if (block.Kind == LayoutBlockKind.ListItem && lines.Count > 0 && ListMark.Match(lines[0].Text) is { Success: true } mark)
        {
            list = numbering.Number(mark.Groups[1].Value);
            lines[0] = lines[0] with { Text = lines[0].Text[mark.Length..] };
        }
        return LinesParagraph(lines, fragment, ink, latinPage, size, list, block.Kind == LayoutBlockKind.Heading ? Math.Max(1, block.Level) : 0);
    }

    /// <summary>
    /// The lines as one paragraph with a break after each, fragment.X points from the column edge
    /// and fragment.Y points below what comes before, at the lines' own pitch. Lines sharing their
    /// centres are centred, lines sharing their right edges right-aligned. On Latin pages each
    /// line is narrowed, never widened, to the width it has in the PDF.
    /// </summary>
    private static XElement LinesParagraph(IReadOnlyList<WordLine> lines, Rect fragment, WordInk ink, bool latinPage, Size size, int? list, int outline)
    {
        double points = lines.Max(line => line.Points);
        double pitch = lines.Count > 1 ? (lines[^1].Area.Top - lines[0].Area.Top) * size.Height / (lines.Count - 1) : fragment.Height;
        double Spread(Func<Rect, double> edge) => lines.Max(line => edge(line.Area)) - lines.Min(line => edge(line.Area));
        string alignment = lines.Count < 2 || Spread(area => area.Left) <= .01 ? "left"
            : Spread(area => area.Left + area.Width / 2) <= .01 ? "center" : Spread(area => area.Right) <= .01 ? "right" : "left";
        var paragraph = new XElement(W + "p", new XElement(W + "pPr",
            list is { } id ? new XElement(W + "numPr", new XElement(W + "ilvl", WA("val", 0)), new XElement(W + "numId", WA("val", id))) : null,
            new XElement(W + "spacing", WA("before", Twips(fragment.Y)), WA("after", 0), WA("line", Twips(Math.Clamp(pitch, points * 1.05, 1584))), WA("lineRule", "exact")),
            list is not null ? new XElement(W + "ind", WA("left", Twips(fragment.X) + 360), WA("hanging", 240))
                : alignment == "left" ? new XElement(W + "ind", WA("left", Twips(fragment.X))) : null,
            alignment == "left" ? null : new XElement(W + "jc", WA("val", alignment)),
            outline > 0 ? new XElement(W + "outlineLvl", WA("val", Math.Min(outline, 9) - 1)) : null));
        for (int index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            if (index > 0) paragraph.Add(new XElement(W + "r", new XElement(W + "br")));
            ink.Write(paragraph, line.Text, line.Area, line.Points, line.Family, line.Bold, line.Italic, latinPage ? Stretch(line, size) : 100);
        }
        return latinPage ? paragraph : Unproofed(paragraph);
    }

    /// <summary>The character width (percent, 60 to 100) at which the line in its Word font takes no more room than in the PDF.</summary>
    private static int Stretch(WordLine line, Size size)
    {
        string text = line.Text.Trim();
        if (text.Length < 4) return 100;
        var typeface = new Typeface(new FontFamily(line.Family), line.Italic ? FontStyles.Italic : FontStyles.Normal,
            line.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
        double measured = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, line.Points, Brushes.Black, 1).WidthIncludingTrailingWhitespace;
        return measured > 0 ? (int)Math.Clamp(Math.Round(100 * line.Area.Width * size.Width / measured), 60, 100) : 100;
    }

    /// <summary>Marks every run of the element as not to be proofed.</summary>
    private static XElement Unproofed(XElement element)
    {
        foreach (var color in element.Descendants(W + "rPr").Select(properties => properties.Element(W + "color")).OfType<XElement>().ToArray())
            color.AddBeforeSelf(new XElement(W + "noProof"));
        return element;
    }

    /// <summary>The area as fractions of parent, the reverse of PlaceIn.</summary>
    private static Rect Within(Rect parent, Rect area) => new((area.X - parent.X) / parent.Width, (area.Y - parent.Y) / parent.Height,
        area.Width / parent.Width, area.Height / parent.Height);

    /// <summary>
    /// Marker colours painted on a rendered page (Bgr32 rows): bright, saturated, light areas
    /// sampled on a grid of small cells and joined where neighbours share the colour, in reading
    /// order, each with its area as page fractions and its typical colour.
    /// </summary>
    private static class PageHighlights
    {
        internal static (Rect Area, Color Color)[] Find(byte[] pixels, int width, int height)
        {
            int step = Math.Max(2, Math.Min(width, height) / 300), columns = width / step, rows = height / step;
            var cells = new Color?[rows, columns];
            for (int row = 0; row < rows; row++)
                for (int column = 0; column < columns; column++)
                {
                    int offset = ((row * step + step / 2) * width + column * step + step / 2) * 4;
                    byte blue = pixels[offset], green = pixels[offset + 1], red = pixels[offset + 2];
                    int top = Math.Max(red, Math.Max(green, blue)), bottom = Math.Min(red, Math.Min(green, blue));
                    // The same test as ScanMarker: bright, saturated and light, so text, grey and paper are skipped.
                    if (top >= 190 && top - bottom >= 37 && 3 * red + 6 * green + blue >= 1370) cells[row, column] = Color.FromRgb(red, green, blue);
                }
            var found = new List<(Rect Area, Color Color)>();
            var seen = new bool[rows, columns];
            for (int row = 0; row < rows; row++)
                for (int column = 0; column < columns; column++)
                {
                    if (seen[row, column] || cells[row, column] is not { } seed) continue;
                    var members = new List<Color>();
                    int left = column, right = column, upper = row, lower = row;
                    var pending = new Stack<(int Row, int Column)>();
                    pending.Push((row, column));
                    seen[row, column] = true;
                    while (pending.TryPop(out var cell))
                    {
                        members.Add(cells[cell.Row, cell.Column]!.Value);
                        left = Math.Min(left, cell.Column); right = Math.Max(right, cell.Column);
                        upper = Math.Min(upper, cell.Row); lower = Math.Max(lower, cell.Row);
                        foreach (var (r, c) in new[] { (cell.Row - 1, cell.Column), (cell.Row + 1, cell.Column), (cell.Row, cell.Column - 1), (cell.Row, cell.Column + 1) })
                            if (r >= 0 && r < rows && c >= 0 && c < columns && !seen[r, c] && cells[r, c] is { } next &&
                                Math.Abs(next.R - seed.R) + Math.Abs(next.G - seed.G) + Math.Abs(next.B - seed.B) <= 68)
                            {
                                seen[r, c] = true;
                                pending.Push((r, c));
                            }
                    }
                    // A marker stroke covers several cells and runs wider than it is tall.
                    if (members.Count < 6 || right - left < lower - upper) continue;
                    found.Add((new Rect((double)left * step / width, (double)upper * step / height, (double)(right - left + 1) * step / width, (double)(lower - upper + 1) * step / height),
                        members.OrderBy(color => color.R + color.G + color.B).ElementAt(members.Count * 2 / 3)));
                }
            return [.. found.OrderBy(item => item.Area.Top).ThenBy(item => item.Area.Left)];
        }
    }
}
