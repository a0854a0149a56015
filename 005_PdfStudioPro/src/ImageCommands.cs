/*
 * Converts points between page-relative coordinates and a rotated image frame, and turns
 * PaddleVision analysis of a page bitmap into text lines, paragraphs, figure regions and tables.
 * ReadLayout does the main work: it keeps figure blocks, filters the recognized lines, tags each
 * line with the layout block covering most of it, and then groups lines into paragraphs using
 * CanContinue. Read flattens those paragraphs into a single result. ReadTables runs its own
 * structured analysis and returns only the tables.
 */
using System.Windows;

namespace PdfStudioPro;

/// <summary>Rotated frame of an image on a page, in relative page coordinates.</summary>
internal readonly record struct ImageFrame(Rect Bounds, double Angle)
{
    /// <summary>
    /// Local coordinates run from 0 to 1 across the frame. The offset from the centre is scaled to
    /// page units so that rotation is not distorted by the page's aspect ratio, then rotated and
    /// scaled back. For example, local (.5,.5) always lands on the frame centre.
    /// </summary>
    internal Point Map(Point local, Size page)
    {
        var raw = Rotate(new Vector((local.X - .5) * Bounds.Width * page.Width, (local.Y - .5) * Bounds.Height * page.Height), Angle);
        return new Point(Bounds.X + Bounds.Width / 2 + raw.X / page.Width, Bounds.Y + Bounds.Height / 2 + raw.Y / page.Height);
    }
    /// <summary>
    /// This is the inverse of Map: it removes the centre offset, rotates by -Angle and rescales, so
    /// Unmap(Map(p)) gives back p.
    /// </summary>
    internal Point Unmap(Point point, Size page)
    {
        var raw = Rotate(new Vector((point.X - Bounds.X - Bounds.Width / 2) * page.Width, (point.Y - Bounds.Y - Bounds.Height / 2) * page.Height), -Angle);
        return new Point(.5 + raw.X / (Bounds.Width * page.Width), .5 + raw.Y / (Bounds.Height * page.Height));
    }
    internal static Vector Rotate(Vector vector, double angle)
    {
        // Angle is in degrees. For example, rotating (1,0) by 90 gives (0,1).
        var radians = angle * Math.PI / 180;
        var sin = Math.Sin(radians);
        var cos = Math.Cos(radians);
        return new Vector(vector.X * cos - vector.Y * sin, vector.X * sin + vector.Y * cos);
    }
    internal static double NormalizeAngle(double angle)
    {
        // The result falls in -180..180, so 350 becomes -10. Values within .001 of zero are
        // snapped to exactly 0.
        var value = Math.IEEERemainder(angle, 360);
        return Math.Abs(value) < .001 ? 0 : value;
    }
}

/// <summary>PaddleVision text, image and table recognition on page images.</summary>
internal sealed class ImageRecognition
{
    private readonly OcrQuality profile;

    public ImageRecognition(OcrQuality? selected = null) => profile = selected ?? OcrPreferences.Current;

    internal Result? Read(System.Windows.Media.Imaging.BitmapSource pixels, CancellationToken cancellation, bool ordered = false)
    {
        // Read uses a confidence floor of 51 and passes ordered as the structured flag. It returns
        // null when no line survives; otherwise its bounds are the union of all line bounds.
        var lines = ReadLayout(pixels, cancellation, 51, ordered).Paragraphs
            .SelectMany(group => group)
            .ToArray();
        return lines.Length == 0
            ? null
            : new(string.Join('\n', lines.Select(static line => line.Text)), lines.Select(static line => line.Bounds).Aggregate(Rect.Union), lines);
    }

    internal ScanLayout ReadLayout(
        System.Windows.Media.Imaging.BitmapSource pixels,
        CancellationToken cancellation,
        float minimumConfidence = 50,
        bool structured = true)
    {
        var scan = PaddleVision.Analyze(pixels, profile, structured, cancellation);
        // A large image block (area of .4 or more) is dropped once three or more confident lines
        // with at least 8 letters have their centre inside it.
        var images = scan.Blocks.Where(block =>
            block.Type is "image" or "chart" or "seal"
            && block.Confidence >= .53
            && (block.Type != "image"
                || block.Area.Width * block.Area.Height < .4
                || scan.Lines.Count(line => line.Confidence >= .88
                    && line.Text.Count(char.IsLetter) >= 8
                    && block.Area.Contains(new Point(line.Area.X + line.Area.Width / 2, line.Area.Y + line.Area.Height / 2))) < 3))
            .Select(static block => block.Area)
            .ToArray();
        // These are the non-figure, non-table blocks used to tag lines.
        var structures = scan.Blocks.Where(static block => block.Type is not ("image" or "chart" or "seal" or "table")).ToArray();
        List<(TextLine Line, int Part)> retained = [];
        foreach (var line in scan.Lines)
        {
            // minimumConfidence is on a 0-100 scale, while line confidence is on 0-1.
            if (line.Confidence * 100 < minimumConfidence || !line.Text.Any(char.IsLetterOrDigit) || line.Text.Length > 2000)
                continue;

            var source = -1;
            double strength = 0;
            // The loop picks the block covering more than 52% of the line, weighted by block
            // confidence. For example, share .8 at confidence .6 scores .72. If no block
            // qualifies, source stays -1.
            for (var index = 0; index < structures.Length; index++)
            {
                var overlap = Rect.Intersect(structures[index].Area, line.Area);
                var share = overlap.IsEmpty ? 0 : overlap.Width * overlap.Height / (line.Area.Width * line.Area.Height);
                var value = share * (.75 + .25 * structures[index].Confidence);
                if (share <= .52 || value <= strength)
                    continue;
                source = index;
                strength = value;
            }
            // A title is stored in the Bold slot, so CanContinue keeps headings apart from body
            // text.
            var heading = source >= 0 && structures[source].Type is "doc_title" or "paragraph_title" && structures[source].Confidence >= .65;
            retained.Add((new(line.Text, line.Area, line.Baseline, heading, Confidence: line.Confidence), source));
        }

        List<(List<TextLine> Lines, int Part)> paragraphs = [];
        foreach (var (line, part) in retained)
        {
            // Every paragraph is searched from the end, so a line can rejoin an earlier column. A
            // default tuple has null Lines.
            var group = paragraphs.LastOrDefault(candidate => CanContinue(candidate.Lines[^1], candidate.Part, line, part));
            if (group.Lines is null)
                paragraphs.Add(([line], part));
            else
                group.Lines.Add(line);
        }

        return new(paragraphs.Select(static group => group.Lines.ToArray()).ToArray(), images, scan.Tables);
    }

    private static bool CanContinue(
        TextLine previous,
        int previousPart,
        TextLine next,
        int nextPart)
    {
        // With a height of .02, a gap of .012 passes the same-structure limit of .017 but fails
        // the .011 limit used otherwise. A list-item previous line allows a wider left-edge
        // offset.
        if (previous.Bold != next.Bold || StartsList(next.Text)) return false;
        var height = Math.Max(previous.Bounds.Height, next.Bounds.Height);
        var vertical = next.Bounds.Top - previous.Bounds.Bottom;
        var horizontal = Math.Abs(previous.Bounds.Left - next.Bounds.Left);
        var sameStructure = previousPart >= 0 && previousPart == nextPart;
        return vertical >= -height * .25
            && vertical < height * (sameStructure ? .85 : .55)
            && horizontal < (StartsList(previous.Text) ? .075 : sameStructure ? .04 : .018);
    }

    /// <summary>
    /// This matches a bullet, or a number of 1-4 digits followed by "." or ")", followed by
    /// whitespace, for example "12) ".
    /// </summary>
    private static bool StartsList(string value) =>
        System.Text.RegularExpressions.Regex.IsMatch(value, @"^(?:[•◦▪●‣–-]|\d{1,4}[.)])\s");

    internal RecognizedTable[] ReadTables(System.Windows.Media.Imaging.BitmapSource pixels, CancellationToken cancellation) =>
        PaddleVision.Analyze(pixels, profile, true, cancellation).Tables;

    internal sealed record TextLine(string Text, Rect Bounds, double Baseline = 0, bool Bold = false, bool Italic = false, float Confidence = 1);
    internal sealed record Result(string Text, Rect Bounds, TextLine[] Layout)
    {
        internal int Lines => Layout.Length;
    }
    internal sealed record ScanLayout(TextLine[][] Paragraphs, Rect[] Images, RecognizedTable[] Tables);
}
