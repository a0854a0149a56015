/*
 * Builds two parts of a Word export: list numbering that groups list marks into bulleted or
 * numbered lists, and highlight coloring that splits a line of text into colored runs. Number
 * assigns a list id to each mark, based on the marks recorded before it, and Xml turns the
 * recorded ids into the numbering XML. WordInk holds the page's highlight areas and a lazily read
 * glyph list. WithScan gives a copy that also samples colors from a bitmap, and Write picks a
 * color per character and emits each same-colored stretch through WriteText.
 */
using System.IO.Compression;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;

namespace PdfStudioPro;

internal static partial class OfficeExports
{
    private sealed partial class ExcelStyleCatalog
    {
        private readonly record struct CellStyle(int Font, int Fill, bool Bordered);
    }

    private sealed record WordPiece(Rect Area, Func<Rect, XElement> Element, bool BodyText = false, bool Scan = false);
    private sealed record WordColumns(double Split, double Gap, double Top, double Bottom);

    private sealed class WordLists
    {
        /// <summary>
        /// One entry per Number call: the id returned and the parsed start number, which is null
        /// for a bullet mark. Ids repeat while a list continues.
        /// </summary>
        private readonly List<(int Id, int? Numbering)> instances = [];

        internal int Number(string mark)
        {
            // A trailing '.' or ')' is dropped, so "3." and "3)" both parse to 3, and any other
            // mark gives null.
            var start = int.TryParse(mark.TrimEnd('.', ')'), out var value) ? value : (int?)null;
            // A bullet joins the previous list only if that list was also bulleted. On an empty
            // list LastOrDefault yields (0, null), which the id > 0 test rejects.
            if (start is null && instances.LastOrDefault() is var (existingId, existingStart) && existingId > 0 && existingStart is null)
            {
                return existingId;
            }
            // A number one above the last recorded number continues that list: after "1." (id 1),
            // "2." also returns 1.
            if (start is { } resume && instances.LastOrDefault() is var (id, previous) && id > 0
                && previous is { } was && resume == was + 1)
            {
                instances.Add((id, start));
                return id;
            }
            // Otherwise a new list starts. Count + 1 exceeds every earlier id, though ids can skip
            // values: "1.", "2.", "•" give ids 1, 1, 3.
            var created = instances.Count + 1;
            instances.Add((created, start));
            return created;
        }

        /// <summary>
        /// Abstract definition 0 is bullets and 1 is decimal. DistinctBy keeps each id's first
        /// entry, so a numbered list restarts at the number it opened with, such as 4 for "4.".
        /// </summary>
        internal XElement Xml() => new(
            W + "numbering",
            Abstract(0, true),
            Abstract(1, false),
            instances.DistinctBy(item => item.Id)
                .Select(item => new XElement(
                    W + "num",
                    WA("numId", item.Id),
                    new XElement(W + "abstractNumId", WA("val", item.Numbering is null ? 0 : 1)),
                    item.Numbering is null ? null : new XElement(W + "lvlOverride", WA("ilvl", 0), new XElement(W + "startOverride", WA("val", item.Numbering))))));

        /// <summary>
        /// Indents are in twentieths of a point, so the text sits a quarter inch in, and the marker
        /// hangs 240 to its left.
        /// </summary>
        internal static XElement Abstract(int id, bool bullets) => new(
            W + "abstractNum",
            WA("abstractNumId", id),
            new XElement(W + "multiLevelType", WA("val", "singleLevel")),
            new XElement(
                W + "lvl",
                WA("ilvl", 0),
                new XElement(W + "start", WA("val", 1)),
                new XElement(W + "numFmt", WA("val", bullets ? "bullet" : "decimal")),
                new XElement(W + "lvlText", WA("val", bullets ? "•" : "%1.")),
                new XElement(W + "lvlJc", WA("val", "left")),
                new XElement(W + "pPr", new XElement(W + "ind", WA("left", 360), WA("hanging", 240)))));
    }

    private sealed partial class WordInk
    {
        private readonly (System.Windows.Rect Area, System.Windows.Media.Color Color)[] highlights;
        /// <summary>
        /// Glyphs are read only when Write needs their positions. Copies from WithScan share this
        /// Lazy, so the read happens at most once.
        /// </summary>
        private readonly Lazy<PdfEngine.TextGlyph[]> glyphs;
        private readonly Func<System.Windows.Media.Imaging.BitmapSource> page;
        private readonly ScanMarker? marker;

        internal WordInk(PdfEngine.HighlightTarget[] annotations, Func<PdfEngine.TextGlyph[]> glyphs, Func<System.Windows.Media.Imaging.BitmapSource> page)
        {
            highlights = [.. annotations.Where(annotation => annotation.Subtype == PdfEngine.HighlightSubtype).SelectMany(annotation => annotation.Areas.Select(area => (area, annotation.Color)))];
            this.glyphs = new Lazy<PdfEngine.TextGlyph[]>(glyphs);
            this.page = page;
        }

        private WordInk(WordInk original, System.Windows.Media.Imaging.BitmapSource bitmap, Rect parent)
        {
            highlights = original.highlights;
            glyphs = original.glyphs;
            page = original.page;
            marker = new ScanMarker(bitmap, parent);
        }

        internal WordInk WithScan(System.Windows.Media.Imaging.BitmapSource bitmap, Rect parent) => new(this, bitmap, parent);

        internal System.Windows.Media.Imaging.BitmapSource PagePixels() => page();

        /// <summary>
        /// A glyph belongs to the area when its center does. Sorting by left edge lines the glyphs
        /// up with the text's characters.
        /// </summary>
        internal PdfEngine.TextGlyph[] GlyphsIn(Rect area) => [.. glyphs.Value.Where(item => area.Contains(new Point(item.Bounds.X + item.Bounds.Width / 2, item.Bounds.Y + item.Bounds.Height / 2))).OrderBy(item => item.Bounds.Left)];

        internal void Write(XElement paragraph, string text, Rect area, double points, string family, bool bold, bool italic = false, int stretch = 100)
        {
            var colored = area.IsEmpty || area.Width <= 0 || area.Height <= 0
                ? Array.Empty<(Rect Area, System.Windows.Media.Color Color)>()
                : highlights.Where(item => WordMakesInk(Rect.Intersect(area, item.Area), area, item.Area)).ToArray();
            // With nothing to color, the whole text is written as one uncolored run.
            if (string.IsNullOrWhiteSpace(text) || area.IsEmpty || area.Width <= 0 || area.Height <= 0 || colored.Length == 0 && marker is null)
            {
                WriteText(paragraph, text, area, points, family, bold, italic, stretch, null);
                return;
            }

            var glyphs = colored.Length == 0 ? [] : GlyphsIn(area);
            var characters = text.EnumerateRunes().ToArray();
            // When the glyph text equals the text without whitespace, the glyphs pair one-to-one
            // with the non-space characters, so each character uses its real bounds.
            var separated = string.Concat(glyphs.Select(glyph => glyph.Text))
                == string.Concat(characters.Where(rune => !Rune.IsWhiteSpace(rune)).Select(rune => rune.ToString()));
            // Without that pairing, the characters after the leading whitespace split the area
            // evenly. For " ab" over a width of 30, lead is 1 and steps is 2, so 'a' spans x to
            // x+15 and 'b' spans x+15 to x+30.
            var lead = characters.TakeWhile(Rune.IsWhiteSpace).Count();
            var steps = Math.Max(1, characters.Length - lead);
            var scan = marker is null ? null : new Color?[characters.Length];
            if (scan is not null)
            {
                // Each word gets one color, sampled over its proportional slice of the area.
                // Whitespace entries stay null.
                for (var index = lead; index < characters.Length;)
                {
                    if (Rune.IsWhiteSpace(characters[index]))
                    {
                        index++;
                        continue;
                    }
                    var end = index + 1;
                    while (end < characters.Length && !Rune.IsWhiteSpace(characters[end])) end++;
                    var block = new Rect(area.X + area.Width * (index - lead) / steps, area.Y, area.Width * (end - index) / steps, area.Height);
                    Array.Fill(scan, marker!.ColorAt(block), index, end - index);
                    index = end;
                }
            }
            var glyph = 0;
            var chunk = new StringBuilder();
            Color? chunkColor = null;
            for (var position = 0; position < characters.Length; position++)
            {
                Color? color = null;
                if (!Rune.IsWhiteSpace(characters[position]))
                {
                    var measured = separated && glyph < glyphs.Length ? glyphs[glyph++].Bounds : new Rect(area.X + area.Width * (position - lead) / steps, area.Y, area.Width / steps, area.Height);
                    // The first highlight that covers at least 45% of the character's width and
                    // 55% of the smaller of the two heights gives the color.
                    color = colored.Where(item => { var hit = Rect.Intersect(measured, item.Area); return !hit.IsEmpty && hit.Width >= measured.Width * 0.45 && hit.Height >= System.Math.Min(measured.Height, item.Area.Height) * 0.55; }).Select(item => (Color?)item.Color).FirstOrDefault();
                    if (color is null && scan is not null) color = scan[position];
                }
                else if (position > 0 && position + 1 < characters.Length && scan?[position - 1] == scan?[position + 1])
                {
                    color = scan?[position + 1];
                }
                // Characters of equal color are gathered and written when the color changes, and
                // the last run is flushed after the loop.
                if (color != chunkColor && chunk.Length > 0)
                {
                    WriteText(paragraph, chunk.ToString(), area, points, family, bold, italic, stretch, chunkColor);
                    chunk.Clear();
                }
                chunkColor = color;
                chunk.Append(characters[position].ToString());
            }
            if (chunk.Length > 0) WriteText(paragraph, chunk.ToString(), area, points, family, bold, italic, stretch, chunkColor);
        }
    }
}
