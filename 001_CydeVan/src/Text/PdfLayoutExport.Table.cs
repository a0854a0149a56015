using System.Text;

namespace CydeVan.Text;

public static partial class PdfLayoutExport
{
    /// <summary>
    /// A GitHub-flavoured Markdown table for a table block; the first grid row is the header row.
    /// A spanning cell's text stands at its top-left position, the positions it also covers stay
    /// empty. Without a recognised grid the block's lines are written as a paragraph.
    /// </summary>
    private static string Table(LayoutBlock block)
    {
        LayoutTable? table = block.Table;
        if (table is null || table.RowCount == 0 || table.ColumnCount == 0)
            return Escape(string.Join(" ", block.Lines.Select(l => l.Text.Trim())));
        var markdown = new StringBuilder();
        for (int row = 0; row < table.RowCount; row++)
        {
            markdown.Append('|');
            for (int column = 0; column < table.ColumnCount; column++)
            {
                LayoutTableCell? cell = table[row, column];
                string text = cell is not null && cell.Row == row && cell.Column == column ? Cell(cell.Text) : "";
                markdown.Append(' ').Append(text).Append(" |");
            }
            markdown.Append('\n');
            if (row == 0)
                markdown.Append('|').Append(string.Concat(Enumerable.Repeat(" --- |", table.ColumnCount))).Append('\n');
        }
        return markdown.ToString().TrimEnd('\n');
    }

    // Lines of a cell become <br>, and a pipe is escaped so it does not end the cell.
    private static string Cell(string text) =>
        string.Join("<br>", text.Split('\n').Select(line => Escape(line.Trim(), true).Replace("|", "\\|")).Where(l => l.Length > 0));
}
