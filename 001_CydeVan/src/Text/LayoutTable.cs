namespace CydeVan.Text;

/// <summary>A cell reconstructed from word positions and ruling lines.</summary>
public sealed class LayoutTableCell
{
    internal LayoutTableCell(string text, PdfRectangle bounds, int row, int column, int rowSpan, int columnSpan)
    {
        Text = text; Bounds = bounds; Row = row; Column = column; RowSpan = rowSpan; ColumnSpan = columnSpan;
    }

    /// <summary>Cell text. Multiple lines are separated by a newline.</summary>
    public string Text { get; }
    /// <summary>Cell bounds in default user space.</summary>
    public PdfRectangle Bounds { get; }
    /// <summary>
    /// Zero-based grid row of the top-left position this cell covers.
    /// </summary>
    public int Row { get; }
    public int Column { get; }
    /// <summary>
    /// Number of grid rows covered; counts of 1 or more are needed for the indexer to find the
    /// cell.
    /// </summary>
    public int RowSpan { get; }
    public int ColumnSpan { get; }

    /// <summary>
    /// Debug form shows the grid position before the text, for example "[2,0] Total".
    /// </summary>
    public override string ToString() => $"[{Row},{Column}] {Text}";
}

/// <summary>
/// A table reconstructed from the selected path rules and the words inside/around those rules.
/// This is preservation of layout, not semantic table markup.
/// </summary>
public sealed class LayoutTable
{
    internal LayoutTable(int rowCount, int columnCount, IReadOnlyList<LayoutTableCell> cells, bool hasRules)
    {
        RowCount = rowCount; ColumnCount = columnCount; Cells = cells; HasRules = hasRules;
    }

    public int RowCount { get; }
    public int ColumnCount { get; }
    /// <summary>
    /// Spanning cells appear once, at their top-left position, so this list can be shorter than
    /// RowCount times ColumnCount.
    /// </summary>
    public IReadOnlyList<LayoutTableCell> Cells { get; }
    /// <summary>False when columns were inferred from gaps between words because the page drew no verticals.</summary>
    public bool HasRules { get; }

    /// <summary>The cell covering a grid position, including the covered positions of spanning cells.</summary>
    public LayoutTableCell this[int row, int column] => Cells.FirstOrDefault(c =>
        row >= c.Row && row < c.Row + c.RowSpan && column >= c.Column && column < c.Column + c.ColumnSpan);
}
