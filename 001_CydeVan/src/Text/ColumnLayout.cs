using System;
using System.Collections.Generic;
using System.Linq;

namespace CydeVan.Text;

/// <summary>
/// Orders the lines of a text box in natural reading order.
///
/// Lines are cut into fragments at wide gaps between glyphs. The fragments
/// of each orientation are then divided recursively into columns, at vertical
/// channels, and into horizontal bands. Each resulting region is read line
/// by line.
/// </summary>
internal static class ColumnLayout
{
    private const int MaxDepth = 64;

    public static List<List<(TextGlyph Glyph, bool Space)>> Order(List<List<(TextGlyph Glyph, bool Space)>> lines)
        => OrderWithRegions(lines).Select(l => l.line).ToList();

    public static List<(List<(TextGlyph glyph, bool space)> line, int region)> OrderWithRegions(List<List<(TextGlyph Glyph, bool Space)>> lines)
    {
        var result = new List<(List<(TextGlyph Glyph, bool Space)> line, int region)>();
        int region = 0;

        // Each orientation is laid out separately, and region numbers keep counting across
        // orientations.
        foreach (var orientation in lines.GroupBy(l => l[0].Glyph.Orientation))
        {
            foreach (var leaf in Segment([.. orientation.SelectMany(Cut)], 0))
            {
                foreach (var line in Lines(leaf))
                    result.Add((line, region));
                region++;
            }
        }

        return result;
    }

    /// <summary>
    /// Splits a line into fragments wherever the gap between two glyphs is
    /// wider than 0.6 em of the larger font size.
    /// </summary>
    /// <param name="line">Word-separated line.</param>
    /// <returns>Fragments of the line.</returns>
    private static IEnumerable<Fragment> Cut(List<(TextGlyph Glyph, bool Space)> line)
    {
        var fragment = new List<(TextGlyph Glyph, bool Space)>();
        TextGlyph? last = null;
        foreach (var (glyph, gap) in line)
        {
            // A gap over 0.6 em of the larger size starts a new fragment; e.g. at 10 pt and 12 pt,
            // a gap over 7.2 pt.
            if (last is not null && glyph.ParallelStart - last.ParallelEnd > 0.6 * Math.Max(glyph.FontSize, last.FontSize))
            {
                yield return Make(fragment);
                fragment = [];
                // The first glyph of a fragment never carries a gap flag; Lines decides later
                // whether one is needed.
                fragment.Add((glyph, false));
            }
            else fragment.Add((glyph, fragment.Count > 0 && gap));

            last = glyph;
        }
        if (fragment.Count > 0)
            yield return Make(fragment);
    }


    private sealed class Fragment
    {
        public required List<(TextGlyph Glyph, bool Space)> Items;
        public double X0, X1, Base, Size;
        public int Words;

        /// <summary>
        /// Top and bottom are estimated from the baseline as 0.8 and 0.2 of the font size, since
        /// only the baseline is known.
        /// </summary>
        public double Top => Base + 0.8 * Size;
        public double Bottom => Base - 0.2 * Size;
    }

    private static Fragment Make(List<(TextGlyph Glyph, bool Space)> items)
    {
        int words = 0;
        bool word = false;
        foreach (var (glyph, gap) in items)
        {
            // A gap flag ends the current word, as whitespace inside a glyph's text does.
            if (gap)
                word = false;

            string text = glyph.Text;
            for (int i = 0; i < text.Length; i++)
            {
                if (char.IsWhiteSpace(text[i]))
                    word = false;
                else if (!word)
                {
                    word = true;
                    words++;
                }
            }
        }

        return new Fragment
        {
            Items = items,
            X0 = items.Min(e => Math.Min(e.Glyph.ParallelStart, e.Glyph.ParallelEnd)),
            X1 = items.Max(e => Math.Max(e.Glyph.ParallelStart, e.Glyph.ParallelEnd)),
            Base = items[0].Glyph.Perpendicular,
            Size = items.Max(e => e.Glyph.FontSize),
            Words = words
        };
    }

    private static List<List<Fragment>> Segment(List<Fragment> region, int depth)
    {
        // Depth is capped at MaxDepth so that a region which keeps splitting the same way cannot
        // recurse without end.
        if (region.Count <= 1 || depth > MaxDepth)
            return [region];

        var channels = ColumnChannels(region);
        if (channels is not null)
            return ReadColumns(region, channels, depth);

        // Bands are split at vertical gaps of half the median font size.
        var bands = HorizontalParts(region, 0.5 * Median(region.Select(f => f.Size)));
        if (bands.Count <= 1)
            return [region];

        return Bands(bands, depth);
    }

    private static List<List<Fragment>> Bands(List<List<Fragment>> bands, int depth)
    {
        var result = new List<List<Fragment>>();
        for (int band = 0; band < bands.Count;)
        {
            var region = new List<Fragment>(bands[band]);
            var sectionChannels = ColumnChannels(region);
            int next = band + 1;
            while (next < bands.Count)
            {
                var candidate = bands[next];
                // Once the section has channels, following bands are merged as long as none of
                // their fragments crosses those channels.
                if (sectionChannels is not null && !candidate.Any(f => Crosses(f, sectionChannels)))
                {
                    region.AddRange(candidate);
                    next++;
                    continue;
                }
                if (sectionChannels is not null)
                    break;

                var candidateChannels = ColumnChannels(candidate);
                // A section without channels only absorbs a band whose channels it does not cross,
                // and only while it has fewer fragments than that band.
                if (candidateChannels is null || region.Any(f => Crosses(f, candidateChannels)) || region.Count >= candidate.Count)
                    break;

                region.AddRange(candidate);
                sectionChannels = candidateChannels;
                next++;
            }

            // A single band, or a section that never found channels, is segmented again one level
            // deeper.
            if (sectionChannels is null || next == band + 1)
                result.AddRange(Segment(region, depth + 1));
            else
            {
                var columnChannels = ColumnChannels(region);
                if (columnChannels is not null)
                    result.AddRange(ReadColumns(region, columnChannels, depth));
                else
                {
                    // If the merged section as a whole yields no channels, each of its bands is
                    // segmented on its own.
                    for (int skip = band; skip < next; skip++)
                        result.AddRange(Segment(bands[skip], depth + 1));
                }
            }

            band = next;
        }

        return result;
    }

    private static bool Crosses(Fragment f, List<Channel> channels)
        => channels.Any(c => (f.X0 < c.Right && f.X1 > c.Left) ||
                  (f.X0 > c.StripLeft + 1 && f.X0 < c.StripRight - 1 && f.X1 > c.StripRight + 1));

    /// <summary>
    /// Channels that separate the region into columns, or null when the region
    /// is not column-structured.
    ///
    /// Candidate channels crossed by more than a few fragments are dropped. The
    /// remaining channels are accepted when the parts between them are columns
    /// of running text, or when the parts form a repeated table.
    /// </summary>
    private static List<Channel>? ColumnChannels(List<Fragment> region)
    {
        if (region.Count < 2)
            return null;

        double size = Median(region.Select(f => f.Size));
        var channels = Channels(region, Math.Max(4, 0.9 * size))
            .Where(c => region.Count(f => Crosses(f, [c])) <= Math.Max(3, region.Count / 20)).ToList();

        if (channels.Count == 0)
            return null;

        var parts = Parts(region.Where(f => !Crosses(f, channels)).ToList(), channels);

        if (AreColumns(parts))
            return channels;

        // For repeated tables, only the channels between the repetitions are kept.
        int period = RepeatedTables(parts);
        // With period 3 and channels 0 to 5, only channels 2 and 5 are kept, the ones after each
        // full table.
        return period > 0 ? channels.Where((_, i) => (i + 1) % period == 0).ToList() : null;
    }

    /// <summary>
    /// Smallest period under which the top texts of the parts repeat, or 0 if
    /// there is none.
    /// </summary>
    private static int RepeatedTables(List<List<Fragment>> parts)
    {
        // At least two repetitions of at least two parts are needed, and every part must have a
        // top fragment to compare.
        if (parts.Count < 4 || parts.Any(p => p.Count == 0))
            return 0;

        var text = parts.Select(p => FragmentText(p.MaxBy(f => f.Base))).ToList();
        for (int period = 2; period <= parts.Count / 2; period++)
        {
            if (parts.Count % period != 0)
                continue;
            bool repeats = true;
            for (int i = period; i < text.Count && repeats; i++)
                repeats = text[i] == text[i - period];
            // A period whose first parts all share one text is rejected, so uniform columns are
            // not taken for repeated tables.
            if (repeats && text.Take(period).Distinct().Count() > 1)
                return period;
        }
        return 0;
    }

    /// <summary>
    /// Reads the region column by column, section by section. Fragments that
    /// cross a channel, and small first or last bands, are read as regions of
    /// their own; the column sections above each of them are read first.
    /// </summary>
    private static List<List<Fragment>> ReadColumns(List<Fragment> region, List<Channel> channels, int depth)
    {
        var result = new List<List<Fragment>>();
        var apart = new HashSet<Fragment>();
        // Bands here are separated by gaps of twice the median font size, so only clearly detached
        // headers or footers are split off.
        var bands = HorizontalParts(region, 2 * Median(region.Select(f => f.Size)));

        if (bands.Count > 1)
        {
            // A first or last band of at most three fragments is read apart from the columns.
            if (bands[0].Count <= 3)
                apart.UnionWith(bands[0]);

            if (bands[^1].Count <= 3)
                apart.UnionWith(bands[^1]);
        }

        var span = region.Where(f => apart.Contains(f) || Crosses(f, channels)).ToList();
        var column = region.Where(f => !(apart.Contains(f) || Crosses(f, channels))).ToList();
        // Spanning fragments are taken top down; the column text above each is emitted before it,
        // so a heading sits between the columns it divides.
        foreach (var row in span.OrderByDescending(f => f.Base))
        {
            Emit(column.Where(f => f.Base > row.Base).ToList());
            column = column.Where(f => f.Base <= row.Base).ToList();
            result.Add([row]);
        }

        Emit(column);
        return result;

        void Emit(List<Fragment> section)
        {
            foreach (var part in Parts(section, channels))
                if (part.Count > 0)
                    result.AddRange(Segment(part, depth + 1));
        }
    }

    /// <summary>
    /// Vertical gaps in the horizontal coverage of the region, measured in
    /// half points, that are at least minGap wide and have text on both sides.
    /// </summary>
    private static List<Channel> Channels(List<Fragment> region, double minGap)
    {
        double origin = region.Min(f => f.X0);
        // One cell per half point, plus one so that both ends fit; regions narrower than 1 pt or
        // wider than 50000 pt yield no channels.
        int size = (int)Math.Ceiling((region.Max(f => f.X1) - origin) * 2) + 1; // integral half-pts
        if (size < 3 || size > 100000)
            return [];

        var cover = new double[size];
        foreach (var f in region)
        {
            double height = f.Top - f.Bottom;
            int from = (int)Math.Floor((f.X0 - origin) * 2);
            // Each fragment adds its height to every half point it spans, so coverage measures how
            // much text stands over each position.
            for (int i = from; i <= Math.Min(size - 1, (int)Math.Ceiling((f.X1 - origin) * 2)); i++)
                cover[i] += height;
        }

        // Coverage up to a fifth of the median counts as open.
        var coverage = cover.Where(h => h > 0).OrderBy(h => h).ToList();
        double limit = coverage.Count == 0 ? 0 : coverage[coverage.Count / 2] / 5;
        var channels = new List<Channel>();
        int run = -1;
        // The loop runs one step past the array so that a run still open at the right edge is
        // closed and measured.
        for (int i = 0; i <= size; i++)
        {
            bool open = i < size && cover[i] <= limit;
            if (open && run < 0)
                run = i;
            else if (!open && run >= 0)
            {
                // Within an open run, the channel is the longest stretch at the run's minimum
                // coverage, so light noise inside a gutter does not shift its position.
                double w = double.MaxValue;
                for (int j = run; j < i; j++)
                    w = Math.Min(w, cover[j]);

                int site = -1, length = 0;
                for (int j = run; j < i;)
                {
                    if (cover[j] > w + 1e-9)
                    {
                        j++;
                        continue;
                    }
                    int end = j;
                    while (end < i && cover[end] <= w + 1e-9)
                        end++;
                    if (end - j > length)
                    {
                        (site, length) = (j, end - j);
                        
                    }
                    j = end;
                }

                // A channel needs coverage above its minimum on both sides, so margins at the
                // region's edges never become channels.
                bool left = false, right = false;
                for (int j = 0; j < site && !left; j++) left = cover[j] > w + 1e-9;
                for (int j = site + length; j < size && !right; j++) right = cover[j] > w + 1e-9;

                // Widths are in half points, so length / 2 converts back to points before
                // comparing with minGap.
                if (left && right && length / 2d >= minGap)
                    channels.Add(new Channel(origin + site / 2d, origin + (site + length) / 2d,
                        origin + run / 2d, origin + i / 2d));
                run = -1;
            }
        }
        return channels;
    }

    private readonly record struct Channel(double Left, double Right, double StripLeft, double StripRight);

    private static List<List<Fragment>> Parts(List<Fragment> fragments, List<Channel> channels)
    {
        var parts = Enumerable.Range(0, channels.Count + 1).Select(_ => new List<Fragment>()).ToList();
        foreach (var f in fragments)
        {
            double middle = (f.X0 + f.X1) / 2;
            parts[channels.Count(c => middle >= c.Right)].Add(f);
        }
        return parts;
    }

    private static List<List<Fragment>> HorizontalParts(List<Fragment> region, double minGap)
    {
        var rows = region.OrderByDescending(f => f.Top).ToList();
        var bands = new List<List<Fragment>> { new() { rows[0] } };
        double bottom = rows[0].Bottom;
        foreach (var row in rows.Skip(1))
        {
            if (bottom - row.Top >= minGap)
                bands.Add([]);

            bands[^1].Add(row);
            bottom = Math.Min(bottom, row.Bottom);
        }
        return bands;
    }

    /// <summary>
    /// Whether the parts are columns: several parts of running text whose
    /// baselines are not shared by the other parts, or one part of running text
    /// beside narrower material that mostly does not share its baselines.
    /// </summary>
    private static bool AreColumns(List<List<Fragment>> parts)
    {
        var text = parts.Where(IsRunningText).ToList();
        if (text.Count == 0)
            return false;

        var lines = text.SelectMany(p => p).ToList();
        var otherParts = parts.Where(p => !text.Contains(p)).ToList();

        if (text.Count >= 2)
            return !otherParts.Any(p => p.Count >= 2 && p.Count(f => lines.Any(l => Math.Abs(l.Base - f.Base) <= Math.Max(1, 0.4 * Math.Max(l.Size, f.Size)))) >= 0.5 * p.Count);

        var rest = otherParts.SelectMany(p => p).ToList();
        // A single text column needs at least two other fragments, no more than it has itself, in
        // narrower parts, fewer than half of them on its baselines.
        return rest.Count >= 2
            && rest.Count <= lines.Count
            && otherParts.All(p => Width(p) < Width(text[0]))
            && rest.Count(f => lines.Any(l => Math.Abs(l.Base - f.Base) <= Math.Max(1, 0.4 * Math.Max(l.Size, f.Size)))) < 0.5 * rest.Count;
    }

    /// <summary>
    /// Whether a part has lines which may be read as running text: several substantial 
    /// lines basically spanning the part.
    /// </summary>
    private static bool IsRunningText(List<Fragment> part)
    {
        if (part.Count < 3)
            return false;

        double width = part.Max(f => f.X1) - part.Min(f => f.X0);
        if (width <= 0) return false;
        // A line counts as substantial with at least five words and 60 % of the part's width; such
        // lines need at least 40 % of all words.
        var lines = part.Where(f => f.Words >= 5 && f.X1 - f.X0 >= 0.6 * width).ToList();
        return lines.Count >= 3 && lines.Sum(f => f.Words) >= 0.4 * part.Sum(f => f.Words);
    }

    /// <summary>
    /// Arranges the fragments of one region on lines and in reading order.
    /// </summary>
    private static IEnumerable<List<(TextGlyph Glyph, bool Space)>> Lines(List<Fragment> leaf)
    {
        var lines = new List<List<Fragment>>();
        foreach (var fragment in leaf.OrderByDescending(f => f.Base).ThenBy(f => f.X0))
        {
            // Fragments join the current line when their baseline is within max(1, 0.4 em) of the
            // line's first fragment.
            if (lines.Count > 0 && Math.Abs(lines[^1][0].Base - fragment.Base) <= Math.Max(1, 0.4 * fragment.Size))
                lines[^1].Add(fragment);
            else
                lines.Add([fragment]);
        }

        foreach (var line in lines)
        {
            var result = new List<(TextGlyph Glyph, bool Space)>();
            foreach (var fragment in line.OrderBy(f => f.X0))
                for (int i = 0; i < fragment.Items.Count; i++)
                {
                    var glyph = fragment.Items[i].Glyph;
                    // at the start of a fragment, a gap is set unless whitespace
                    // already separates it from the preceding glyph
                    bool gap = i == 0 ? result.Count > 0 && !result[^1].Glyph.Text.EndsWith(' ') && !glyph.Text.StartsWith(' ') : fragment.Items[i].Space;
                    result.Add((glyph, gap));
                }
            yield return result;
        }
    }

    private static double Median(IEnumerable<double> values)
    {
        var v = values.OrderBy(v => v).ToList();
        // For an even count this takes the upper middle value; an empty input gives 0.
        return v.Count == 0 ? 0 : v[v.Count / 2];
    }

    private static string FragmentText(Fragment f) => string.Concat(f.Items.Select(i => i.Glyph.Text)).Trim();

    private static double Width(List<Fragment> p) => p.Count == 0 ? 0 : p.Max(f => f.X1) - p.Min(f => f.X0);
}
