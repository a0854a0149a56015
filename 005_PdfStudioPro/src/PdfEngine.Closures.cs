/*
 * Groups small helper objects for PdfEngine, each holding the few values that a predicate, mapping
 * or callback needs, such as a page, a scan field, a layout width or an index boundary. Their
 * instance methods are used in LINQ queries and around PDFium page-object calls. Three of them
 * store a delegate on first use (lineFilter, measureFont, requireObject), so repeated queries
 * reuse one delegate. InlineLayoutScope caches text measurements per font and string and turns
 * accumulated pieces into InlineRow entries. The structs at the end carry per-call values, and
 * PageDecoration is passed by ref.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;

namespace PdfStudioPro;

internal static partial class PdfEngine
{
    private sealed partial class ChosenLinesScope
    {
        /// <summary>
        /// Returns true when another chosen line sits on about the same row and is horizontally
        /// close; a line with the same Index is skipped, so nothing overlaps itself. The top
        /// difference is scaled by pageHeight and must be under 0.32 of the larger size. The
        /// horizontal gap, which is negative when the boxes overlap, must be under 0.55 of that
        /// size divided by pageHeight. Example: sizes 10 and 12 with pageHeight 800 give a top
        /// tolerance of 0.0048 and a gap limit of 0.00825.
        /// </summary>
        internal bool OverlapsChosen(TextTarget candidate) =>
            Enumerable.Any(chosen, line => candidate.Index != line.Index
                                          && Math.Abs(candidate.Bounds.Top - line.Bounds.Top) * pageHeight
                                              < Math.Max(candidate.Size, line.Size) * 0.32
                                          && Math.Max(candidate.Bounds.Left, line.Bounds.Left)
                                              - Math.Min(candidate.Bounds.Right, line.Bounds.Right)
                                              < Math.Max(candidate.Size, line.Size) * 0.55 / pageHeight);
    }

    /// <summary>
    /// Holds the objects to delete from one page and whether the page content is regenerated
    /// afterwards.
    /// </summary>
    private sealed class ObjectReplacement
    {
        public nint[] originals;

        public Page page;

        public bool generate;

        public ObjectReplacement()
        {
        }

        /// <summary>
        /// Passes the PDFium handle through Require, unlike PageObjectScope.ObjectAt, which returns
        /// it unchecked.
        /// </summary>
        internal nint ObjectAt(int i)
        {
            return Require(Pdfium.FPDFPage_GetObject(page.Handle, i));
        }

        internal void RemoveOriginals()
        {
            nint[] array = originals;
            for (int i = 0; i < array.Length; i++)
            {
                nint obj = array[i];
                // Removal detaches the object from the page and leaves it owned by the caller, so
                // it is destroyed right after.
                Require(Pdfium.FPDFPage_RemoveObject(page.Handle, obj));
                Pdfium.FPDFPageObj_Destroy(obj);
            }

            // Without regeneration, the removals stay in the in-memory page and are not written
            // into its content stream.
            if (generate)
            {
                Require(Pdfium.FPDFPage_GenerateContent(page.Handle));
            }
        }
    }

    private sealed class RotationScope
    {
        public int rotation;

        /// <summary>
        /// Swaps in bounds mapped through UnrotatedScanBounds for the stored page rotation; every
        /// other field comes from the input glyph.
        /// </summary>
        internal TextGlyph Unrotate(TextGlyph glyph)
        {
            TextGlyph result = glyph;
            result.Bounds = UnrotatedScanBounds(glyph.Bounds, rotation);
            return result;
        }
    }

    private sealed class AreaScope
    {
        public Rect area;

        internal bool IsCoveredBy(Rect mask)
        {
            return CoveredBy(area, mask);
        }
    }

    /// <summary>
    /// Decides which recognized scan content is added to the page, rejecting content that lands on
    /// existing text, inside tables or images, or over occupied areas.
    /// </summary>
    private sealed class ScanMergeScope
    {
        public TextGlyph[] existing;

        public ScanSource source;
        public RecognizedTable[] tables;
        public ImageRecognition.ScanLayout scan;
        public Rect[] occupied;

        public Func<ImageRecognition.TextLine, bool> lineFilter;

        public ScanMergeScope()
        {
        }

        /// <summary>
        /// The area is in scan coordinates; PlaceScanRegion maps it into the page field before the
        /// existing glyphs are tested.
        /// </summary>
        internal bool HasExistingText(Rect area)
        {
            return HasVisibleWords(existing, PlaceScanRegion(source.Field, area));
        }

        /// <summary>
        /// Accepts a table only when it is valid, not over existing text, and has at least two
        /// cells across all rows containing a letter or digit, so grids of empty or
        /// punctuation-only cells are dropped.
        /// </summary>
        internal bool IsUsableTable(RecognizedTable table)
        {
            return table.IsValid
                && !HasExistingText(table.Bounds)
                && Enumerable.SelectMany(table.Cells, row => row)
                              .Count(cell => Enumerable.Any(cell, char.IsLetterOrDigit)) >= 2;
        }

        internal ImageRecognition.TextLine[] KeepReadable(ImageRecognition.TextLine[] paragraph)
        {
            // The ??= stores IsReadableLine as the filter on first use so later calls reuse it; a
            // filter assigned beforehand is used instead.
            return paragraph.Where(lineFilter ??= IsReadableLine).ToArray();
        }
        internal bool IsReadableLine(ImageRecognition.TextLine line)
        {
            // A line needs two letters or digits, or a confidence of at least 0.85. It is dropped
            // if it contains the U+FFFD replacement character, lies inside a recognized table or
            // scan image, or overlaps text already on the page.
            return (line.Text.Count(char.IsLetterOrDigit) >= 2 || line.Confidence >= 0.85)
               && !line.Text.Contains('�')
                && !tables.Any(table => CoveredBy(line.Bounds, table.Bounds))
               && !scan.Images.Any(image => CoveredBy(line.Bounds, image))
               && !HasExistingText(line.Bounds);
        }
        internal bool IsFreeFigure(Rect figure) => !HasExistingText(figure) && !OverlapsOccupied(figure);
        /// <summary>
        /// An occupied area counts as hit when the intersection covers at least 24% of that area.
        /// Example: a 100×100 area (10000) and a 50×50 overlap (2500) pass the 2400 threshold,
        /// while 40×50 (2000) does not.
        /// </summary>
        internal bool OverlapsOccupied(Rect figure) => occupied.Any(area =>
        {
            Rect intersection = Rect.Intersect(figure, area);
            return !intersection.IsEmpty
               && intersection.Width * intersection.Height >= area.Width * area.Height * 0.24;
        });
    }

    /// <summary>
    /// Maps scan coordinates, running from 0 to 1 across source.Field, into page coordinates, and
    /// derives ink colour and line height for placed text.
    /// </summary>
    private sealed class ScanPlacementScope
    {
        public ScanSource source;
        public ScanPixels paper;
        public Size size;
        public Func<double, double> placeX;
        public Func<double, double> placeY;
        public Func<ImageRecognition.TextLine, ImageRecognition.TextLine> placeLine;
        public Func<ImageRecognition.TextLine, double> lineHeight;

        internal Rect Place(Rect region) => PlaceScanRegion(source.Field, region);

        /// <summary>
        /// Samples ink inside the widest line's bounds; First throws on an empty paragraph, so at
        /// least one line is required.
        /// </summary>
        internal System.Windows.Media.Color InkOf(ImageRecognition.TextLine[] paragraph) => paper.ReadInk(
            Enumerable.OrderByDescending(paragraph, row => row.Bounds.Width).First().Bounds);

        /// <summary>
        /// Linear map into the field: Field.X 0.1, Width 0.5 and x 0.4 give 0.3.
        /// </summary>
        internal double PlaceX(double x)
        {
            return source.Field.X + x * source.Field.Width;
        }

        internal double PlaceY(double y)
        {
            return source.Field.Y + y * source.Field.Height;
        }

        /// <summary>
        /// Returns a copy with bounds and baseline mapped into the field, using the same Y scaling
        /// as PlaceY.
        /// </summary>
        internal ImageRecognition.TextLine PlaceLine(ImageRecognition.TextLine line)
        {
            return line with
            {
                Bounds = Place(line.Bounds),
                Baseline = source.Field.Y + line.Baseline * source.Field.Height,
            };
        }
        /// <summary>
        /// Scales the fractional height by size.Height with 18% extra; for example, 0.02 × 800 ×
        /// 1.18 = 18.88.
        /// </summary>
        internal double LineHeight(ImageRecognition.TextLine row) => row.Bounds.Height * size.Height * 1.18;
    }

    private sealed class BelowSeedScope
    {
        public TextTarget seed;

        public Func<FlowItem, bool> belowSeed;

        /// <summary>
        /// An item starting exactly at the seed's bottom edge still counts as below.
        /// </summary>
        internal bool IsBelowSeed(FlowItem item) => item.Bounds.Top >= seed.Bounds.Bottom;
    }

    private sealed class PageObjectScope
    {
        public Page page;

        internal nint ObjectAt(int i) => Pdfium.FPDFPage_GetObject(page.Handle, i);
        internal bool HasBounds(nint item) => GetPageBounds(page, item, out _);
        internal double TopOf(nint item)
        {
            GetPageBounds(page, item, out Rect bounds);
            return bounds.Top;
        }
    }

    private sealed class InlineLayoutScope
    {
        public Dictionary<(InlineFont Font, string Text), (double Width, double Height, double Baseline)> measures;

        public InlineFont defaultFont;

        public double width;
        public List<InlineRow> rows;

        public Func<InlineFont, (double Width, double Height, double Baseline)> measureFont;
        /// <summary>
        /// Caches results by (font, text), so repeated strings and the fixed font probe are
        /// measured once.
        /// </summary>
        internal (double Width, double Height, double Baseline) Measure(InlineFont font, string text)
        {
            if (measures.TryGetValue((font, text), out var cached)) return cached;
            // A negative match means the family is unknown, and Arial is used instead.
            int fontFace = TextFace.Match(font.Family);
            FontFamily family = new System.Windows.Media.FontFamily(fontFace >= 0 ? TextFace.All[fontFace].Family : "Arial");
            System.Windows.Media.Typeface typeface = new(
                family,
                font.Italic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal,
                font.Bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                System.Windows.FontStretches.Normal);
            // Empty text is measured as one space so height and baseline still reflect the font;
            // pixelsPerDip 1 keeps values in device-independent units.
            FormattedText formatted = new(
                text.Length == 0 ? " " : text,
                System.Globalization.CultureInfo.CurrentCulture,
                System.Windows.FlowDirection.LeftToRight,
                typeface,
                font.Points,
                System.Windows.Media.Brushes.Black,
                1);
            // Trailing spaces count toward the width, so words followed by spaces add up to the
            // row width.
            var value = (formatted.WidthIncludingTrailingWhitespace, formatted.Height, formatted.Baseline);
            measures[(font, text)] = value;
            return value;
        }

        /// <summary>
        /// Turns the accumulated pieces into an InlineRow and resets the row, clearing its pieces
        /// list for reuse. An empty row still measures the first run's font, or defaultFont, so the
        /// Max calls below always have an element.
        /// </summary>
        internal void CloseRow(ref ParagraphState state, ref RowState row)
        {
            (double Width, double Height, double Baseline)[] metrics = row.pieces
                .Select(piece => piece.Font)
                .Distinct()
                .DefaultIfEmpty(row.paragraph.Runs.FirstOrDefault()?.Font ?? defaultFont)
                .Select(measureFont ??= MeasureFont)
                .ToArray();
            // A positive preserved leading is kept as is; otherwise the tallest font height is
            // used, but never less than the paragraph leading.
            double leading = row.paragraph.PreserveLeading && row.paragraph.Leading > 0
                ? row.paragraph.Leading
                : Math.Max(row.paragraph.Leading, metrics.Max(metric => metric.Height));
            double baseline = metrics.Max(metric => metric.Baseline);
            // Example: width 400 and used 300 leave 100 free, so Center offsets x by 50 and Right
            // by 100; overfull rows clamp to 0.
            double freeWidth = Math.Max(0, width - row.used);
            double x = row.paragraph.Alignment switch
            {
                BoxAlignment.Center => freeWidth / 2,
                BoxAlignment.Right => freeWidth,
                _ => 0,
            };
            // The paragraph gap goes only on the paragraph's first row.
            rows.Add(new InlineRow(row.pieces.ToArray(), leading, baseline, row.first ? row.paragraph.Gap : 0, x,
                                    row.paragraph.Alignment, state.paragraphIndex));
            row.first = false;
            row.used = 0;
            row.pieces.Clear();
        }

        /// <summary>
        /// Every font is probed with the same sample text, so row metrics depend on the font alone
        /// and share one cache entry.
        /// </summary>
        internal (double Width, double Height, double Baseline) MeasureFont(InlineFont font)
        {
            return Measure(font, "Hg");
        }
    }

    private sealed class RunMeasureScope
    {
        public InlineRun run;

        public InlineLayoutScope layout;
        public Func<string, double> measure;

        /// <summary>
        /// Returns only the width of the cached measurement for this run's font.
        /// </summary>
        internal double Measure(string text) => layout.Measure(run.Font, text).Item1;
    }

    private sealed class AboveBottomScope
    {
        public double bottom;

        internal bool EndsAbove(FlowItem item)
        {
            // The 0.002 tolerance lets items ending just past the limit still count as above it.
            return item.Bounds.Bottom <= bottom + 0.002;
        }
    }

    private sealed class CellScope
    {
        public Rect cell;

        public Page page;

        public Func<int, nint> requireObject;
        /// <summary>
        /// Values within 1e-8 of the cell bottom match, avoiding exact floating-point equality.
        /// </summary>
        internal bool IsCellBottom(double y) => Math.Abs(y - cell.Bottom) < 1e-8;

        internal nint ObjectAt(int i) => Pdfium.FPDFPage_GetObject(page.Handle, i);

        /// <summary>
        /// Pairs the move with the handle of each object index in its item, resolved through
        /// Require; the delegate is stored on first call.
        /// </summary>
        internal (FlowMove Move, nint[] Objects) WithObjects(FlowMove move) => (move, move.Item.Indices.Select(requireObject ??= RequireObject).ToArray());
        internal nint RequireObject(int i) => Require(Pdfium.FPDFPage_GetObject(page.Handle, i));
    }

    private sealed class ShiftScope
    {
        public int boundary;
        public double extra;

        /// <summary>
        /// Indices at or past the boundary move by extra: with boundary 3 and extra 0.05, y at
        /// index 2 is unchanged and index 3 gains 0.05.
        /// </summary>
        internal double Shift(double y, int i)
        {
            return i >= boundary ? y + extra : y;
        }
    }

    private sealed class PageNumberScope
    {
        public int number;

        public Func<(FlowMove Move, nint[] Objects), bool> onPage;

        internal bool IsOnPage((FlowMove Move, nint[] Objects) entry)
        {
            return entry.Move.Page == number;
        }
    }

    private sealed class ParagraphScope
    {
        public InlineParagraph paragraph;
        public Page page;

        public TextPage reader;
        /// <summary>
        /// Returns null for objects without page bounds, so the results may contain nulls.
        /// </summary>
        internal TextTarget ReadTarget(int i)
        {
            nint obj = Pdfium.FPDFPage_GetObject(page.Handle, i);
            if (!GetPageBounds(page, obj, out Rect bounds))
            {
                return null;
            }

            return ReadTextTarget(obj, reader, i, bounds, null, false);
        }
    }

    private sealed class RunScope
    {
        public ParagraphScope paragraphScope;

        public int i;
        /// <summary>
        /// True for any other run whose text differs from the text at index j; the run at index i
        /// itself is excluded.
        /// </summary>
        internal bool Differs(InlineRun run, int j)
        {
            return j != i && run.Text != paragraphScope.paragraph.Runs[j].Text;
        }
    }

    private sealed class HeaderFooterScope
    {
        public string header;

        public string footer;

        public PageTextAlignment alignment;
        /// <summary>
        /// Builds a PageDecoration for the page and adds the header and footer lines; it returns
        /// true when either template is non-empty.
        /// </summary>
        internal bool Apply(Document doc, Page page, int index, bool found, nint face)
        {
            PageDecoration decoration = default(PageDecoration);
            decoration.index = index;
            decoration.doc = doc;
            decoration.page = page;
            decoration.face = face;
            AddLine(HeaderMark, header, 0.0475, ref decoration);
            AddLine(FooterMark, footer, 0.955, ref decoration);
            return header.Length + footer.Length > 0;
        }
        /// <summary>
        /// An empty template adds no decoration.
        /// </summary>
        internal void AddLine(string kind, string template, double y, ref PageDecoration target)
        {
            if (template.Length == 0)
            {
                return;
            }

            // Placeholders are replaced case-insensitively: index 2 in a 10-page document turns
            // {pagina} into 3 and {totale} into 10, formatted with the invariant culture.
            string text = template.Replace("{pagina}", (target.index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
                                  .Replace("{totale}", target.doc.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
            // Horizontal anchor as a page fraction: 0.07 for left, 0.93 for right, and centred
            // otherwise.
            double x = alignment switch
            {
                PageTextAlignment.Left => 7.0 / 100,
                PageTextAlignment.Right => 93.0 / 100,
                _ => 0.5,
            };
            AddDecoration(target.doc, target.page, kind, text, 10, target.face, y, 0, 0, 255, -3, x, alignment, template, 0.86);
        }
    }

    private sealed class DecorationKindScope
    {
        public string kind;

        public string secondKind;

        public Func<Decoration, bool> matchesKind;
        /// <summary>
        /// An item matches when its kind equals either of the two kinds.
        /// </summary>
        internal bool Matches(Decoration item)
        {
            return item.Kind == kind || item.Kind == secondKind;
        }
    }

    /// <summary>
    /// With LayoutKind.Auto, the runtime may order the struct fields freely.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct PageState
    {
        public Page page;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct TargetState
    {
        public ImageFrame target;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct FrameState
    {
        public ImageFrame before;
        public Size size;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct GroupState
    {
        public TextTarget[] group;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct ImageTargetState
    {
        public Page page;
        public List<ImageTarget> targets;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct ParagraphState
    {
        public int paragraphIndex;
    }

    /// <summary>
    /// used is the width taken by pieces on the current row; first marks the paragraph's opening
    /// row, so CloseRow adds the gap once.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct RowState
    {
        public double used;
        public List<InlinePiece> pieces;
        public InlineParagraph paragraph;

        public bool first;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct RedactionScope
    {
        public Page page;

        public Document document;

        public string id;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct FlowState
    {
        public Size format;
        public double lineBottom;
        public double leading;
    }

    /// <summary>
    /// Carries the per-page values AddLine reads; Apply passes it by ref.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct PageDecoration
    {
        public int index;
        public Document doc;
        public Page page;
        public nint face;
    }
}
