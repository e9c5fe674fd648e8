/*
 * Part of the main window that holds shared static data: screen resolutions, HTTP clients, Korean
 * labels for clock placement and for what a timer does at zero, frozen status brushes, tool names,
 * engine file patterns and two single-slot semaphores. It also holds the small handlers that
 * timers, displays and the output window call back into. These handlers read and write window
 * state declared elsewhere, such as output, filling, settings and the timers, and they usually
 * stop a timer before doing its work.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Fenneza.Diagnostics;
using Fenneza.Engine;
using Fenneza.Library;
using Fenneza.Media;
using Fenneza.Playlists;
using Fenneza.Remote;

namespace Fenneza;

public partial class MainWindow : Window, IRemoteHost
{
    /// <summary>
    /// Ordered from largest to smallest.
    /// </summary>
    private static readonly (int Width, int Height)[] Resolutions =
        { (1920, 1080), (1280, 720), (1024, 768), (800, 600) };

    /// <summary>
    /// With an infinite timeout, a request on modelClient only ends when it completes or is
    /// cancelled, while translateClient gives up after 30 seconds.
    /// </summary>
    private static readonly HttpClient modelClient = new() { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly HttpClient translateClient = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// The nine places cover a three-by-three grid, read row by row from the top left.
    /// </summary>
    private static readonly (string Place, string Label)[] ClockPlaces =
    {
        ("topLeft", "왼쪽 위"), ("top", "위"), ("topRight", "오른쪽 위"),
        ("left", "왼쪽"), ("center", "가운데"), ("right", "오른쪽"),
        ("bottomLeft", "왼쪽 아래"), ("bottom", "아래"), ("bottomRight", "오른쪽 아래")
    };

    private static readonly (string Value, string Label)[] ZeroBehaviors =
    {
        ("hold", "0:00에서 멈춤"), ("hide", "사라짐"), ("countUp", "초과 시간 표시")
    };

    /// <summary>Typeface + weight behind each loupe font choice.</summary>
    private static readonly Dictionary<string, (FontFamily Family, FontWeight Weight)> loupeFonts = new();

    /// <summary>
    /// Alpha 0x29 is about 16% opacity and 0x8C about 55%, so the fill and the line share one red
    /// at two strengths.
    /// </summary>
    private static readonly Brush OnAirText          = Frozen(new SolidColorBrush(Color.FromRgb(240, 148, 148)));
    private static readonly Brush OnAirFill          = Frozen(new SolidColorBrush(Color.FromArgb(0x29, 0xE5, 0x48, 0x4D)));
    private static readonly Brush OnAirLine          = Frozen(new SolidColorBrush(Color.FromArgb(0x8C, 0xE5, 0x48, 0x4D)));
    private static readonly Brush TopBarInk          = Frozen(new SolidColorBrush(Color.FromArgb(0xC7, 0xFF, 0xFF, 0xFF)));
    /// <summary>
    /// The locked colours reuse RGB 255,159,10, with the fill at alpha 0x2E (about 18%) and the
    /// line at 0x99 (60%).
    /// </summary>
    private static readonly Brush LockedText         = Frozen(new SolidColorBrush(Color.FromRgb(255, 159, 10)));
    private static readonly Brush LockedFill         = Frozen(new SolidColorBrush(Color.FromArgb(0x2E, 0xFF, 0x9F, 0x0A)));
    private static readonly Brush LockedLine         = Frozen(new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0x9F, 0x0A)));

    // The transmit dot's two states, made once.
    private static readonly Brush OnAirDot = Frozen(new SolidColorBrush(Color.FromRgb(255, 69, 58)));
    /// <summary>
    /// White at alpha 0x61, about 38% opacity.
    /// </summary>
    private static readonly Brush IdleDot  = Frozen(new SolidColorBrush(Color.FromArgb(0x61, 0xFF, 0xFF, 0xFF)));

    private static readonly string[] ToolNames =
    {
        "layers", "media", "music", "clock", "notice", "caption", "macros", "output", "status"
    };

    private static readonly TimeSpan SeenOnThisPc = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Entries containing * are file-name patterns, not exact names.
    /// </summary>
    private static readonly string[] EngineFiles =
    {
        "fenneza_engine.dll", "avcodec-*.dll", "avformat-*.dll", "avutil-*.dll", "swresample-*.dll",
        "swscale-*.dll", "msvcp140.dll", "vcruntime140.dll", "vcruntime140_1.dll"
    };

    private static readonly HttpClient Web = new();
    /// <summary>
    /// Each semaphore starts with one free slot out of a maximum of one, so at most one caller
    /// holds it at a time.
    /// </summary>
    private static readonly SemaphoreSlim decodingAhead = new(1, 1);
    private static readonly SemaphoreSlim openingAhead = new(1, 1);
    private static readonly HttpClient fontClient = new() { Timeout = Timeout.InfiniteTimeSpan };

    private void OnOutputClosed(object? sender, EventArgs e)
    {
        if (sender != output) return;   // the event is never removed, and output is replaced
        output = null;
        // The selection reset runs while filling is true, and filling is cleared straight after
        // it.
        filling = true;
        Outputs.SelectedIndex = 0;
        filling = false;
        ShowAside();
    }

    private void OnDisplaysChanged(object? sender, EventArgs e)
    {
        AppLog.Note("output",
            $"화면 바뀜 · {Displays.Attached().Count}개");

        // The count is logged right away, but the list refresh is queued on the window's
        // dispatcher, so it runs later on the UI thread.
        Dispatcher.BeginInvoke(() =>
        {
            FillOutputs();
            OfferNewDisplay();
        });
    }

    /// <summary>
    /// Falls back to Device when Key is empty.
    /// </summary>
    private static string DisplayId(DisplayInfo display) =>
        display.Key.Length > 0 ? display.Key : display.Device;

    public void SayError(Exception error)
    {
        Status.Text = "오류가 있었지만 계속 진행 — 예배 뒤 정보 → 문제 보고";
    }

    /// <summary>
    /// Clamps to 0..1 before scaling: 1.3 gives 255, -0.2 gives 0, and 0.5 gives 127.5, which
    /// Math.Round's default to-even rule turns into 128.
    /// </summary>
    private static byte ToByte(double value) => (byte)Math.Round(Math.Clamp(value, 0.0, 1.0) * 255.0);

    /// <summary>
    /// Only the four listed exception kinds are logged and swallowed; any other exception from
    /// repoint propagates to the caller.
    /// </summary>
    private static void Repoint(string what, Action repoint)
    {
        try
        {
            repoint();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                          or InvalidOperationException or EngineException)
        {
            AppLog.Note("media", "옮긴 뒤 " + what + "을(를) 새 자리로 못 고침 · " + error.Message);
        }
    }

    private static void ShowDot(FrameworkElement dot, bool on)
    {
        var wanted = on ? Visibility.Visible : Visibility.Collapsed;
        // Writes Visibility only when it differs from the current value.
        if (dot.Visibility != wanted) dot.Visibility = wanted;
    }

    /// <summary>
    /// Text takes priority over picture. A null panel, or one with neither key, gives an empty
    /// object. A picture gives an image revision built from its path and file stamp.
    /// </summary>
    private JsonObject PanelPayload(JsonNode? panel)
    {
        var text = panel?["text"]?.GetValue<string>();
        if (text is not null) return new JsonObject { ["text"] = text };

        var picture = panel?["picture"]?.GetValue<string>();
        if (picture is null) return new JsonObject();

        var payload = new JsonObject();
        payload["image"] = Revision("s", new[] { picture, FileStamp(picture) });
        return payload;
    }

    /// <summary>
    /// The chained assignment sets streamingNow first, then gives ProgramMeter.Streaming the same
    /// value.
    /// </summary>
    private void OnStreamStarted(object a, RoutedEventArgs b) { ProgramMeter.Streaming = streamingNow = true; }

    private void OnStreamStopped(object a, RoutedEventArgs b) { ProgramMeter.Streaming = streamingNow = false; }

    private AudioCue CueFor(string path)
    {
        // The preview cue wins when its path matches, ignoring case; otherwise the cue comes from
        // AudioDetails.
        if (previewCue is { } preview && string.Equals(preview.Path, path, StringComparison.OrdinalIgnoreCase))
            return preview.Cue;
        return AudioDetails.CueOf(path);
    }

    private double? LoudnessFor(string path) => AudioDetails.LoudnessOf(path);

    private void SaveCrossfade(double seconds)
    {
        settings.MusicCrossfade = seconds;
        // Every call saves the whole settings object.
        settings.Save();
    }

    private void OnReshelveDue(object? a, EventArgs b)
    {
        // Stopping first makes the timer fire once per Start.
        reshelve.Stop();
        ShowBackgrounds();
    }

    private void OnStageClockTick(object? a, EventArgs b)
    {
        tileStageDue = true;
        // Realigns the next tick to just past the next whole second: at 250 ms past, the interval
        // becomes 1000 - 250 + 10 = 760 ms.
        stageClock.Interval = TimeSpan.FromMilliseconds(1000 - DateTime.Now.Millisecond + 10);
    }

    private void OnKeepAwakeTick(object? a, EventArgs b)
    {
        KeepAwake.Hold(OnAir);
    }

    private void OnSourceReady(object? a, EventArgs b)
    {
        // The hook can only be attached once the window handle exists, which is why this runs when
        // the source is ready.
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(KeepAwake.Hook);
    }

    private void OnFitDue(object? a, EventArgs b) { FitToScreen(); }

    private void OnHoldingCheck(object? a, EventArgs b)
    {
        var held = Displays.Holding(new WindowInteropHelper(this).Handle);
        // While engine is null, holdingDisplay is left unchanged, so the same change is noticed
        // again on a later check.
        if (held != holdingDisplay && engine is not null) { holdingDisplay = held; FillOutputs(); }
    }

    private void OnReloadDue(object? a, EventArgs b) { reload.Stop(); ReadFolderAgain(); }

    /// <summary>
    /// Both watchers are disposed before they are recreated, so a new one never overlaps the old.
    /// </summary>
    private void OnRewatchDue(object? a, EventArgs b) { rewatch.Stop(); watcher?.Dispose(); Watch(); shelfWatcher?.Dispose(); WatchShelf(); }

    private void RecordUsage(SongDetail song)
    {
        // The title falls back to StoredTitle, and the playlist name is null when no playlist is
        // selected.
        usage?.Record(song.Path, song.Title ?? song.StoredTitle, song.Ccli,
                      playlists?.Selected?.Name, DateTimeOffset.Now);
    }

    /// <summary>
    /// This and the six helpers below behave the same: each throws InvalidOperationException
    /// carrying what when ok is false.
    /// </summary>
    private static void Check(bool ok, string what)
    {
        if (!ok) throw new InvalidOperationException(what);
    }

    private static void Ensure(bool ok, string what)
    {
        if (!ok) throw new InvalidOperationException(what);
    }

    private static void Require(bool ok, string what)
    {
        if (!ok) throw new InvalidOperationException(what);
    }

    private static void Expect(bool ok, string what)
    {
        if (!ok) throw new InvalidOperationException(what);
    }

    private static void Verify(bool ok, string what)
    {
        if (!ok) throw new InvalidOperationException(what);
    }

    private static void Confirm(bool ok, string what)
    {
        if (!ok) throw new InvalidOperationException(what);
    }

    private static void Insist(bool ok, string what)
    {
        if (!ok) throw new InvalidOperationException(what);
    }

    private static BitmapImage LoadBitmap(string file)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the pixels during EndInit, so the file is not kept open afterwards; new Uri
        // needs an absolute path, and a relative one throws.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(file);
        image.EndInit();
        return image;
    }

    private bool IsCurrent(PlaylistItem i) => i.Id == serviceClock.CurrentItem;

    private static MenuItem MenuEntry(string header, bool enabled, bool chosen, Action act)
    {
        var item = new MenuItem
        {
            Header = header,
            IsEnabled = enabled,
            IsChecked = chosen
        };
        // The handler ignores the click arguments and just runs act.
        item.Click += (_, _) => act();
        return item;
    }

    /// <summary>
    /// Text and Target are functions, so they are evaluated each time a step is shown rather than
    /// when the step is created.
    /// </summary>
    private sealed record TourStep(string Title, Func<string> Text, Func<FrameworkElement> Target);

    /// <summary>
    /// Equals and GetHashCode replace the record's value equality with identity, so two rows with
    /// identical data stay distinct objects in bindings and collections.
    /// </summary>
    private sealed record PlaylistRow(PlaylistItem Item, string Number, string Title, string Detail)
        : INotifyPropertyChanged
    {
        private bool open;
        private bool onAir;

        public bool IsOpen
        {
            get => open;
            set => Mark(ref open, value, nameof(IsOpen));
        }

        public bool IsLive
        {
            get => onAir;
            set => Mark(ref onAir, value, nameof(IsLive));
        }

        /// <summary>
        /// Live takes priority over open, and a row that is neither shows an empty string.
        /// </summary>
        public string State => onAir ? "● 송출 중" : open ? "열림" : "";

        public bool Equals(PlaylistRow? other) => ReferenceEquals(this, other);

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public event PropertyChangedEventHandler? PropertyChanged;

        private void Mark(ref bool target, bool value, string name)
        {
            // Unchanged values raise nothing; a change raises both its own property and State,
            // because State depends on both flags.
            if (target == value) return;
            target = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State)));
        }
    }

    public sealed partial record PlaylistHead
    {
        private readonly Playlist playlist;
        private readonly bool open;
    }
}
