/*
 * Shows a searchable list of features: each keystroke in the query box rebuilds the list, and
 * arrow keys there move the list selection. Matching goes through TextSearch.Matches over one
 * phrase per feature, or falls back to a case-insensitive title substring test if the engine
 * throws. Enter or a double-click takes the selected feature: a runnable one closes the window and
 * is queued on the owner's dispatcher, and one without an action only reports where it lives.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Fenneza.Text;

namespace Fenneza;

/// <summary>기능 찾기 창 — 무엇이든 치면 따라와 찾고, Enter에 여는 자리로 간다.</summary>
public sealed class FeatureFinderWindow : Window
{
    private readonly IReadOnlyList<Feature> features;
    private readonly TextBox query;
    private readonly ListBox found;
    private readonly TextBlock said;

    public FeatureFinderWindow(IReadOnlyList<Feature> features)
    {
        this.features = features;
        Title = "기능 찾기";
        Width = 520;
        Height = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        Background = (Brush)FindResource("Surface");
        Foreground = (Brush)FindResource("Text");
        FontFamily = new FontFamily("Segoe UI, Malgun Gothic");

        query = new TextBox();
        query.FontSize = 15;
        query.Padding = new Thickness(8, 6, 8, 6);

        // placeholder 대신, 비어 있을 때만 보이는 안내 줄.
        TextBlock hint = new()
        {
            Text = "기능 찾기 — 번역, 마스크, 매크로… (초성도 됩니다)",
            Margin = new Thickness(11, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = (Brush)FindResource("SecondaryText"),
            IsHitTestVisible = false,
        };

        // Both children share the Grid's single cell, so the hint sits over the text box, and
        // IsHitTestVisible false lets clicks pass through to it.
        Grid searchRow = new();
        searchRow.Children.Add(query);
        searchRow.Children.Add(hint);

        found = new ListBox();
        found.BorderThickness = new Thickness(0);
        found.Background = Brushes.Transparent;
        said = new TextBlock { FontSize = 11, Margin = new Thickness(4, 6, 4, 0), TextWrapping = TextWrapping.Wrap };
        said.Foreground = (Brush)FindResource("SecondaryText");

        query.TextChanged += (_, _) =>
        {
            // This tests the untrimmed text, so typing only spaces hides the hint even though List
            // treats the query as empty.
            hint.Visibility = query.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            List();
        };
        // The tunneling Preview event sees Up, Down, Enter and Escape before the TextBox handles
        // them, so the list can be steered without moving focus.
        query.PreviewKeyDown += OnQueryKey;
        found.MouseDoubleClick += (_, _) => Take();
        found.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Take();
                e.Handled = true;
            }
        };

        // The DockPanel gives its last child the leftover space, so the list must be added after
        // the search row and the status line.
        DockPanel root = new() { Margin = new Thickness(14) };
        DockPanel.SetDock(searchRow, Dock.Top);
        DockPanel.SetDock(said, Dock.Bottom);
        root.Children.Add(searchRow);
        root.Children.Add(said);
        found.Margin = new Thickness(0, 10, 0, 0);
        root.Children.Add(found);
        Content = root;

        Loaded += (_, _) => query.Focus();
        // With an empty query, the first call shows every feature.
        List();
    }

    /// <summary>제목·자리·지시 단어를 한 줄로 묶어 찾고, 맞는 기능만 목록에 보인다.</summary>
    private void List()
    {
        string typed = query.Text.Trim();
        IReadOnlyList<Feature> shown = features;
        if (typed.Length > 0)
        {
            bool[] hits;
            try
            {
                List<string> phrases = [];
                // Phrases are built in feature order, so hits[k] belongs to features[k]; for
                // example, title "번역", place "도구 메뉴" and keyword "translate" become "번역 도구 메뉴
                // translate".
                phrases.AddRange(from feature in features
                                 select string.Join(" ", new[] { feature.Title, feature.Place }.Concat(feature.Keywords)));
                hits = Fenneza.Text.TextSearch.Matches(typed, phrases);
            }
            catch (Engine.EngineException)    // 찾기가 안 되면 제목만으로 거른다.
            {
                hits = [.. from feature in features select feature.Title.Contains(typed, StringComparison.CurrentCultureIgnoreCase)];
            }
            List<Feature> onlyHits = [];
            // The index overload of Where pairs each feature with its flag at the same position.
            onlyHits.AddRange(features.Where((_, k) => hits[k]));
            shown = onlyHits;
        }
        found.Items.Clear();
        foreach (Feature f in shown)
        {
            StackPanel row = new() { Margin = new Thickness(2, 3, 2, 3), Tag = f };
            row.Children.Add(new TextBlock { Text = f.Title, FontSize = 14, Foreground = (Brush)FindResource("Text") });
            row.Children.Add(new TextBlock { Text = f.Place, FontSize = 11, Foreground = (Brush)FindResource("SecondaryText") });
            found.Items.Add(new ListBoxItem { Content = row, Tag = f });
        }
        // Selecting the first row lets Enter act at once without any arrow press.
        if (found.Items.Count > 0) found.SelectedIndex = 0;
        said.Text = shown.Count == 0 ? "찾는 기능이 없습니다"
                                     : "Enter로 열기 · ↑↓로 고르기 · Esc로 닫기";
    }

    /// <summary>
    /// Setting this raises TextChanged, which refreshes the hint and the list.
    /// </summary>
    internal string Query { get => query.Text; set => query.Text = value; }

    private void OnQueryKey(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down:
                if (found.Items.Count > 0)
                {
                    // The index is clamped, so Down on the last row stays there; Up at row 0
                    // likewise stays at 0.
                    found.SelectedIndex = Math.Min(found.SelectedIndex + 1, found.Items.Count - 1);
                    found.ScrollIntoView(found.SelectedItem);
                    e.Handled = true;
                }
                break;
            case Key.Up:
                if (found.Items.Count > 0)
                {
                    found.SelectedIndex = Math.Max(found.SelectedIndex - 1, 0);
                    found.ScrollIntoView(found.SelectedItem);
                    e.Handled = true;
                }
                break;
            case Key.Enter:
                // Enter is marked handled even when Take finds nothing to do.
                Take();
                e.Handled = true;
                break;
            case Key.Escape:
                Close();
                e.Handled = true;
                break;
        }
    }

    /// <summary>고른 기능을 하고, 창을 닫는다.</summary>
    private void Take()
    {
        // Returns when nothing is selected or the item's Tag is not a Feature.
        if (found.SelectedItem is not ListBoxItem { Tag: Feature feature }) return;
        Action? run = feature.Run;
        if (run is null)
        {
            // A feature without an action leaves the window open and replaces the key hints with
            // where that feature is found.
            said.Text = KoreanText.KeepAll($"'{feature.Title}'은(는) {feature.Place}에 있습니다.");
            return;
        }
        Close();
        // BeginInvoke defers the action until after this key or click handler returns, so it runs
        // once the finder has closed.
        Owner?.Dispatcher.BeginInvoke(run);   // 창을 닫은 뒤, 주인 창의 차례에서 연다
    }
}
