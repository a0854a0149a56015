namespace CydeVan.Text.Shaping;

/// <summary>
/// A shaped line: its runs in visual order, each with its glyphs in visual order. Positions and
/// the width are in font units.
/// </summary>
internal sealed record ShapedLine(string Text, double Width, IReadOnlyList<ShapedRun> Runs);

/// <summary>
/// A run of one bidi level and script; <see cref="LogicalStart"/> and <see cref="LogicalEnd"/>
/// delimit its text in the line, <see cref="Start"/> is its x in the line.
/// </summary>
internal sealed record ShapedRun(int Level, string Text, int LogicalStart, int LogicalEnd, double Start,
    IReadOnlyList<ShapedGlyph> Glyphs);

/// <summary>A glyph at its offset from the start of its run, with the text it shows.</summary>
internal sealed record ShapedGlyph(int Gid, double X, double Y, string Text);
