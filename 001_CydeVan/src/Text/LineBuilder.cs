/*
 * Turns a flat list of extracted glyphs into text lines. BuildGlyphLines groups glyphs in one of
 * two ways: by position (orientation group, then a baseline within a tolerance, then left to
 * right), or by content order. It then marks where a space belongs between neighbours and drops
 * overprinted duplicates. Build passes each line through ToLineInfo, which joins the glyph text
 * into a line string, splits it into words with merged bounds, and discards lines that end up
 * blank. Lines go to ColumnLayout.Order only when position sorting and column detection are both
 * requested.
 */
using System.Linq;
using System.Text;
using CydeVan.Text.Shaping;

namespace CydeVan.Text;

/// <summary>
/// Grouping, ordering, and spacing of extracted glyphs into lines.
/// </summary>
internal static class LineBuilder
{
    /// <summary>
    /// Returns one list per line, pairing each glyph with a flag that says a space goes before it;
    /// an empty input gives an empty list.
    /// </summary>
    public static List<List<(TextGlyph Glyph, bool Space)>> BuildGlyphLines(
        List<TextGlyph> glyphs, bool sortByPosition, bool detectColumns = false)
    {
        var result = new List<List<(TextGlyph, bool)>>();
        if (glyphs.Count == 0)
        {
            return result;
        }

        List<List<TextGlyph>> bandedLines;
        if (sortByPosition)
        {
            // Group into lines by baseline within orientation groups, then left-to-right.
            bandedLines = [];
            // Orientation groups are visited by absolute orientation, so key 0 comes before 90 or
            // -90, and lines from every group are collected in one list.
            foreach (var orientation in
                glyphs.GroupBy(g => g.Orientation).OrderBy(g => Math.Abs(g.Key)))
            {
                // Sorting by descending Perpendicular scans baselines from the highest value down,
                // so each glyph is compared only with the line currently being filled.
                var band = orientation.OrderByDescending(g => g.Perpendicular).ThenBy(g => g.ParallelStart).ToList();
                List<TextGlyph>? current = null;
                double baseline = 0;
                foreach (TextGlyph glyph in band)
                {
                    // The tolerance scales with font size but never drops below 1: a 12 pt glyph
                    // gets 4.8, a 2 pt glyph gets 1.
                    double tolerance = Math.Max(1, glyph.FontSize * 0.4);
                    if (current == null || Math.Abs(baseline - glyph.Perpendicular) > tolerance)
                    {
                        current = [];
                        bandedLines.Add(current);
                        // The baseline is fixed by the first glyph of each line, so drift is
                        // measured against that glyph rather than the previous one.
                        baseline = glyph.Perpendicular;
                    }

                    current.Add(glyph);
                }
            }

            foreach (List<TextGlyph> line in bandedLines)
            {
                // A re-sort is needed because the band order kept ParallelStart order only among
                // glyphs with exactly equal Perpendicular values.
                line.Sort((a, b) => a.ParallelStart.CompareTo(b.ParallelStart));
            }
        }
        else
        {
            // Simple content-order grouping.
            bandedLines = [];
            List<TextGlyph>? current = null;
            foreach (TextGlyph glyph in glyphs.OrderBy(g => g.Order))
            {
                TextGlyph? previous = current?[^1];
                // A new line starts on the first glyph, on an orientation change, on a baseline
                // shift beyond the same tolerance as above, or on a backward jump of more than one
                // font size; with FontSize 10, a glyph at 55 after one at 60 stays on the line,
                // while one at 45 breaks it.
                bool newLine = previous == null
                    || previous.Orientation != glyph.Orientation
                    || Math.Abs(previous.Perpendicular - glyph.Perpendicular) > Math.Max(1, glyph.FontSize * 0.4)
                    || glyph.ParallelStart < previous.ParallelStart - glyph.FontSize; // backwards jump = new line
                if (newLine)
                {
                    current = [];
                    bandedLines.Add(current);
                }

                // current is set on the first glyph because newLine is true when previous is null.
                current!.Add(glyph);
            }
        }

        foreach (List<TextGlyph> band in bandedLines)
        {
            var line = new List<(TextGlyph, bool)>();
            TextGlyph? previous = null;
            foreach (TextGlyph glyph in band)
            {
                bool space = false;
                if (previous != null)
                {
                    double gap = glyph.ParallelStart - previous.ParallelEnd;
                    // The threshold is half the wider space width of the two glyphs, falls back to
                    // 15% of font size when that is not positive, and is capped at 20% of font
                    // size; space widths 3 and 2.5 at 10 pt give 1.5, while width 6 gives 3,
                    // capped to 2.
                    double threshold = Math.Max(previous.SpaceWidth, glyph.SpaceWidth) * 0.5;
                    if (threshold <= 0)
                    {
                        threshold = glyph.FontSize * 0.15;
                    }

                    threshold = Math.Min(threshold, glyph.FontSize * 0.2);
                    // When a space character already sits at the join, no extra space is flagged.
                    bool hasMarker = previous.Text.EndsWith(' ') || glyph.Text.StartsWith(' ');
                    space = !hasMarker && gap > threshold;

                    // Overlapping duplicate (bold overprint) — drop
                    if (glyph.Text == previous.Text && Math.Abs(gap + (previous.ParallelEnd - previous.ParallelStart)) < glyph.FontSize * 0.05)
                    {
                        // gap plus the previous width equals the distance between the two starts,
                        // so same-text glyphs starting within 5% of font size are dropped as
                        // overprints; previous stays on the kept copy.
                        continue;
                    }
                }

                line.Add((glyph, space));
                previous = glyph;
            }

            if (line.Count > 0)
            {
                result.Add(line);
            }
        }

        // Content-order lines are returned as built, even when detectColumns is set.
        return sortByPosition && detectColumns ? ColumnLayout.Order(result) : result;
    }

    /// <summary>
    /// Lines whose text is empty after trimming are dropped, because ToLineInfo returns null for
    /// them.
    /// </summary>
    public static IReadOnlyList<TextLineInfo> Build(
        List<TextGlyph> glyphs, bool sortByPosition, bool detectColumns = false)
    {
        var lines = new List<TextLineInfo>();
        foreach (List<(TextGlyph Glyph, bool Space)> line in BuildGlyphLines(glyphs, sortByPosition, detectColumns))
        {
            TextLineInfo? info = ToLineInfo(line);
            if (info != null)
            {
                lines.Add(info);
            }
        }

        return lines;
    }

    /// <summary>
    /// Builds the line string and its words in one pass: a space flag writes a space and closes the
    /// current word, and whitespace inside glyph text also closes a word.
    /// </summary>
    public static TextLineInfo? ToLineInfo(List<(TextGlyph Glyph, bool Space)> line)
    {
        var words = new List<TextWord>();
        var wordText = new StringBuilder();
        var wordGlyphs = new List<TextGlyph>();
        void FlushWord()
        {
            if (wordText.Length == 0)
            {
                return;
            }

            // A word takes its rounded font size and its font name from its first glyph; its
            // bounds are the union of every glyph that contributed characters.
            TextGlyph first = wordGlyphs[0];
            words.Add(new TextWord(
                wordText.ToString(),
                PdfTextExtractor.Union(wordGlyphs.Select(n => n.Bounds)),
                Math.Round(first.FontSize, 2),
                first.FontName));
            wordText.Clear();
            wordGlyphs.Clear();
        }

        var builder = new StringBuilder();
        foreach ((TextGlyph glyph, bool space) in line)
        {
            if (space)
            {
                builder.Append(' ');
                FlushWord();
            }

            builder.Append(glyph.Text);
            foreach (char ch in glyph.Text)
            {
                if (char.IsWhiteSpace(ch))
                {
                    FlushWord();
                    continue;
                }

                wordText.Append(ch);
                // A glyph contributing several characters is listed once per word, since it is
                // compared only with the last glyph added.
                if (wordGlyphs.Count == 0 || !ReferenceEquals(wordGlyphs[^1], glyph))
                {
                    wordGlyphs.Add(glyph);
                }
            }
        }

        FlushWord();
        // Only trailing whitespace is trimmed, so a leading space coming from glyph text stays in
        // the line.
        string text = builder.ToString().TrimEnd();
        return text.Length == 0 ? null : new TextLineInfo(text, PdfTextExtractor.Union(line.Select(e => e.Glyph.Bounds)), words);
    }
}
