using CydeVan.Fonts;
using CydeVan.Graphics;
using CydeVan.Tagging;

namespace CydeVan.Layout;

/// <summary>A table cell: content elements plus optional styling overrides. A null
/// override inherits the table-wide setting.</summary>
public sealed class Cell {
    private readonly List<LayoutElement> _content = new();

    public Cell(int colSpan = 1, int rowSpan = 1) {
        // Spans below 1 are clamped, so a zero or negative span still occupies one slot.
        ColSpan = Math.Max(1, colSpan);
        RowSpan = Math.Max(1, rowSpan);
    }

    public Cell(string text, int colSpan = 1, int rowSpan = 1) : this(colSpan, rowSpan) {
        Add(text);
    }

    public IReadOnlyList<LayoutElement> Content => _content;
    public int ColSpan { get; }
    public int RowSpan { get; }

    public Thickness? Padding { get; set; }
    public PdfColor? Background { get; set; }
    public double? BorderWidth { get; set; }
    public PdfColor? BorderColor { get; set; }
    public TextAlignment? TextAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Top;

    /// <summary>Convenience font override applied to plain text content.</summary>
    public PdfFont? Font { get; set; }
    public double? FontSize { get; set; }
    public PdfColor? TextColor { get; set; }

    /// <summary>Text added through <see cref="Add(string)"/>.</summary>
    internal string? PlainText { get; private set; }

    /// <summary>Appends plain text; consecutive calls are separated by line breaks.</summary>
    public Cell Add(string text) {
        // The first call stores the text as it is; later calls add a newline before the new text,
        // so "a" then "b" becomes "a\nb". Null text contributes an empty segment.
        PlainText = (PlainText == null ? "" : PlainText + "\n") + text;
        return this;
    }

    public Cell Add(LayoutElement element) {
        _content.Add(element);
        return this;
    }
}
