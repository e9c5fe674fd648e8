using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Fenneza.Library;
using Fenneza.Media;
using Fenneza.Text;

namespace Fenneza;

/// <summary>What the start hands on to: the output lists, the media bin and its watcher, the
/// licence shown, and the slides that carry a sound.</summary>
public partial class MainWindow
{
    /// <summary>The three output lists from the monitors attached now (the operator's own left out).
    /// A running output keeps its monitor, listed as missing while it is unplugged so the output waits
    /// for it; an output not running comes back on the monitor it was last given.</summary>
    private void FillOutputs()
    {
        var holding = Displays.Holding(new WindowInteropHelper(this).Handle);
        var others = Displays.Attached().Where(d => d.Device != holding).ToList();
        filling = true;
        var audience = Fill(Outputs, "회중 화면 끔", "창으로 보기", output, settings.OutputKey ?? settings.Output);
        var stage = Fill(StageOutputs, "스테이지 끔", "창으로 보기", stageOutput, settings.StageOutputKey ?? settings.StageOutput);
        var broadcast = Fill(BroadcastOutputs, "방송 자막 끔", "창으로 보기", broadcastOutput, settings.BroadcastOutputKey ?? settings.BroadcastOutput);
        filling = false;
        if (audience is not null) UseOutput(audience);
        if (stage is not null) UseStage(stage);
        if (broadcast is not null) UseBroadcast(broadcast);

        // The choice to act on: the one the running output is on, or the saved monitor; none when nothing is to change.
        OutputChoice? Fill(ComboBox list, string none, string window, IOutput? running, string? saved)
        {
            var choices = OutputChoices(none, window, others);
            OutputChoice? want = null;
            if (running is { Display: null }) want = choices[^1];
            else if (running?.Display is { } on)
            {
                want = choices.FirstOrDefault(c => SameMonitor(c.Display, on));
                if (want is null) choices.Insert(1, want = new OutputChoice(on.Label, on, false, true));
            }
            else if (saved is not null)
                want = choices.FirstOrDefault(c => c.Display is { } d && (d.Key == saved || d.Device == saved));
            list.ItemsSource = choices;
            list.SelectedItem = want ?? choices[0];
            return want;
        }
    }

    /// <summary>Draws the files of the shelf chosen — from the media folder and the linked files and
    /// folders, as the source chosen allows — narrowed to the media list and the search, in the order chosen.</summary>
    private void ShowBackgrounds()
    {
        shelf = BinShelves.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true)?.Tag as string ?? "배경";
        if (shelf is "공유" or "콘텐츠") return;
        bool music = shelf == "음악";

        var list = MediaLists.Find(mediaList);
        List<string> files;
        if (list is not null) files = list.Paths.Where(p => File.Exists(p) && ShelvesFor(p).Contains(shelf)).ToList();
        else
        {
            var read = new List<string>();
            if (mediaSource is null or StoreOnly) read.AddRange(FilesIn(ShelfFolder, SearchOption.TopDirectoryOnly));
            if (mediaSource is null)
            {
                read.AddRange(settings.LinkedMediaFiles.Where(File.Exists));
                foreach (var folder in settings.LinkedMediaFolders) read.AddRange(FilesIn(folder, SearchOption.AllDirectories));
            }
            else if (mediaSource != StoreOnly) read.AddRange(FilesIn(mediaSource, SearchOption.AllDirectories));
            files = Links.Shown(read.Where(p => ShelvesFor(p).Contains(shelf)).Distinct(StringComparer.OrdinalIgnoreCase)).ToList();
            files = shelfOrdered = SortedMedia(files);
        }
        ShowMediaSort();
        var search = MediaSearch.Text.Trim();
        var target = music ? tracks : backgrounds;
        target.Clear();
        foreach (var path in files)
        {
            var name = MediaNames.NameOf(path);
            if (search.Length > 0 && !name.Contains(search, StringComparison.CurrentCultureIgnoreCase)) continue;
            target.Add(new MediaTile(path, MediaStore.KindOf(path) == MediaStore.Kind.Clip) { Name = name });
        }
        MarkBackground();
        MarkTracks();

        static IEnumerable<string> FilesIn(string folder, SearchOption depth)
        {
            try { return Directory.Exists(folder) ? Directory.GetFiles(folder, "*", depth) : []; }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return []; }
        }
    }

    /// <summary>Watches the media folder, so a file added, removed or renamed outside shows in the bin.</summary>
    private void WatchShelf()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Root);
            shelfWatcher = MediaWatcher(AppPaths.Root);
            shelfWatcher.Error += (_, _) => Dispatcher.BeginInvoke(() => { rewatch.Stop(); rewatch.Start(); });
            shelfWatcher.EnableRaisingEvents = true;
        }
        catch (Exception fault) when (fault is IOException or ArgumentException or UnauthorizedAccessException)
        {
            // A media folder that cannot be watched still shows what it holds.
        }
    }

    /// <summary>A watcher over a media folder that re-reads the bin when a file in it comes, goes or is renamed.</summary>
    private FileSystemWatcher MediaWatcher(string folder)
    {
        var watcher = new FileSystemWatcher(folder)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName,
        };
        FileSystemEventHandler changed = (_, _) => Dispatcher.BeginInvoke(() => { reshelve.Stop(); reshelve.Start(); });
        watcher.Created += changed;
        watcher.Deleted += changed;
        watcher.Renamed += (s, e) => changed(s, e);
        return watcher;
    }

    /// <summary>Marks the track the music card is playing.</summary>
    private void MarkTracks()
    {
        var playing = Music.CurrentPath;
        foreach (var tile in tracks) tile.IsOn = string.Equals(tile.Path, playing, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The licence as it stands: the top bar's button, and the status tab's summary and advice.</summary>
    private void ShowLicense()
    {
        LicensePanel.Children.Clear();
        var summary = license?.Summary() ?? "라이선스를 읽지 못했습니다";
        LicenseButton.Content = license is { State.Watermark: false } ? "라이선스" : "활성화";
        LicenseButton.ToolTip = summary;
        LicensePanel.Children.Add(new TextBlock { Text = KoreanText.KeepAll(summary), TextWrapping = TextWrapping.Wrap });
        if (license?.Advice() is { } advice)
            LicensePanel.Children.Add(new TextBlock { Text = KoreanText.KeepAll(advice), TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("SecondaryText") });
        var open = new Button { Content = "라이선스…", HorizontalAlignment = HorizontalAlignment.Left };
        open.Click += OnLicense;
        LicensePanel.Children.Add(open);
    }

    /// <summary>Asks the activation server when the trial began; an earlier start redraws the licence and the watermark.</summary>
    private async void SyncTrial()
    {
        if (license is null || !await license.SyncTrial()) return;
        ShowLicense();
        if (live is not null)
        {
            live.Watermark = license.State.Watermark;
            Send();
        }
    }

    /// <summary>A slide that carries a sound or a music cue went on the air: the music follows the cue,
    /// and the slide's sound plays.</summary>
    private void OnSlideArrived(SlideInfo slide)
    {
        switch (slide.MusicAction)
        {
            case "duck": Music.SetDucked(true); break;
            case "unduck": Music.SetDucked(false); break;
            case "fadeOut": Music.FadeOutAll(); break;
            case "next": Music.Next(); break;
        }
        if (slide.Audio is { Length: > 0 } sound) Music.PlayNow(sound);
    }
}
