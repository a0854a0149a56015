namespace CydeVan.Text;

/// <summary>The structure of a page: an ordered list of text blocks plus the body font size.</summary>
public sealed class PageLayout
{
    /// <summary>
    /// The blocks list is stored as given, so its order is the reading order callers see.
    /// </summary>
    internal PageLayout(int pageNumber, PdfRectangle pageBox, IReadOnlyList<LayoutBlock> blocks, double bodyFontSize)
    {
        PageNumber = pageNumber;
        PageBox = pageBox;
        Blocks = blocks;
        BodyFontSize = bodyFontSize;
    }

    public int PageNumber { get; }
    public PdfRectangle PageBox { get; }
    public IReadOnlyList<LayoutBlock> Blocks { get; }
    /// <summary>The body text font size.</summary>
    public double BodyFontSize { get; }
}

/// <summary>
/// A block of the page, in reading order: a heading, a paragraph, a table — or, generically, a run of
/// lines/text at a similar type size.
/// </summary>
public sealed class LayoutBlock
{
    /// <summary>
    /// The bounds are computed once here from the lines' bounds and do not follow later changes to
    /// the list.
    /// </summary>
    internal LayoutBlock(IReadOnlyList<TextLineInfo> lines, double fontSize, bool isBold)
    {
        Lines = lines;
        FontSize = fontSize;
        IsBold = isBold;
        Bounds = PdfTextExtractor.Union(lines.Select(l => l.Bounds));
    }

    /// <summary>
    /// Kind, Level and Table are set after construction by this assembly.
    /// </summary>
    public LayoutBlockKind Kind { get; internal set; }
    public int Level { get; internal set; }
    /// <summary>The bounding box of the whole block.</summary>
    public PdfRectangle Bounds { get; }
    /// <summary>The visual lines, in reading order.</summary>
    public IReadOnlyList<TextLineInfo> Lines { get; }
    /// <summary>The visual lines, newline-separated (see <see cref="Table"/> for a table's cell text).</summary>
    public string Text => string.Join('\n', Lines.Select(l => l.Text));
    /// <summary>The block's dominant font size.</summary>
    public double FontSize { get; }
    /// <summary>The block's text is mostly in a bold font.</summary>
    public bool IsBold { get; }
    /// <summary>For <see cref="LayoutBlockKind.Table"/> blocks, the recognised grid.</summary>
    public LayoutTable? Table { get; internal set; }

    /// <summary>
    /// Level is shown only when positive; text longer than 60 chars is cut to its first 60 plus an
    /// ellipsis.
    /// </summary>
    public override string ToString() => $"{Kind}{(Level > 0 ? " " + Level : "")}: {(Text.Length > 60 ? Text[..60] + "…" : Text)}";
}
