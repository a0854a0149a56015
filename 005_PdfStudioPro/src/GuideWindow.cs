/*
 * Builds a searchable help window from CommandHelp.Topics: a list of matching topics on the left
 * and the selected topic's text on the right. Typing in the search box rebuilds the list through
 * filter. Selecting the first entry, or finding none, drives show, which redraws the detail panel.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PdfStudioPro;

internal sealed class GuideWindow : Window
{
    internal GuideWindow(Window owner)
    {
        Owner = owner;
        Title = UiText.Get("Guida RG-PdfPro");
        // The size follows the owner but is clamped. An owner 1000 wide gives min(820, max(520,
        // 970)) = 820, while one 400 wide gives 520.
        Width = Math.Min(820, Math.Max(520, owner.ActualWidth - 30));
        Height = Math.Min(650, Math.Max(350, owner.ActualHeight - 24));
        MinWidth = 470;
        MinHeight = 320;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(18) };
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock { Text = Title, FontSize = 25, FontWeight = FontWeights.Bold });
        var searchLabel = new Label { Content = UiText.Get("Cerca nella guida"), Padding = new Thickness(0, 6, 0, 4) };
        var search = new TextBox { MaxLength = 100 };
        searchLabel.Target = search;
        header.Children.Add(searchLabel);
        header.Children.Add(search);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star), MinWidth = 160 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star), MinWidth = 230 });
        var items = new ListBox { BorderBrush = (Brush)FindResource("Line"), Margin = new Thickness(0, 0, 12, 0) };
        grid.Children.Add(items);
        var body = new StackPanel { Margin = new Thickness(10, 8, 12, 8) };
        var scroll = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(scroll, 1);
        grid.Children.Add(scroll);
        root.Children.Add(grid);
        Content = root;
        // Rebuilds the detail panel from scratch. A null topic shows the no-results message
        // instead.
        void show(CommandHelp.Topic? topic)
        {
            body.Children.Clear();
            if (topic == null)
            {
                body.Children.Add(new TextBlock { Text = UiText.Get("Nessuna voce della guida trovata."), TextWrapping = TextWrapping.Wrap });
                return;
            }
            body.Children.Add(new TextBlock { Text = UiText.Get(topic.Section), Foreground = (Brush)FindResource("Accent"), FontWeight = FontWeights.SemiBold });
            body.Children.Add(new TextBlock { Text = UiText.Get(topic.Title), FontSize = 21, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 11) });
            body.Children.Add(new TextBlock { Text = UiText.Get(topic.Detail), FontSize = 15, TextWrapping = TextWrapping.Wrap });
            // The keys line is added only when the topic has any.
            if (topic.Keys.Length > 0) body.Children.Add(new TextBlock { Text = topic.Keys, Foreground = (Brush)FindResource("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 15, 0, 0) });
            scroll.ScrollToTop();
        }
        void filter()
        {
            // An empty or all-space search yields no words, and All over no words is true, so
            // every topic is listed.
            var words = search.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var compare = System.Globalization.CultureInfo.CurrentUICulture.CompareInfo;
            items.Items.Clear();
            foreach (var topic in CommandHelp.Topics)
            {
                var section = UiText.Get(topic.Section);
                var title = UiText.Get(topic.Title);
                // Each word must occur somewhere in the translated section, title and detail or in
                // the raw keys.
                var haystack = string.Join(" ", section, title, UiText.Get(topic.Detail), topic.Keys);
                // IgnoreNonSpace makes accented letters match their plain forms, and IgnoreCase
                // ignores letter case.
                if (words.All(word => compare.IndexOf(haystack, word, System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace) >= 0))
                    items.Items.Add(new ListBoxItem
                    {
                        Tag = topic,
                        Content = new TextBlock { Text = section + " · " + title, TextWrapping = TextWrapping.Wrap },
                        Padding = new Thickness(6, 6, 4, 6)
                    });
            }
            // Selecting the first match raises SelectionChanged, which shows that topic.
            items.SelectedIndex = items.Items.Count > 0 ? 0 : -1;
            // With no matches there may be no selection change to react to, so the empty message
            // is shown explicitly.
            if (items.SelectedIndex < 0) show(null);
        }
        // Attached before the first filter call so the initial selection already fills the detail
        // panel.
        items.SelectionChanged += (_, _) => show((items.SelectedItem as ListBoxItem)?.Tag as CommandHelp.Topic);
        search.TextChanged += (_, _) => filter();
        filter();
        Loaded += (_, _) => search.Focus();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
            else if (e.Key == Key.Down && search.IsKeyboardFocused && items.SelectedItem is ListBoxItem first)
            {
                first.Focus();
                e.Handled = true;
            }
        };
    }
}
