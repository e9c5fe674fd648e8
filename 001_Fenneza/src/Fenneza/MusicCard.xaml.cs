/*
 * A WPF control that displays and drives a MusicPlayer. Once a player is open, a 150 ms timer
 * polls its state. Show redraws the track name, times, slider, marker buttons and queue from that
 * state, and raises Changed when the track or play flag moves. Button, slider and public-method
 * commands go through Send, which records engine errors for the note line and schedules a quick 40
 * ms refresh. Ready, serialized by a semaphore, opens a player for the chosen output off the UI
 * thread, swaps it in when the output changed, raises Replaced, and carries the old queue, ducking
 * and position across.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Fenneza.Diagnostics;
using Fenneza.Engine;
using Fenneza.Media;
using Fenneza.Text;

namespace Fenneza;

/// <summary>
/// 음악 플레이어 카드.
///
/// <para>재생기의 상태를 주기적으로 읽어 지금 곡, 남은 시간, 마커 버튼,
/// 대기열을 그리고, 버튼과 슬라이더의 명령을 재생기에 보낸다.</para>
///
/// <para>상태의 권한은 재생기에 있고 이 카드는 드러내기만 한다. 출력 장치가
/// 바뀌면 재생기를 새로 열고, 옛 재생기의 대기열과 재생 위치를 옮긴 뒤
/// <see cref="Replaced"/>로 알린다.</para>
/// </summary>
public partial class MusicCard : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Raised from Show whenever the current path or the playing flag differs from the previously
    /// shown state, including after a player swap resets the shown state.
    /// </summary>
    public event System.Action? Changed;

    /// <summary>사용자가 크로스페이드 길이(초)를 골랐을 때.</summary>
    public event System.Action<double>? CrossfadeChosen;

    /// <summary>
    /// 재생기를 새로 열어 바꾼 일(옛 재생기, 새 재생기). 옛 재생기에 이벤트를
    /// 붙여 둔 쪽이 새 재생기로 옮길 수 있게 한다.
    /// </summary>
    public event Action<MusicPlayer, MusicPlayer>? Replaced;

    /// <summary>재생기를 여는 일은 한 번에 하나씩만 한다.</summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>마지막으로 그린 상태.</summary>
    private MusicState shown = MusicState.Empty;

    /// <summary>
    /// Bound to the queue list in the constructor; Show clears and refills it only when the queue,
    /// current index or playing flag changes.
    /// </summary>
    private readonly ObservableCollection<QueueRow> rows = [];

    /// <summary>재생기 상태를 읽는 주기.</summary>
    private readonly DispatcherTimer poll = new()
    {
        Interval = TimeSpan.FromMilliseconds(150)
    };

    /// <summary>명령을 보낸 직후 한 번 더 읽는 시계.</summary>
    private readonly DispatcherTimer soon = new()
    {
        Interval = TimeSpan.FromMilliseconds(40)
    };

    /// <summary>
    /// Null until the first successful Ready and again after Close; Send and Refresh do nothing
    /// while it is null.
    /// </summary>
    private MusicPlayer? player;
    /// <summary>
    /// output is the device wanted, as mapped by OutputFor; openedOn is the device the current
    /// player was opened on, and Ready keeps reopening until the two match.
    /// </summary>
    private string? output;
    private string? openedOn;
    /// <summary>
    /// These cached settings are applied by Open to every newly opened player, so they survive a
    /// device change.
    /// </summary>
    private double volume = 0.8;
    private double fade = 2;
    private double crossfade;
    private string repeat = "off";
    private string? problem;
    /// <summary>
    /// Time of the last accepted queue removal; OnRemove ignores clicks within 500 ms of it.
    /// </summary>
    private DateTime lastRemoved;
    /// <summary>
    /// Set by Close; stops Ready's loop and makes it dispose a player that finishes opening
    /// afterwards.
    /// </summary>
    private bool closed;
    /// <summary>
    /// True while the slider thumb is dragged; Show then leaves the slider alone and OnPosition
    /// sends nothing, with one seek sent at drag end.
    /// </summary>
    private bool dragging;
    // 화면에 값을 채우는 동안 생기는 변화를 재생기로 도로 보내지 않게 막는 빗장.
    private bool filling = true;

    /// <summary>목표 라우드니스(LUFS). 새로 연 재생기에도 건다.</summary>
    private double? loudnessTarget;

    /// <summary>마커 버튼을 그린 곡의 경로.</summary>
    private string? markersFor;

    /// <summary>곡의 큐 정보를 찾는 손.</summary>
    public Func<string, AudioCue?> CueOf { get; set; } = _ => null;

    /// <summary>곡의 측정된 라우드니스를 찾는 손.</summary>
    public Func<string, double?> LoudnessOf { get; set; } = _ => null;

    public MusicCard()
    {
        InitializeComponent();
        Queue.ItemsSource = rows;
        RepeatChoice.ItemsSource = MusicPlayer.RepeatModes.Select(m => m.Title).ToList();
        RepeatChoice.SelectedIndex = 0;
        ((RadioButton)Crossfades.Children[0]).IsChecked = true;

        poll.Tick += (_, _) => Refresh();
        soon.Tick += (_, _) =>
        {
            soon.Stop();
            Refresh();
        };
        // filling starts true so selecting the first repeat mode and checking the first crossfade
        // button above are not sent back as commands.
        filling = false;
    }

    /// <param name="sound">설정의 소리 출력 장치. "" "default" "off".</param>
    /// <param name="crossfade">크로스페이드 길이(초). 설정에서 읽는다.</param>
    public void Setup(string sound, double crossfade)
    {
        // Stores the device only; nothing is opened until a command calls Ready.
        output = OutputFor(sound);
        this.crossfade = crossfade;
        filling = true;
        // Checks the radio button whose Tag parses to the given length, falling back to the first;
        // filling keeps the resulting check from being treated as a user choice.
        var buttons = Crossfades.Children.OfType<RadioButton>().ToList();
        (buttons.FirstOrDefault(c => double.Parse((string)c.Tag) == crossfade)
            ?? buttons[0]).IsChecked = true;
        filling = false;
        ShowNote();
    }

    /// <summary>
    /// These read the last shown state, so they can lag the player by up to one poll interval.
    /// </summary>
    public string? CurrentPath => shown.CurrentPath;
    public bool Playing => shown.Playing;
    public double Seconds => shown.Position;

    /// <summary>이 곡 하나로 바로 튼다.</summary>
    public async void PlayNow(string path)
    {
        // A null result means the player could not be opened or the card is closed, and the
        // request is dropped.
        var music = await Ready();
        if (music is not null)
        {
            Send(() => music.Play(new[] { path }, 0, true));
        }
    }

    /// <summary>대기열에 곡을 더한다.</summary>
    public async void Enqueue(string path)
    {
        var music = await Ready();
        if (music is not null)
        {
            Send(() => music.Enqueue(path));
        }
    }

    /// <summary>목표 라우드니스를 기억하고 재생기에 건다.</summary>
    public void SetLoudnessTarget(double? lufs)
    {
        // Kept so Open applies it to players opened later; Send is a no-op when no player exists
        // yet.
        loudnessTarget = lufs;
        Send(p => p.SetLoudnessTarget(lufs));
    }

    /// <summary>측정이 끝난 곡의 라우드니스를 재생기에 알린다.</summary>
    public void LoudnessMeasured(string path, double lufs)
    {
        Send(p => p.SetTrackLoudness(path, lufs));
    }

    /// <summary>곡의 큐가 바뀌면 재생기에 알리고 마커 버튼을 다시 그리게 한다.</summary>
    public void CueChanged(string path, AudioCue? cue) { Send(p => p.SetCue(path, cue)); markersFor = null; }

    /// <summary>곡을 지정한 자리부터 듣는다. 지금 곡이면 큐를 다시 걸고 자리만 옮긴다.</summary>
    public async void Listen(string path, double at)
    {
        var music = await Ready();
        if (music is null) return;
        Send(() =>
        {
            // Compares against the last shown state, not a fresh read from the player.
            if (shown.CurrentPath == path)
            {
                // 큐를 먼저 건 뒤에 자리를 옮긴다.
                music.SetCue(path, CueOf(path));
                music.Seek(at);
                // Play(false) is called only when the last shown state was not playing.
                if (!shown.Playing) music.Play(false);
            }
            else
            {
                music.Play(new[] { path }, 0, false);
                music.Seek(at);
            }
        });
    }

    /// <summary>그 곡을 틀고 있으면 지금 자리, 아니면 null.</summary>
    public double? PositionIn(string path)
        => shown.Playing && shown.CurrentPath == path ? shown.Position : null;

    private void ShowMarkers(MusicState now)
    {
        // The release button is re-evaluated on every Show, unlike the marker buttons below.
        var show = now.Vamping ? Visibility.Visible : Visibility.Collapsed;
        if (ReleaseButton.Visibility != show) ReleaseButton.Visibility = show;
        var path = now.CurrentPath ?? "";
        // A missing track is cached as "", so a stream of empty states does not rebuild the
        // buttons each poll.
        if (path == markersFor) return;
        markersFor = path;

        MarkerButtons.Children.Clear();
        var markers = (now.CurrentPath is { } current ? CueOf(current)?.SortedMarkers : null) ?? [];
        foreach (var marker in markers)
        {
            // Copied per iteration so each button's handler jumps to its own marker time.
            var at = marker.Time;
            var b = new System.Windows.Controls.Button
            {
                Content = marker.Name,
                Padding = new System.Windows.Thickness(8, 3, 8, 3),
                Margin = new System.Windows.Thickness(0, 2, 4, 0),
                FontSize = 11,
                ToolTip = AudioCue.Clock(at) + "로 — 소리를 잠깐 줄였다가",
            };
            b.Click += (_, _) => Send(p => p.Jump(at));
            MarkerButtons.Children.Add(b);
        }
        // The marker row collapses when the current track has no cue or no markers.
        MarkerButtons.Visibility = MarkerButtons.Children.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>마커 버튼의 이름들.</summary>
    internal IReadOnlyList<string> MarkerNames
        => [.. MarkerButtons.Children.OfType<System.Windows.Controls.Button>()
            .Select(b => b.Content as string ?? "")];

    /// <summary>반복 구간을 푼다.</summary>
    private void OnReleaseVamp(object sender, RoutedEventArgs e)
        => Send(p => p.ReleaseVamp());

    /// <summary>
    /// 소리를 다른 출력 장치로 다시 연다(설정에서 장치를 바꿨을 때).
    /// 적어 둔 문제는 치운다.
    /// </summary>
    public async void UseOutput(string sound)
    {
        // Both "" and "default" map to null, so switching between them changes nothing.
        var wanted = OutputFor(sound);
        if (wanted == output) return;
        output = wanted;
        problem = null;
        ShowNote();
        // 실제로 다시 여는 일은 Ready가 한다.
        if (player is null) return;
        await Ready();
    }

    /// <summary>소리 줄이기를 켜고 끈다.</summary>
    public void ToggleDuck() => Send(p => p.Duck(!shown.Ducked));
    /// <summary>재생기를 열어 돌려준다.</summary>
    public Task<MusicPlayer?> ForStream() => Ready();

    /// <summary>소리 줄이기를 켜거나 끈다.</summary>
    public void SetDucked(bool on) => Send(p => p.Duck(on));

    /// <summary>대기열의 다음 곡으로.</summary>
    public void Next() => Send(p => p.Next());

    /// <summary>재생을 멈춘다.</summary>
    public void Stop() => Send(p => p.Stop());

    public void FadeOutAll() => Send(p => p.FadeOutAll());

    public void Close()
    {
        // Set before disposing so an in-flight Ready sees it after its Open returns.
        closed = true;
        poll.Stop();
        soon.Stop();
        player?.Dispose();
        player = null;
    }

    // "off"는 소리 없는 출력, 빈 값과 "default"는 기본 출력 장치.
    private static string? OutputFor(string sound) => sound switch
    {
        "off" => "offline",
        "" or "default" or null => null,
        _ => sound,
    };

    /// <summary>
    /// 출력 장치에 맞는 재생기를 연다. 장치가 바뀌었으면 새로 열고
    /// 옛 재생기의 대기열과 재생 상태를 옮긴다.
    /// </summary>
    private async Task<MusicPlayer?> Ready()
    {
        // Only one open runs at a time; a second caller waits and then usually finds the player
        // already matching.
        await gate.WaitAsync();
        try
        {
            MusicState? carrying = null;
            // Loops because UseOutput can change output while Open is awaited. For example,
            // switching A to B and then to C mid-open installs B, sees C pending, then opens C.
            while (!closed)
            {
                if (player is not null && openedOn == output) return player;

                var on = output;
                var made = await Open(on);
                if (closed) { made?.Dispose(); return null; }
                // Failed open keeps whatever player exists, possibly still on the old device, or
                // null.
                if (made is null) return player;

                // The state is captured once from the first replaced player, so later passes still
                // carry the original queue rather than the intermediate player's empty one.
                if (player is not null && carrying is null)
                {
                    Refresh();
                    carrying = shown;
                }

                var old = player;
                player = made;
                openedOn = on;
                poll.Start();
                // Raised before the old player is disposed so subscribers can move their handlers
                // across.
                if (old is not null) Replaced?.Invoke(old, made);
                old?.Dispose();
                // Resetting shown to Empty makes the next Show treat everything as changed: queue
                // rows rebuild and Changed fires.
                if (old is not null) Show(MusicState.Empty);

                // Carries only a non-empty queue and only once no newer device is pending;
                // otherwise carrying waits for the next pass.
                if (carrying is { Queue.Count: > 0 } was && openedOn == output)
                {
                    Send(() => Carry(made, was));
                    carrying = null;
                }
            }
            return null;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>옛 재생기의 대기열·소리 줄이기·재생 위치를 새 재생기로 옮긴다.</summary>
    private static void Carry(MusicPlayer music, MusicState was)
    {
        // Restores the queue at the old current index, using 0 when there was none.
        music.Queue(was.Queue, was.Current ?? 0);
        if (was.Ducked) music.Duck(true);
        // Resumes when the track was playing or had progressed; it plays, seeks, then pauses again
        // if it had been paused, so a paused track keeps its place.
        if (was.Playing || was.Position > 0)
        {
            music.Play(true);
            music.Seek(was.Position);
            if (!was.Playing) music.Pause(false);
        }
    }

    private async Task<MusicPlayer?> Open(string? on)
    {
        MusicPlayer? made = null;
        try
        {
            // 장치를 여는 일은 화면 스레드를 막지 않게 따로 돌린다.
            made = await Task.Run(() => new MusicPlayer(on));
            // These lambdas read the card's properties at call time, so replacing CueOf or
            // LoudnessOf later still reaches this player.
            made.CueOf = path => CueOf(path);
            made.LoudnessOf = path => LoudnessOf(path);
            made.SetLoudnessTarget(loudnessTarget);
            made.SetVolume(volume);
            made.SetFade(fade);
            made.SetCrossfade(crossfade);
            made.SetRepeat(repeat);
            problem = null;
            return made;
        }
        catch (Exception exception) when (exception is EngineException
            or DllNotFoundException
            or EntryPointNotFoundException
            or BadImageFormatException)
        {
            made?.Dispose();
            problem = "소리 장치를 열지 못했습니다: " + exception.Message;
            ShowNote();
            return null;
        }
    }

    private void Send(Action<MusicPlayer> command)
    {
        // Captures the player at call time, so the command targets the player that existed when it
        // was issued.
        var music = player;
        if (music is not null) Send(() => command(music));
    }

    private void Send(Action command)
    {
        // Commands issued before any player exists are dropped.
        if (player is null) return;
        try
        {
            // Success clears any earlier problem; an EngineException becomes the note text instead
            // of propagating.
            command();
            problem = null;
        }
        catch (EngineException exception) { problem = exception.Message; }
        ShowNote();
        // Stop then Start restarts the 40 ms interval, so a burst of commands yields one refresh
        // 40 ms after the last.
        soon.Stop();
        soon.Start();
    }

    private void Refresh()
    {
        if (player is null) return;
        // Read or parse failures leave the previous state shown; the next poll tries again.
        try { Show(player.State()); }
        catch (Exception exception) when (exception is EngineException or
            System.Text.Json.JsonException or ArgumentException or FormatException
            or InvalidOperationException) { }
    }

    private void Show(MusicState now)
    {
        var before = shown;
        shown = now;
        var name = now.CurrentPath is { } p ? Path.GetFileNameWithoutExtension(p) : null;

        // The control body is disabled whenever the queue is empty.
        Body.IsEnabled = now.Queue.Count > 0;
        NowPlaying.Text = name ?? "재생 중인 음악 없음";
        NowPlaying.Foreground = Themed(name is null ? "SecondaryText" : "Text");
        Glyph.Text = now.Playing ? "\uE767" : "\uE8D6";
        Glyph.Foreground = Themed(now.Playing ? "Accent" : "SecondaryText");
        PlayButton.Content = now.Playing ? "\uE769" : "\uE768";

        DuckButton.IsChecked = now.Ducked;
        ShowMarkers(now);
        // Clock floors to whole seconds, e.g. 75.6 s remaining shows "-1:15"; both times stay
        // blank when there is no track or no known duration.
        Remaining.Text = name is null || now.Duration <= 0 ? "" : "-" + Clock(now.Remaining);
        Remaining.Foreground = now.Ending ? EndingBrush : Themed("SecondaryText");
        Remaining.FontWeight = now.Ending ? FontWeights.Bold : FontWeights.Normal;
        Elapsed.Text = name is null || now.Duration <= 0 ? "" : Clock(now.Position);
        Position.IsEnabled = now.Duration > 0;

        if (!dragging)
        {
            filling = true;
            // A maximum of at least 1 keeps the slider range valid when the duration is zero or
            // unknown.
            Position.Maximum = Math.Max(now.Duration, 1);
            Position.Value = Math.Clamp(now.Position, 0, Position.Maximum);
            filling = false;
        }

        // Compares against the previous state so the queue list is not rebuilt on every 150 ms
        // poll.
        if (!now.Queue.SequenceEqual(before.Queue) || now.Current != before.Current
            || now.Playing != before.Playing)
        {
            rows.Clear();
            for (var i = 0; i < now.Queue.Count; i++)
            {
                rows.Add(new QueueRow(i, now.Queue[i], i == now.Current, now.Playing));
            }
            QueueTitle.Text = $"대기열 {now.Queue.Count}곡";
        }

        if (now.CurrentPath != before.CurrentPath || now.Playing != before.Playing)
        {
            Changed?.Invoke();
        }
        if (now.Failed != before.Failed || now.DeviceMissing != before.DeviceMissing
            || now.OutputLost != before.OutputLost) ShowNote();

        // Logs only transitions of the lost flag or the reopen count, not every poll.
        if (now.OutputLost != before.OutputLost || now.OutputReopened != before.OutputReopened)
        {
            AppLog.Note("sound", now.OutputLost
                ? "소리 출력 장치가 끊김 · 다시 여는 중"
                : $"소리 출력을 다시 엶 · {now.OutputReopened}번째");
        }
    }

    /// <summary>재생기의 문제나 출력 상태를 안내 줄에 적는다.</summary>
    private void ShowNote()
    {
        // The first non-null message wins, in this order: command or open problem, lost output,
        // unplayable file, missing device, sound switched off.
        var text = problem
            ?? (shown.OutputLost ? "소리 출력 장치가 끊겼습니다 — 다시 연결되면 저절로 이어서 나옵니다(HDMI 화면·오디오 장치를 확인)" : null)
            ?? (shown.Failed is { } bad ? "재생할 수 없는 파일: " + Path.GetFileName(bad) : null)
            ?? (shown.DeviceMissing ? "선택한 출력 장치를 찾을 수 없어 기본 출력으로 재생합니다" : null)
            ?? (output == "offline" ? "소리 끔 — 설정 → 소리 출력에서 바꾸기" : null);
        Note.Text = KoreanText.KeepAll(text);
        Note.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private static readonly Brush EndingBrush = Frozen(Color.FromRgb(245, 165, 36));

    private static Brush Frozen(Color color)
    {
        // Frozen so the shared static brush can be used without thread affinity and without change
        // tracking.
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private Brush Themed(string key) => (Brush)FindResource(key);

    public static string Clock(double seconds)
    {
        // Negative input shows as zero, and hours appear only from one hour up: 3725 s gives
        // "1:02:05" and 75.9 s gives "1:15".
        var span = TimeSpan.FromSeconds(Math.Max(Math.Floor(seconds), 0));
        return span.TotalHours >= 1
            ? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}"
            : $"{span.Minutes}:{span.Seconds:00}";
    }

    private void OnPosition(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Changes made by Show happen under filling and drags are sent at drag end, so only direct
        // clicks or keys on the slider seek immediately.
        if (!filling && !dragging)
        {
            Send(p => p.Seek(e.NewValue));
        }
    }

    private void OnPositionDragStarted(object sender, DragStartedEventArgs e) => dragging = true;

    private void OnPositionDragCompleted(object sender, DragCompletedEventArgs e)
    {
        dragging = false;
        // A thumb press with no horizontal movement sends no seek.
        if (e.HorizontalChange != 0) Send(p => p.Seek(Position.Value));
    }

    private void OnPrevious(object sender, RoutedEventArgs e) => Send(p => p.Previous());
    private void OnToggle(object sender, RoutedEventArgs e) => Send(p => p.Toggle());
    private void OnNext(object sender, RoutedEventArgs e) => Send(p => p.Next());
    private void OnStop(object sender, RoutedEventArgs e) => Send(p => p.Stop());
    private void OnDuck(object sender, RoutedEventArgs e) => Send(p => p.Duck(DuckButton.IsChecked == true));
    private void OnFadeOutAll(object sender, RoutedEventArgs e) => FadeOutAll();
    private void OnClearQueue(object sender, RoutedEventArgs e) => Send(p => p.ClearQueue());

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: QueueRow } element) return;
        if (element.DataContext is not QueueRow row
            || DateTime.UtcNow - lastRemoved < TimeSpan.FromMilliseconds(500)) return;
        // The row must still match the shown queue at its index, so a stale row from before a
        // queue change cannot remove a different track.
        if (row.Index < shown.Queue.Count && shown.Queue[row.Index] == row.Path)
        {
            lastRemoved = DateTime.UtcNow;
            Send(p => p.Remove(row.Index));
        }
    }

    private void OnVolume(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        volume = e.NewValue;
        // The text element may not exist yet when the slider raises this during
        // InitializeComponent.
        if (VolumeText is not null) VolumeText.Text = $"{Math.Round(volume * 100)}%";
        if (!filling) Send(p => p.SetVolume(volume));
    }

    private void OnFade(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        fade = e.NewValue;
        // Zero gets a special label; other values show one decimal place followed by a seconds
        // unit.
        if (FadeText is not null) FadeText.Text = fade == 0 ? "컷" : $"{fade:0.0}초";
        if (!filling) Send(p => p.SetFade(fade));
    }

    private void OnCrossfade(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton { Tag: string tag }) return;
        // The Tag holds the length in seconds; CrossfadeChosen is raised only for user changes,
        // not while filling.
        crossfade = double.Parse(tag);
        if (!filling)
        {
            Send(p => p.SetCrossfade(crossfade));
            CrossfadeChosen?.Invoke(crossfade);
        }
    }

    private void OnRepeat(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (RepeatChoice.SelectedIndex < 0) return;
        // The index maps into the same RepeatModes list used to fill the choices in the
        // constructor; a cleared selection (-1) is ignored above.
        repeat = MusicPlayer.RepeatModes[RepeatChoice.SelectedIndex].Id;
        if (!filling) Send(p => p.SetRepeat(repeat));
    }
}
