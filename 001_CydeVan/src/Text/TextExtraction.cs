using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CydeVan.Content;
using CydeVan.Graphics;
using CydeVan.Objects;

namespace CydeVan.Text;

/// <summary>
/// A rendered letter with its bounding box in PDF points (y up).
/// </summary>
public sealed record TextLetter
{
    public required string Text { get; init; }

    /// <summary>Glyph advance cell in PDF points (y up).</summary>
    public PdfRectangle Bounds { get; init; }

    /// <summary>Ink extent in PDF points (y up), when known.</summary>
    public PdfRectangle? InkBounds { get; init; }

    /// <summary>Baseline vector start in PDF points.</summary>
    public (double X, double Y) BaselineStart { get; init; }

    /// <summary>Baseline vector end in PDF points.</summary>
    public (double X, double Y) BaselineEnd { get; init; }

    /// <summary>Text direction in degrees counterclockwise (0 = horizontal).</summary>
    public double Angle { get; init; }

    public double FontSize { get; init; }
    /// <summary>
    /// Empty rather than null, so callers can compare font names without a null check.
    /// </summary>
    public string FontName { get; init; } = "";

    /// <summary>True when the font's name denotes bold weight (heuristic, name only).</summary>
    public bool IsBold { get; init; }

    /// <summary>True when the font's name denotes an oblique/italic face (heuristic, name only).</summary>
    public bool IsItalic { get; init; }

    /// <summary>Fill (non-stroking) color at paint time; null when indeterminate.</summary>
    public PdfColor? FillColor { get; init; }

    /// <summary>Stroke (outline) color at paint time; null when indeterminate.</summary>
    public PdfColor? StrokeColor { get; init; }

    /// <summary>Text rendering mode 0-7 (PDF 32000-1 §9.3.6): 1/2 outline, 3 invisible (OCR text), 7 clip.</summary>
    public int RenderingMode { get; init; }

    /// <summary>True when the letter paints visible marks (not Tr 3/7).</summary>
    public bool IsVisible => RenderingMode is not (3 or 7);
}

/// <summary>
/// Controls text extraction layout analysis.
/// </summary>
public sealed class TextExtractionOptions
{
    /// <summary>Sort lines top-to-bottom, then left-to-right (else content-stream order).</summary>
    public bool SortByPosition { get; set; } = true;

    /// <summary>Separate multiple columns.</summary>
    public bool DetectColumns { get; set; } = true;

    /// <summary>Include text from form XObjects.</summary>
    public bool IncludeXObjects { get; set; } = true;

    /// <summary>Include text hidden by optional content (OCGs that are off).</summary>
    public bool IncludeHiddenLayers { get; set; } = true;

    /// <summary>Insert paragraph breaks where the gap between lines exceeds 0.8x the previous line's height.</summary>
    public bool DetectParagraphs { get; set; }

    /// <summary>Include widget annotation appearance streams (form field captions).</summary>
    public bool IncludeAnnotations { get; set; }
}

/// <summary>
/// High-level text extraction from pages and documents.
/// Returns both text (reading order) and positioned glyphs for layout analysis.
/// </summary>
public static class PdfTextExtractor
{
    /// <summary>Extract all text on a page in reading order.</summary>
    public static string ExtractText(PdfPage page, TextExtractionOptions? options = null)
    {
        options ??= new TextExtractionOptions();
        var lines = ExtractLines(page, options);
        var sb = new StringBuilder();
        TextLineInfo? prev = null;
        foreach (var line in lines)
        {
            if (prev != null)
            {
                // Every line after the first starts on a new line; the second newline below adds a
                // blank line for a paragraph break.
                sb.Append('\n');
                // Bottom minus Top in y-up points is the white space between the lines, positive
                // going down the page. Example: previous bottom 700, next top 688 gives a gap of
                // 12, which is a paragraph break when the previous height is under 15.
                double gap = prev.Bounds.Bottom - line.Bounds.Top; // down-positive
                if (options.DetectParagraphs && gap > prev.Bounds.Height * 0.8)
                    sb.Append('\n');
            }
            sb.Append(line.Text);
            prev = line;
        }
        return sb.ToString();
    }

    /// <summary>Extract all text from all pages (form feed between pages).</summary>
    public static string ExtractText(PdfDocument document, TextExtractionOptions? options = null)
        => string.Join('\f', document.Pages.Select(p => ExtractText(p, options)));

    /// <summary>Lines (text + positions) in reading order.</summary>
    public static IReadOnlyList<TextLineInfo> ExtractLines(PdfPage page, TextExtractionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(page);
        // The diagnostic scope stays open until the method returns, so messages raised while
        // collecting glyphs and building lines refer to this page.
        using var _ = DiagnosticContext.Enter(page);
        options ??= new TextExtractionOptions();
        try
        {
            // The false flag differs from the letter path, which passes true to the collector.
            var collector = new GlyphCollector(options, false);
            var glyphs = collector.Collect(page);
            return LineBuilder.Build(glyphs, options.SortByPosition, options.DetectColumns);
        }
        catch (Exception ex) when (PdfException.IsUnexpectedInputError(ex))
        {
            throw new PdfException($"Text extraction failed (damaged content): {ex.Message}", ex);
        }
    }

    /// <summary>Individual words with bounding boxes.</summary>
    public static IReadOnlyList<TextWord> ExtractWords(PdfPage page, TextExtractionOptions? options = null)
        => ExtractLines(page, options).SelectMany(l => l.Words).ToList();

    /// <summary>Every rendered letter with its bounding box, in reading order. The text direction is given by <see cref="TextLetter.Angle"/>.</summary>
    public static IReadOnlyList<TextLetter> ExtractLetters(PdfPage page, TextExtractionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(page);
        using var _ = DiagnosticContext.Enter(page);
        options ??= new TextExtractionOptions();
        try
        {
            // Letters come from the same line building as ExtractLines, so their order follows the
            // same reading order and column options.
            var lines = LineBuilder.BuildGlyphLines(
                new GlyphCollector(options, true).Collect(page), options.SortByPosition, options.DetectColumns);
            return lines.SelectMany(line => line.Select(e => e.Glyph.ToLetter())).ToList();
        }
        catch (Exception ex) when (PdfException.IsUnexpectedInputError(ex))
        {
            throw new PdfException($"Text extraction failed (damaged content): {ex.Message}", ex);
        }
    }

    /// <summary>All occurrences of a literal string (case handling via comparison).</summary>
    public static IReadOnlyList<PdfRectangle> FindText(PdfPage page, string search, StringComparison comparison = StringComparison.Ordinal)
    {
        // An empty needle is rejected here because IndexOf would match it at every position and
        // this loop would never advance.
        if (string.IsNullOrEmpty(search)) return new List<PdfRectangle>();
        return FindMatches(page, s =>
        {
            var hits = new List<(int, int)>();
            int i = 0;
            // Advancing by the full search length makes hits non-overlapping: searching "aa" in
            // "aaaa" yields starts 0 and 2, not 0, 1 and 2.
            while ((i = s.IndexOf(search, i, comparison)) >= 0)
            { hits.Add((i, search.Length)); i += search.Length; }
            return hits;
        });
    }

    /// <summary>All matches of a regular expression (bounding boxes per match).</summary>
    public static IReadOnlyList<PdfRectangle> FindText(PdfPage page, Regex pattern)
        => FindMatches(page, s => pattern.Matches(s).Where(m => m.Length > 0)
            .Select(m => (m.Index, m.Length)).ToList());

    // Matches are searched line by line; each match yields the union of the
    // cells of the glyphs it covers. Inserted word gaps map to no glyph.
    static IReadOnlyList<PdfRectangle> FindMatches(PdfPage page, Func<string, List<(int Start, int Length)>> matcher)
    {
        var rects = new List<PdfRectangle>();
        // Search always sorts by position and never splits columns, whatever the caller's options,
        // so a phrase running across a column gap can still match as one line.
        var lines = LineBuilder.BuildGlyphLines(
            new GlyphCollector(new TextExtractionOptions(), false).Collect(page), true, false);
        foreach (var line in lines)
        {
            var sb = new StringBuilder();
            var map = new List<TextGlyph?>();
            // The space flag marks a word gap before this glyph; the gap gets its own char in the
            // search string so patterns can match across words.
            foreach (var (glyph, space) in line)
            {
                if (space)
                {
                    sb.Append(' ');
                    map.Add(null);
                }
                foreach (char ch in glyph.Text)
                {
                    sb.Append(ch);
                    map.Add(glyph);
                }
            }
            foreach (var (start, length) in matcher(sb.ToString()))
            {
                // A match index counts chars, and map holds one entry per char, so a glyph whose
                // Text has several chars (a ligature) is listed once per char and a partial hit
                // still takes its whole cell. Inserted gap spaces map to null and are dropped
                // here.
                var hit = map.Skip(start).Take(length).OfType<TextGlyph>().ToList();
                // A match made only of inserted gap spaces covers no glyph and produces no
                // rectangle.
                if (hit.Count > 0)
                    rects.Add(Union(hit.Select(g => g.Bounds)));
            }
        }
        return rects;
    }

    internal static PdfRectangle Union(IEnumerable<PdfRectangle> rects)
    {
        // Starting from the opposite extremes lets the first rectangle set all four edges.
        double left = double.MaxValue, bottom = double.MaxValue, right = double.MinValue, top = double.MinValue;
        foreach (var r in rects)
        {
            left = Math.Min(left, r.Left); bottom = Math.Min(bottom, r.Bottom);
            right = Math.Max(right, r.Right); top = Math.Max(top, r.Top);
        }
        // With no rectangles the extremes stay untouched, so the empty case returns the default
        // rectangle instead of an inverted one.
        return left == double.MaxValue ? default : new PdfRectangle(left, bottom, right, top);
    }
}

internal sealed class TextGlyph
{
    public required string Text;
    /// <summary>Baseline vector start in PDF points (y up).</summary>
    public double X0, Y0, X1, Y1;
    /// <summary>Unit direction of the writing progression (PDF points, y up).</summary>
    public double DirX, DirY;
    public double FontSize, SpaceWidth;
    public required string FontName;
    /// <summary>Glyph advance cell in PDF points (y up).</summary>
    public PdfRectangle Bounds;
    /// <summary>Ink extent, when known.</summary>
    public PdfRectangle? Ink;
    /// <summary>
    /// Order keeps the content-stream position, which is what the lines fall back to when position
    /// sorting is off.
    /// </summary>
    public int Order;
    /// <summary>Name-heuristic bold/italic (see TextLetter.IsBold/IsItalic).</summary>
    public bool Bold, Italic;
    /// <summary>Fill/stroke color and Tr rendering mode at paint time.</summary>
    public PdfColor? Fill, Stroke;
    public int RenderingMode;
    /// <summary>Page content marked-content id (BMC/BDC/EMC "MCID"); -1 when not tagged. PDF 32000-1 §14.6.</summary>
    public int Mcid = -1;

    /// <summary>Project into a public letter. Angle and FontSize are rounded to 2 decimals.</summary>
    public TextLetter ToLetter() => new()
    {
        Text = Text,
        Bounds = Bounds,
        InkBounds = Ink,
        BaselineStart = (X0, Y0),
        BaselineEnd = (X1, Y1),
        Angle = Math.Round(Math.Atan2(DirY, DirX) * 180 / Math.PI, 2),
        FontSize = Math.Round(FontSize, 2),
        FontName = FontName,
        IsBold = Bold,
        IsItalic = Italic,
        FillColor = Fill,
        StrokeColor = Stroke,
        RenderingMode = RenderingMode,
    };

    /// <summary>Signed distance from the baseline start along its perpendicular (line association).</summary>
    public double Perpendicular => DirX * Y0 - DirY * X0;
    /// <summary>Parallel position along the writing direction (sort key).</summary>
    public double ParallelStart => DirX * X0 + DirY * Y0;
    /// <summary>
    /// Dot product of the baseline end with the unit direction; for horizontal text it equals X1.
    /// </summary>
    public double ParallelEnd => DirX * X1 + DirY * Y1;
    /// <summary>Orientation in whole degrees, -180 to 180 counterclockwise.</summary>
    public int Orientation => (int)Math.Round(Math.Atan2(DirY, DirX) * 180 / Math.PI);
}

/// <summary>
/// A word with its position and font.
/// </summary>
/// <param name="Text">Text content.</param>
/// <param name="Bounds">Bounding box in PDF points (y up).</param>
/// <param name="FontSize">Font size in PDF points.</param>
/// <param name="FontName">Font name.</param>
public sealed record TextWord(string Text, PdfRectangle Bounds, double FontSize, string FontName);

/// <summary>
/// A line of text with position information.
/// </summary>
/// <param name="Text">Text content including inter-word gaps as spaces.</param>
/// <param name="Bounds">Bounding box in PDF points (y up).</param>
/// <param name="Words">Words in the line.</param>
public sealed record TextLineInfo(string Text, PdfRectangle Bounds, IReadOnlyList<TextWord> Words);
