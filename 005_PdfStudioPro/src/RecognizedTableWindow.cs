using System.Windows;
using System.Windows.Controls;

namespace PdfStudioPro;

/// <summary>
/// Edits the cell texts of a recognised table in its own grid: one box per cell, a merged cell
/// spanning its rows and columns. The grid lines stay as recognised.
/// </summary>
internal sealed class RecognizedTableWindow : Window
{
    private readonly RecognizedTable layout;
    private readonly List<(int Row, int Column, TextBox Box)> boxes = [];

    /// <summary>The table with the edited texts, once the dialog was applied.</summary>
    internal RecognizedTable? Result { get; private set; }

    internal RecognizedTableWindow(Window owner, RecognizedTable layout)
    {
        this.layout = layout;
        Owner = owner;
        Title = UiText.Get("Modifica tabella");
        Width = 760;
        Height = 560;
        MinWidth = 420;
        MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        int rows = layout.Cells.Length, columns = layout.Cells[0].Length;
        for (int row = 0; row < rows; row++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Columns keep the proportions of the table on the page.
        for (int column = 0; column < columns; column++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(layout.X[column + 1] - layout.X[column], GridUnitType.Star), MinWidth = 48 });
        var spans = layout.Spans ?? [];
        for (int row = 0; row < rows; row++)
            for (int column = 0; column < columns; column++)
            {
                var span = spans.FirstOrDefault(item => row >= item.Row && row < item.Row + item.Rows && column >= item.Column && column < item.Column + item.Columns);
                // A merged cell has one box, at its top-left cell; the cells it covers have none.
                if (span is not null && (row != span.Row || column != span.Column)) continue;
                var box = new TextBox
                {
                    Text = layout.Cells[row][column], AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxLength = 500,
                    MinHeight = 26, Padding = new Thickness(3, 2, 3, 2), Margin = new Thickness(0, 0, -1, -1)
                };
                System.Windows.Automation.AutomationProperties.SetName(box, UiText.Format($"Riga {row + 1}, colonna {column + 1}"));
                Grid.SetRow(box, row);
                Grid.SetColumn(box, column);
                Grid.SetRowSpan(box, span?.Rows ?? 1);
                Grid.SetColumnSpan(box, span?.Columns ?? 1);
                grid.Children.Add(box);
                boxes.Add((row, column, box));
            }

        var root = new DockPanel { Margin = new Thickness(18) };
        var top = new TextBlock { Text = UiText.Get("Modifica il testo delle celle. Le righe e le colonne restano quelle riconosciute."), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        actions.Children.Add(new Button { Content = UiText.Get("Annulla"), IsCancel = true, MinWidth = 90, Margin = new Thickness(0, 0, 6, 0) });
        var apply = new Button { Content = UiText.Get("Applica"), MinWidth = 95, IsDefault = true, Style = (Style)FindResource("PrimaryButton") };
        apply.Click += (_, _) => Apply();
        actions.Children.Add(apply);
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        root.Children.Add(new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
    }

    private void Apply()
    {
        // Rows are copied, so the given layout stays unchanged when the texts are refused.
        var cells = layout.Cells.Select(row => row.ToArray()).ToArray();
        // The table keeps line breaks only as "\n"; the box writes "\r\n".
        foreach (var (row, column, box) in boxes)
            cells[row][column] = box.Text.Replace("\r\n", "\n").Replace('\r', '\n');
        var changed = layout with { Cells = cells };
        if (!changed.IsValid)
        {
            MessageBox.Show(this, UiText.Get("La tabella contiene celle o dimensioni non supportate."), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Result = changed;
        DialogResult = true;
    }
}
