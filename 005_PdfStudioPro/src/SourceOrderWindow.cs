using System.Windows;
using System.Windows.Controls;

namespace PdfStudioPro;

/// <summary>Lets the user put the chosen files in the order they are joined; Sources holds that order.</summary>
sealed class SourceOrderWindow : Window
{
    readonly ListBox list = new() { SelectionMode = SelectionMode.Single, MinHeight = 180, MaxHeight = 380 };
    readonly Button up = Action("Sposta su"), down = Action("Sposta giù");

    internal string[] Sources { get; private set; }

    internal SourceOrderWindow(Window owner, string[] files)
    {
        // Sources stays the array passed in unless the user confirms.
        Sources = files;
        Owner = owner;
        Title = UiText.Get("Ordine dei file");
        Width = 520;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        StackPanel body = new() { Margin = new(20, 16, 20, 16) };
        Content = body;
        body.Children.Add(new TextBlock { Text = UiText.Get("I file vengono uniti dall’alto verso il basso. Seleziona un file e spostalo."), TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 10) });
        System.Windows.Automation.AutomationProperties.SetName(list, UiText.Get("File da unire"));
        foreach (string file in files)
            list.Items.Add(new ListBoxItem { Tag = file, Content = System.IO.Path.GetFileName(file), ToolTip = file, Padding = new(7, 4, 6, 4) });
        body.Children.Add(list);
        StackPanel moves = new() { Orientation = Orientation.Horizontal, Margin = new(0, 6, 0, 0) };
        moves.Children.Add(up); moves.Children.Add(down);
        body.Children.Add(moves);
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 14, 0, 0) };
        Button ok = new() { Content = UiText.Get("Continua"), IsDefault = true, MinWidth = 90, Padding = new(10, 4, 10, 4), Margin = new(0, 0, 8, 0) };
        // The style comes from the owner's resources; FindResource throws if the owner has none by
        // that key.
        ok.Style = (Style)owner.FindResource("PrimaryButton");
        buttons.Children.Add(ok);
        buttons.Children.Add(new Button { Content = UiText.Get("Annulla"), IsCancel = true, MinWidth = 90, Padding = new(10, 4, 10, 4) });
        body.Children.Add(buttons);
        up.Click += (_, _) => Move(-1);
        down.Click += (_, _) => Move(1);
        list.SelectionChanged += (_, _) => RefreshControls();
        ok.Click += (_, _) =>
        {
            // The order is read back from the list at the moment of confirming.
            Sources = list.Items.Cast<ListBoxItem>().Select(item => (string)item.Tag).ToArray();
            DialogResult = true;
        };
        // With an empty list no selection change fires, so the explicit refresh still sets the
        // buttons.
        list.SelectedIndex = 0;
        RefreshControls();
    }

    static Button Action(string label) => new() { Content = UiText.Get(label), Margin = new(0, 0, 6, 0), Padding = new(10, 3, 10, 3) };

    void Move(int step)
    {
        int index = list.SelectedIndex, target = index + step;
        // Does nothing when no item is selected or the move would go past either end.
        if (index < 0 || target < 0 || target >= list.Items.Count) return;
        var item = list.Items[index];
        // Remove, then insert at the target. Example: A,B,C with A moved down becomes B,C and then
        // B,A,C.
        list.Items.RemoveAt(index);
        list.Items.Insert(target, item);
        // Reselects the item, since removing it cleared the selection.
        list.SelectedIndex = target;
        list.ScrollIntoView(item);
    }

    void RefreshControls()
    {
        up.IsEnabled = list.SelectedIndex > 0;
        // Down stays disabled on the last item and whenever no item is selected.
        down.IsEnabled = list.SelectedIndex >= 0 && list.SelectedIndex < list.Items.Count - 1;
    }
}
