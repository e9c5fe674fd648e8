using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Fenneza.Engine;
using Fenneza.Library;
using Fenneza.Text;

namespace Fenneza;

/// One slide in the new-song preview: a picture and the group the slide starts (null when it
/// starts none).
public sealed record PreviewSlide(string? Group, ImageSource Picture);

/// A small temp library on the side, asking the engine to draw a new song the same way the real
/// save will, so the user sees the slides before they are made. The temp library has no
/// starter packs. Only one call runs at a time.
public sealed class NewSongPreview : IDisposable
{
    private LibrarySettings place;
    private EngineSession engine;

    private readonly HashSet<string> noted = [];
    private readonly string folder;
    private readonly SemaphoreSlim one = new(1, 1);
    private SongLibrary? scratch;
    private volatile bool disposed;

    public NewSongPreview(LibrarySettings place, EngineSession engine)
    {
        this.place = place;
        this.engine = engine;
        // The process id must stay first and be followed by '-': SweepLeftovers reads the text
        // before the first '-' as the owning run's id.
        folder = Path.Combine(Path.GetTempPath(), $"Fenneza 새 곡 미리보기 {Environment.ProcessId}-{Guid.NewGuid():N}");
    }

    /// The one place the temp library lives — clean-up deletes only these folders, never by
    /// guessing which <code>Fenneza …</code> folders belong to this program.
    internal string Folder => folder;

    /// Clean-up for the folders a run left behind by being ended before its window could close.
    /// A run that has since died takes its folder with it; one that still lives keeps its folder,
    /// and with it whatever a window there is still drawing from. A folder with no run number in
    /// it is not one of these folders at all.
    public static void SweepLeftovers()
    {
        try
        {
            foreach (var other in Directory.EnumerateDirectories(Path.GetTempPath(), "Fenneza 새 곡 미리보기 *"))
            {
                var name = Path.GetFileName(other)["Fenneza 새 곡 미리보기 ".Length..];
                // A name whose first part is not a number was not made here, so it is never
                // deleted.
                if (!int.TryParse(name.Split('-')[0], out var runner)) continue;
                // Folders of this run are kept even when another window owns them; only those of a
                // run that no longer exists go.
                if (runner != Environment.ProcessId && !Running(runner)) Directory.Delete(other, true);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static bool Running(int id)
    {
        try { using var process = Process.GetProcessById(id); return !process.HasExited; }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException) { return false; }
        catch (System.ComponentModel.Win32Exception) { return true; }   // a live process this user may not inspect
    }

    /// 슬라이드마다 그림 하나 — 그룹이 시작되는 슬라이드에만 그 그룹 이름이 붙는다. 창이 이미
    /// 닫혔으면 빈 목록.
    public async Task<IReadOnlyList<PreviewSlide>> Make(NewSongRequest request)
    {
        await one.WaitAsync();
        var made = await Task.Run(() =>
        {
            try
            {
                // Checked only after taking the gate, so a window closed while waiting gets an
                // empty list and no folder is made.
                if (disposed) return null;
                Directory.CreateDirectory(folder);
                // Made once and reused by later calls; without starter packs the temp library
                // holds only the song being drawn.
                scratch ??= new SongLibrary(place with { Songs = folder, Starters = false });
                var path = scratch.NewSong(request);
                try
                {
                    var song = scratch.Song(path);
                    return song.Slides
                        .Select((slide, k) => (song.Groups[slide.Group].First == k ? song.Groups[slide.Group].Name : null,
                                               scratch.Scene(path, k).Item1))
                        .ToList();
                }
                finally
                {
                    // Runs even when reading or drawing fails, so the temp library never builds up
                    // old songs between calls.
                    scratch.Forget(path);
                    File.Delete(path);
                }
            }
            finally
            {
                // Release comes before the disposed check: CleanUp takes the gate with Wait(0), so
                // a window closed mid-run only gets its folder removed here once this run has let
                // go.
                one.Release();
                if (disposed) CleanUp();
            }
        });
        // The scenes come back from the worker thread, but the bitmaps are made here, after the
        // await, on the calling thread.
        return made is { } ? made.Select(m => new PreviewSlide(m.Item1, Draw(m.Item2))).ToList() : [];
    }

    private ImageSource Draw(JsonObject scene)
    {
        // 240 by 135 is 16:9; Pbgra32 is four bytes a pixel, and the engine is told the stride
        // rather than working it out.
        var bitmap = new WriteableBitmap(240, 135, 96, 96, PixelFormats.Pbgra32, null);
        // The back buffer may be written only while locked. The dirty rect must be added before
        // Unlock, and Freeze needs it unlocked.
        bitmap.Lock();
        try
        {
            engine.RenderStill(scene, bitmap.PixelWidth, bitmap.PixelHeight, bitmap.BackBuffer, bitmap.BackBufferStride);
            bitmap.AddDirtyRect(new Int32Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight));
        }
        finally { bitmap.Unlock(); }
        bitmap.Freeze();
        return bitmap;
    }

    /// The window owns this. A run still at work takes its folder with it when it finishes.
    public void Dispose()
    {
        disposed = true;
        CleanUp();
    }

    private void CleanUp()
    {
        // Never blocks. If a run holds the gate, this returns, and that run calls CleanUp itself
        // after releasing, because disposed is already set and volatile.
        if (!one.Wait(0)) return;   // a run still at work takes its folder with it when it finishes
        try
        {
            scratch?.Dispose();
            scratch = null;
            try { Directory.Delete(folder, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        finally { one.Release(); }
    }
}

/// The "create a new song" window. Nothing on it changes a song until "생성" presses;
/// the lyrics can be pasted, typed, or read from a saved 가사 파일 or text; the preview on the right
/// is drawn by the real engine, from a temp library.
public partial class NewSongWindow : Window
{
    private readonly IReadOnlyList<TemplateInfo> templates;
    private readonly DispatcherTimer previewSoon = new() { Interval = TimeSpan.FromMilliseconds(350) };
    private int previewAsked;
    /// What this Fenneza has already pasted or prefilled in — so coming back to a clipboard that
    /// hasn't changed doesn't keep replacing something that has been edited. The clipboard
    /// is the *system* clipboard, so this lives in memory while the program runs.
    private static string? usedClipboard;
    private bool prefilled;

    public NewSongRequest? Request { get; private set; }

    /// 미리보기를 그리는 곁 서재. 없으면 미리보기를 그리지 않는다.
    public NewSongPreview? Preview { get; init; }

    public NewSongWindow(IReadOnlyList<string> categories, IReadOnlyList<TemplateInfo> templates)
    {
        InitializeComponent();
        this.templates = templates;
        // With no categories yet, the list still offers the default.
        Category.ItemsSource = categories.Count > 0 ? categories : ["찬양"];
        Category.Text = "찬양";
        TemplateChoice.ItemsSource = new[] { TemplateInfo.DefaultChoice(templates) }.Concat(templates.Select(t => t.Name)).ToList();
        TemplateChoice.SelectedIndex = 0;
        PasteButton.IsEnabled = !string.IsNullOrWhiteSpace(ClipboardText());
        // Pick up what is on the clipboard only when the window is there and ready.
        Loaded += (_, _) =>
        {
            PrefillFromClipboard();
            Lyrics.Focus();
        };
        previewSoon.Tick += (_, _) => ShowPreview();
        Lyrics.TextChanged += (_, _) => PreviewSoon();
        Lines.SelectionChanged += (_, _) => PreviewSoon();
        SplitsLong.Click += (_, _) => PreviewSoon();
        TemplateChoice.SelectionChanged += (_, _) => PreviewSoon();
        Closed += (_, _) => previewSoon.Stop();
        Activated += (_, _) => PasteButton.IsEnabled = !string.IsNullOrWhiteSpace(ClipboardText());
    }

    private void PreviewSoon()
    {
        // Restarting means only a pause of 350 ms after the last change draws, not every
        // keystroke.
        previewSoon.Stop();
        previewSoon.Start();
    }

    /// Draws the slides again, on a side library so the window waits on nothing; a draw asked for
    /// later wins.
    private async void ShowPreview()
    {
        previewSoon.Stop();
        if (Preview is null) return;
        // Each draw takes a number; a result that comes back after a newer draw was asked for is
        // dropped.
        var asked = ++previewAsked;
        var title = SongTitle.Text.Trim();
        var request = Wanted(title.Length > 0 ? title : "미리보기");
        var pictures = await Preview.Make(request);
        if (asked != previewAsked) return;          // another draw has been asked since — leave it
        PreviewRows.Children.Clear();
        // With no sung line, the empty notice shows and no pictures do, even if the engine made
        // slides.
        var has = LyricLines.FirstSung(request.Lyrics) is not null;
        PreviewEmpty.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
        PreviewCount.Text = has ? $"{pictures.Count}장" : "";
        if (!has) return;
        var dim = (Brush)FindResource("SecondaryText");
        for (var k = 0; k < pictures.Count; k++)
        {
            var cell = new StackPanel { Margin = new Thickness(0, 0, 6, 10) };
            // 그룹이 바뀌는 슬라이드에는 그 이름이 붙는다 — 눈으로 보아 나뉜 곳이 옳은지 알 수 있게.
            if (pictures[k].Group is { } group)
                cell.Children.Add(new Border
                {
                    Child = new TextBlock { Text = group, FontSize = 11, FontWeight = FontWeights.SemiBold },
                    Background = (Brush)FindResource("PanelHover"),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(7, 1, 7, 1),
                    Margin = new Thickness(22, 0, 0, 4),
                    HorizontalAlignment = HorizontalAlignment.Left,
                });
            var row = new DockPanel();
            row.Children.Add(new TextBlock
            {
                Text = $"{k + 1}", Width = 16, FontSize = 10, TextAlignment = TextAlignment.Right,
                Foreground = dim, Margin = new Thickness(0, 2, 6, 0),
            });
            // A DockPanel's last child fills what is left, so the number sits left and the picture
            // takes the rest.
            DockPanel.SetDock(row.Children[0], Dock.Left);
            row.Children.Add(new Border
            {
                Child = new System.Windows.Controls.Image { Source = pictures[k].Picture, Stretch = Stretch.Uniform },
                CornerRadius = new CornerRadius(4),
                BorderBrush = (Brush)FindResource("Border"), BorderThickness = new Thickness(1), ClipToBounds = true,
            });
            cell.Children.Add(row);
            PreviewRows.Children.Add(cell);
        }
    }

    private NewSongRequest Wanted(string title)
    {
        return new NewSongRequest(
            Title: title,
            Lyrics: Lyrics.Text.Replace("\r\n", "\n"),
            Category: string.IsNullOrWhiteSpace(Category.Text) ? null : Category.Text.Trim(),
            Lines: Lines.SelectedIndex + 1,
            SplitsLong: SplitsLong.IsChecked == true,
            Font: "Pretendard-Bold",
            Template: TemplateChoice.SelectedIndex > 0 ? templates[TemplateChoice.SelectedIndex - 1].Id : null);
    }

    /// The clipboard's text, or null when there is none or another program holds the clipboard
    /// open (CannotOpenClipboard) — everything about the clipboard reads it here so the failure is
    /// one answer, not a crash under the dialog.
    private static string? ClipboardText()
    {
        try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
        catch (ExternalException) { return null; }
    }

    /// Prefills the lyrics (and the title, if none yet) from the clipboard, but only when what is
    /// there differs from what was last filled in — so coming back to a Fenneza already opened
    /// doesn't replace edited lyrics, while a different clipboard still always fills the box.
    private void PrefillFromClipboard()
    {
        if (Lyrics.Text.Length > 0 || ClipboardText() is not { } text
                                    || text == usedClipboard) return;
        // Fill in only clipboard text that is already a lyrics paste — a line or two of it would
        // otherwise grab title detection. A smaller paste still goes in with the paste button.
        if (text.Split('\n').Count(line => line.Trim().Length > 0) < 2 || !LyricsGuess.LooksLikeLyrics(text)) return;
        Adopt(text, suggestedTitle: null);
        prefilled = true;
        FromClipboard.Visibility = Visibility.Visible;
    }

    private void OnPaste(object sender, RoutedEventArgs e)
    {
        if (ClipboardText() is { } text) Adopt(text, suggestedTitle: null);
    }

    /// A saved 가사 파일 or text → the lyrics box, with the file's own name as the title when none
    /// is set.
    private async void OnTextFile(object sender, RoutedEventArgs e)
    {
        // With Word absent, null is appended and then dropped by OfType, leaving only the readable
        // extensions.
        var all = string.Join(";", LyricDocuments.Extensions.Append(WordText.Installed ? ".doc" : null).OfType<string>().Select(x => "*" + x));
        var choose = new Microsoft.Win32.OpenFileDialog
        {
            Title = "가사 파일",
            Filter = $"가사 파일|{all}|모든 파일|*.*",
        };
        if (choose.ShowDialog(this) != true) return;
        string? text;
        string? why;
        if (LyricDocuments.CanRead(choose.FileName)) (text, why) = LyricDocuments.Read(choose.FileName);
        else if (WordText.IsOldWord(choose.FileName) && WordText.Installed)
        {
            // A 97–2003 file is read through Word.
            var parts = await WordText.Read(new[] { choose.FileName });
            (text, why) = parts is { Count: 1 } ? (parts[0].Item2, parts[0].Item3) : (null, null);
        }
        else (text, why) = (null, LyricDocuments.WhyNot(choose.FileName));
        if (!string.IsNullOrWhiteSpace(text))
            Adopt(text, Path.GetFileNameWithoutExtension(choose.FileName).Normalize(System.Text.NormalizationForm.FormC));
        else MessageBox.Show(this, $"{Path.GetFileName(choose.FileName)}: {why ?? "글이 없음"}", "새 곡", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// Empties the lyrics box and takes back the one-use title it was filled with — so a song's
    /// own title isn't carried off next to an unrelated empty text.
    private void OnEmpty(object sender, RoutedEventArgs e)
    {
        Lyrics.Text = "";
        SongTitle.Text = "";
        prefilled = false;
        FromClipboard.Visibility = Visibility.Collapsed;
    }

    private void Adopt(string text, string? suggestedTitle)
    {
        // "\r\n" goes first so a Windows break doesn't turn into two breaks; then every break
        // becomes the platform's own.
        Lyrics.Text = text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", Environment.NewLine);
        if (SongTitle.Text.Trim().Length == 0)
            SongTitle.Text = string.IsNullOrEmpty(suggestedTitle) ? LyricLines.FirstSung(text) ?? "" : suggestedTitle;
    }

    /// 생성 — validates what is enough to make a book; everything else the engine and the save say.
    private void OnMake(object sender, RoutedEventArgs e)
    {
        var fromLyrics = LyricLines.FirstSung(Lyrics.Text.Replace("\r\n", "\n"));
        var title = SongTitle.Text.Trim();
        if (title.Length == 0)
        {
            if (fromLyrics is null)
            {
                Korean.SetText(Hint, "제목이나 가사를 넣으십시오. 제목만 넣으면 빈 슬라이드 한 장으로 만듭니다.");
                Hint.Foreground = (Brush)FindResource("Warning");
                SongTitle.Focus();
                return;
            }
            title = fromLyrics;
        }
        Request = Wanted(title);
        // Recorded only when a prefilled window is accepted, so a cancelled one does not stop the
        // next prefill.
        if (prefilled) usedClipboard = ClipboardText();
        DialogResult = true;
    }
}

/// Paints the program output with the engine, only when its picture has changed or a frame is
/// forced.
internal sealed class ProgramPainter : IOutputPainter
{
    private Engine.EngineSession engine;
    private PresentLag? lag;
    private ulong lastKey;
    private double drawnAt;

    public ProgramPainter(Engine.EngineSession engine, PresentLag? lag = null)
    {
        this.engine = engine;
        this.lag = lag;
    }

    public bool Wants(double nowMilliseconds, double frameInterval, bool forced)
    {
        var key = engine.PictureKey();
        // A key of 0 means the picture has none; only a forced frame or a new non-zero key counts
        // as drawn.
        var drew = forced || (key != 0 && key != lastKey);
        if (!drew && key != 0) return false;   // the picture has not changed
        // A picture with no key is drawn again, but no more often than 60 times a second.
        if (!drew && nowMilliseconds - drawnAt < 1000.0 / 60.0 - frameInterval / 2) return false;
        drawnAt = nowMilliseconds;
        // A keyless picture stores 0, so the next real key always counts as a change.
        lastKey = key;
        return true;
    }

    public void Paint(System.Windows.Media.Imaging.WriteableBitmap picture)
    {
        if (lag is null)
        {
            engine.Render(picture.PixelWidth, picture.PixelHeight, picture.BackBuffer, picture.BackBufferStride);
            return;
        }
        engine.Render(picture.PixelWidth, picture.PixelHeight, picture.BackBuffer, picture.BackBufferStride,
                      lag.Ahead);
        PresentTiming.Drawn(lag);
    }
}
