using System.Windows;
using Fenneza.Library;
using Fenneza.Text;

namespace Fenneza;

/// <summary>One window for the words of many slides at once — chords or a translation.
/// One text box per slide that has text, under its group's name and its lyrics; saving writes every slide.
/// </summary>
public partial class SlideTextsWindow : Window
{
    private readonly List<Row> rows;

    /// <summary>field: "chords" for the slides' chords, "translation" for their translations.</summary>
    public SlideTextsWindow(string title, SongDetail song, string field)
    {
        InitializeComponent();
        var label = field == "chords" ? "코드" : "번역";
        Title = $"{label} 입력";
        Heading.Text = $"{label} — {title}";
        rows = song.Slides
            .Where(s => !string.IsNullOrWhiteSpace(s.Text))
            .Select(s => new Row(s.Id, song.Groups[s.Group].Name,
                KoreanText.KeepAll(s.Text.Trim()), field == "chords" ? s.Chords ?? "" : s.Translation ?? ""))
            .ToList();
        hidden = song.Slides
            .Where(s => string.IsNullOrWhiteSpace(s.Text) && (field == "chords" ? s.Chords : s.Translation) != null)
            .ToDictionary(s => s.Id, s => field == "chords" ? s.Chords! : s.Translation!);
        Rows.ItemsSource = rows;
    }

    /// <summary>Slide id → what to write there: the edited rows plus the hidden ones kept as
    /// loaded.
    /// </summary>
    public IReadOnlyDictionary<string, string> Texts =>
        rows.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First().Text.Replace("\r\n", "\n"))
            .Concat(hidden).ToDictionary(p => p.Key, p => p.Value);

    private void OnSave(object sender, RoutedEventArgs e) => DialogResult = true;

    /// <summary>The slides passed without text, remembered verbatim for the save.</summary>
    private readonly Dictionary<string, string> hidden;

    public sealed class Row(string id, string part, string words, string text)
    {
        public string Id { get; } = id;
        public string Part { get; } = part;
        public string Words { get; } = words;
        /// <summary>Each slide's own text — chords or the translation.</summary>
        public string Text { get; set; } = text;
    }
}
