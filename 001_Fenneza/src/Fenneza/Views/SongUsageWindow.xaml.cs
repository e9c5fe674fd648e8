using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Fenneza.Library;

namespace Fenneza;

/// <summary>
/// 보기 → “곡 사용 기록” — 어떤 곡을 몇 번 불렀는지 되돌아보는 자리.
///
/// 사용 기록(Library.SongUsage)을 곡 이름별로 세거나, 예배 날짜별로 늘어놓거나,
/// 그 기간에 부르지 않은 곡을 모아 보인다.
/// </summary>
public partial class SongUsageWindow : Window
{
    private readonly SongUsage usage;
    private readonly SongLibrary library;
    private readonly Action<string> open;
    private bool ready;

    public SongUsageWindow(SongUsage usage, SongLibrary library, Action<string> open)
    {
        InitializeComponent();
        this.usage = usage; this.library = library; this.open = open;
        // Set only after InitializeComponent, because the XAML's initial check state or selection
        // can raise OnChanged before usage and library are assigned.
        ready = true;
        Refresh();
    }

    // 고른 기간의 시작 — 기간이 없으면(전체) null.
    private DateTimeOffset? Since
    {
        get
        {
            var item = Period.SelectedItem as ComboBoxItem;
            // Tag holds the number of days as text. No Tag, or 0 or less, means no lower bound.
            if (item?.Tag is string raw && int.Parse(raw) is int days and > 0)
                return DateTimeOffset.Now.AddDays(-days);   // "30": 지금부터 30일, "90": 지난 3개월
            return null;                                    // 전체
        }
    }

    // 파일 이름에 실을 기간.
    private string PeriodName => (Period.SelectedItem as ComboBoxItem)?.Content as string ?? "전체";

    // 기간과 보기 — 목록을 다시 만든다.
    private void OnChanged(object sender, RoutedEventArgs e) { if (ready) Refresh(); }

    // 많이 부른 곡: 기간의 곡별 횟수 · 날짜별: 예배마다의 곡(날짜 표제) · 쉬는 곡: 기간 안에 부르지 않은 곡.
    private void Refresh()
    {
        var since = Since;
        var rows = new List<Row>();

        if (MostSung.IsChecked == true)
            rows.AddRange(usage.Counts(since).Select(count => new Row(
                count.Title,
                $"{count.Times}번 · 마지막 {count.Last.ToLocalTime():M월 d일}",
                count.Path)));
        else if (ByDay.IsChecked == true)
            foreach (var (Day, Uses) in usage.Days(since))
            {
                rows.Add(new Row(Day.ToString("yyyy년 M월 d일 (ddd)",
                    new System.Globalization.CultureInfo("ko-KR")), "", Heading: true));
                // Only these rows carry a Use, so only they can be removed from the context menu.
                rows.AddRange(Uses.Select(use => new Row(use.Title, use.Playlist ?? "", use.Path, use)));
            }
        else
        {
            // 한 번도 쓰이지 않았거나 그 기간 전에만 쓰인 곡 — 가장 최근에 쓰인 곡이 앞에, 기록 없는 곡은 끝에 온다.
            var start = since ?? DateTimeOffset.MinValue;
            // With no usage at all the list stays empty, and the "no records yet" heading below
            // takes its place rather than every song in the library.
            if (usage.Uses.Count > 0)
                rows.AddRange(library.Songs("").Songs
                    .Where(song => song.Category != "성경" && !song.ImageDeck)
                    .Select(song => (Song: song, Last: usage.LastUsed(song.Path)))
                    .Where(x => x.Last is null || x.Last < start)
                    .OrderByDescending(x => x.Last ?? DateTimeOffset.MinValue)
                    .Select(x => new Row(x.Song.Title,
                        x.Last is { } last ? $"마지막 {last.ToLocalTime():M월 d일}" : "기록 없음", x.Song.Path)));
        }

        if (rows.Count == 0)
            rows.Add(new Row(Resting.IsChecked == true && usage.Uses.Count == 0
                ? "아직 기록이 없습니다. 예배를 몇 번 드리면 여기에 쌓입니다."
                : "이 기간에 기록이 없습니다", "", Heading: true));

        Rows.ItemsSource = rows;
        ExportButton.IsEnabled = usage.Uses.Count > 0;  // 셀 것이 없으면 내보낼 것도 없다.
        RemoveItem.IsEnabled = false;   // 메뉴가 열릴 때 다시 정한다.
        // Removing before adding keeps exactly one handler, although Refresh runs on every change.
        Rows.ContextMenu.Opened -= OnMenuOpened;
        Rows.ContextMenu.Opened += OnMenuOpened;
    }

    // 메뉴가 열릴 때 — 날짜 표제 위에서는 “기록 내어 주기”를 누를 수 없게.
    private void OnMenuOpened(object sender, RoutedEventArgs e)
        => RemoveItem.IsEnabled = Rows.SelectedItem is Row { Use: not null };

    // 두 번 누르면, 그 곡을 본창에 받고 창을 닫는다.
    private void OnOpen(object sender, MouseButtonEventArgs e)
    {
        if (Rows.SelectedItem is Row { Path: { } path }) { open(path); Close(); }
    }

    // 우클릭 → 기록 내어 주기: 그 사용 기록만 지운다.
    private void OnRemove(object sender, RoutedEventArgs e)
    {
        if (Rows.SelectedItem is Row { Use: { } use }) { usage.Remove(use); Refresh(); }
    }

    // 내보내기 — 고른 기간의 기록을 CSV로. 엑셀에서도 읽히도록 UTF-8 BOM.
    private void OnExport(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"곡 사용 기록 ({PeriodName}).csv",
            Filter = "CSV|*.csv",
        };
        if (dialog.ShowDialog(this) != true) return;
        // UTF8Encoding(true) writes the byte-order mark.
        try { File.WriteAllText(dialog.FileName, usage.Csv(Since), new System.Text.UTF8Encoding(true)); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, exception.Message, "저장하지 못했습니다", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // 목록의 한 줄 — 표제(날짜)는 굵고 흐린 글씨로.
    private sealed record Row(string Title, string Detail, string? Path = null, SongUse? Use = null, bool Heading = false)
    {
        public FontWeight Weight => Heading ? FontWeights.SemiBold : FontWeights.Normal;
        public Brush? Ink => Heading ? (Brush)Application.Current.FindResource("SecondaryText") : null;
        public string? Hint => Path is not null ? "두 번 누르면 곡을 엽니다" : null;
    }
}
