/*
 * Lists every catalog font as a bindable row and lets the user download or delete each one. Rows
 * stay in step with the shared downloads object through its Changed event. Refresh is the single
 * place that turns download state and the live() callback into a row's text, enablement and
 * preview family. OnAct reports each affected folder through the changed callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fenneza.Diagnostics;
using Fenneza.Fonts;
using Microsoft.Win32;
using Fenneza.Text;

namespace Fenneza;

/// <summary>찬양 글꼴을 받고 지우는 창. 받아 둔 글꼴은 그 글꼴로 미리 보인다.</summary>
public partial class FontWindow : Window
{
    private readonly FontDownloads downloads;
    private readonly Func<bool> live;
    private readonly Action<string, bool> changed;
    private readonly List<FontRow> rows;

    public FontWindow(FontDownloads downloads, Func<bool> live, Action<string, bool> changed)
    {
        this.downloads = downloads;
        this.live = live;
        this.changed = changed;

        InitializeComponent();

        rows = [.. FontCatalog.Entries.Select(entry => new FontRow(entry))];
        foreach (FontRow row in rows) Refresh(row);
        // The first choice is a catch-all label, followed by the label of every FontStyle value;
        // OnGroup treats that first label as no filter.
        Group.ItemsSource = new[] { "전체" }.Concat(Enum.GetValues<Fonts.FontStyle>().Select(FontCatalog.Label)).ToList();
        Group.SelectedIndex = 0;

        downloads.Changed += OnDownloadsChanged;
        // Unsubscribing on close stops the downloads object from refreshing rows of a window that
        // is gone.
        Closed += (_, _) => downloads.Changed -= OnDownloadsChanged;
    }

    private void OnDownloadsChanged(FontCatalogEntry entry)
    {
        // Refresh is queued on the window's dispatcher, so the row is updated on the UI thread
        // whichever thread raised the event.
        if (rows.FirstOrDefault(r => r.Entry.Id == entry.Id) is { } row)
            Dispatcher.BeginInvoke(() => Refresh(row));
    }

    private void OnGroup(object sender, SelectionChangedEventArgs e)
    {
        string? chosen = Group.SelectedItem as string;
        // Rows match when their Kind equals the chosen label, since both come from
        // FontCatalog.Label.
        Families.ItemsSource = chosen is null or "전체" ? rows : rows.Where(r => r.Kind == chosen).ToList();
    }

    private async void OnAct(object sender, RoutedEventArgs e)
    {
        // Clicks on a row that is still downloading are ignored, so this button starts no second
        // install while one runs.
        if ((sender as Button)?.Tag is not FontRow row || downloads.StateOf(row.Entry).Item1 == FontDownloads.State.Downloading)
            return;
        if (downloads.IsInstalled(row.Entry))
        {
            // A non-null result from Remove is the path passed to changed with false; a null
            // result is neither reported nor logged.
            if (downloads.Remove(row.Entry, live()) is { } fell)
            {
                changed(fell, false);
                AppLog.Note("fonts", $"지움 · {row.Entry.Id}");
            }
        }
        else
        {
            Task<string?> install = downloads.Install(row.Entry, live);
            // Refresh before awaiting, so the row shows its busy state while the task runs.
            Refresh(row);
            // Only a null result is treated as success; any other result is not reported here, and
            // the final Refresh shows whatever state downloads then holds.
            if (await install is null)
            {
                changed(downloads.DirectoryOf(row.Entry), true);
                AppLog.Note("fonts", $"받음 · {row.Entry.Id}");
            }
        }
        Refresh(row);
    }

    private void Refresh(FontRow row)
    {
        (FontDownloads.State work, string message) = downloads.StateOf(row.Entry);
        bool installed = work == FontDownloads.State.Installed;
        bool idle = live();
        row.Busy = work == FontDownloads.State.Downloading;
        row.Action = row.Busy ? "받는 중…" : installed ? "이 글꼴 지우기" : "받기";
        // An installed font can't be acted on while live() returns true, matching the hint below;
        // a busy row can't be acted on at all.
        row.CanAct = !row.Busy && !(installed && idle);
        row.Hint = installed ? (idle ? "송출 중에는 지울 수 없습니다" : "이 글꼴을 쓴 곡은 지우면 기본 글꼴로 보입니다") : null;
        row.Message = work == FontDownloads.State.Failed ? KoreanText.KeepAll(message) : null;
        row.Sample = installed ? FamilyIn(downloads.DirectoryOf(row.Entry)) : null;
        row.Changed();
    }

    /// <summary>받아 둔 폴더에서 첫 글꼴 가족을 가져온다.</summary>
    private static FontFamily? FamilyIn(string folder)
    {
        try
        {
            // The trailing separator makes the URI name the folder itself, so the fonts inside it
            // are enumerated.
            Uri uri = new(Path.GetFullPath(folder) + Path.DirectorySeparatorChar);
            return System.Windows.Media.Fonts.GetFontFamilies(uri).FirstOrDefault();
        }
        catch (Exception ex) when (ex is IOException or UriFormatException or ArgumentException or UnauthorizedAccessException) { return null; }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}

/// <summary>글꼴 하나의 화면용 자리. 미리 보기 글꼴은 <see cref="Sample"/>에 담는다.</summary>
public sealed class FontRow : System.ComponentModel.INotifyPropertyChanged
{
    public FontRow(FontCatalogEntry entry)
    {
        Entry = entry;
        Action = "받기";
        CanAct = true;
    }

    public FontCatalogEntry Entry { get; }
    public string Name => Entry.Name;
    public string Kind => FontCatalog.Label(Entry.Style);
    public string Size => Entry.Megabytes.ToString("0.0") + " MB";
    public string Action { get; set; }
    public bool CanAct { get; set; }
    public bool Busy { get; set; }
    public string? Hint { get; set; }
    public string? Message { get; set; }
    public Visibility MessageShown => string.IsNullOrEmpty(Message) ? Visibility.Collapsed : Visibility.Visible;
    public FontFamily? Sample { get; set; }
    public Visibility SampleShown => Sample is null ? Visibility.Collapsed : Visibility.Visible;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// The member name is ignored: an empty property name tells WPF bindings that every property
    /// changed, so MessageShown and SampleShown update too.
    /// </summary>
    public void Changed([System.Runtime.CompilerServices.CallerMemberName] string? _ = null)
        => PropertyChanged?.Invoke(this, new(string.Empty));
}
