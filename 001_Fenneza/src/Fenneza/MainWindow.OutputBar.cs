/*
 * This MainWindow part runs the output controls. A one-second timer refreshes the output bar, the
 * layers, the status card and the tool dots. ShowOutputBar turns the live outputs into a label and
 * rebuilds the bar only when that label or a six-flag role signature changes. Role buttons and the
 * output menu turn outputs on or off by setting SelectedItem on the Outputs, StageOutputs and
 * BroadcastOutputs combos, where the first item means off, so those combos' own change handling
 * does the switching. RefusedByLock guards the actions that change the picture, and pane sizes and
 * the right-panel tab are kept in settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Fenneza.Diagnostics;
using Fenneza.Live;
using Fenneza.Library;
using Fenneza.Media;
using Fenneza.Remote;

namespace Fenneza;

public partial class MainWindow : Window, IRemoteHost
{
    /// <summary>Open (or focus) the audience multiview wall. It shows each tile in real time, closes with this window.</summary>
    private MultiviewWindow OpenMultiview()
    {
        // A second call only brings the existing wall forward and returns it, so there is never
        // more than one multiview.
        if (multiview != null) { multiview.Activate(); return multiview; }
        // Each opening gets fresh 960×540 pictures, and both are marked dirty so they are filled
        // before they are first shown.
        multiviewStage = Picture(960, 540);
        multiviewBroadcast = Picture(960, 540);
        stageDirty = broadcastDirty = true;
        // The stage clock runs while the wall is open; the Closed handler stops it only if no
        // stage output still needs it.
        stageClock.Start();
        // The board callback copies the tile list into settings and saves it, so the layout is
        // back the next time the wall opens.
        multiview = new MultiviewWindow(new MultiviewLayout(settings.MultiviewTiles), MultiviewFeedOf,
            board =>
            {
                settings.MultiviewTiles = [.. board.Tiles];
                settings.Save();
            })
        { Owner = this };
        // Dropping the references here makes the next OpenMultiview build a new window and new
        // pictures.
        multiview.Closed += (_, _) =>
        {
            multiview = null;
            multiviewStage = multiviewBroadcast = null;
            if (stageOutput == null) stageClock.Stop();
        };
        multiview.Show();
        return multiview;
    }

    /// <summary>"화면 공유": open a normal window the presenter can share with a video-conference app — no display choice, no fullscreen.</summary>
    private OutputWindow ToggleShareScreen()
    {
        // Acts as a toggle: when a share window is already open it is closed and that same window
        // is returned.
        var open = shareScreen;
        if (open != null) { open.Close(); return open; }
        var window = new OutputWindow(null, program, "화면 공유", false);
        // The sender check stops an older window that closes late from clearing the field that now
        // holds a newer one.
        window.Closed += (sender, _) => { if (sender == shareScreen) shareScreen = null; };
        shareScreen = window;
        window.Show();
        return window;
    }

    /// <summary>Freeze a brush and hand it back.</summary>
    private static Brush Frozen(SolidColorBrush brush)
    {
        // A frozen brush cannot change and can be shared freely, including across threads.
        brush.Freeze();
        return brush;
    }

    /// <summary>1 Hz: the output buttons and the right-panel scope.</summary>
    private void StartOutputBar()
    {
        // The startup order is layers, tabs, saved pane sizes, then grid zoom, and all of it runs
        // before the first tick.
        StartLayers();
        StartToolTabs();
        ApplyPaneSizes();
        StartGridZoom();
        // A one-shot timer: the tick stops it first, so ShowBackgrounds runs once for each start
        // of the timer.
        mediaSearchTimer.Tick += (_, _) =>
        {
            mediaSearchTimer.Stop();
            ShowBackgrounds();
        };
        // Also one-shot: it writes the grid zoom to settings once after the timer fires, not on
        // every slider step.
        zoomSave.Tick += (_, _) =>
        {
            zoomSave.Stop();
            settings.GridCellWidth = GridZoom.Value;
            settings.Save();
        };
        // Each tick refreshes the bar, the layers, the status card and the dots. Each of these
        // returns early or does little when nothing has changed.
        outputBar.Tick += (_, _) =>
        {
            ShowOutputBar();
            ShowLayers();
            ShowStatusCard();
            ShowToolDots();
        };
        outputBar.Start();
    }

    /// <summary>The one control for what is being sent.</summary>
    private void ShowOutputBar()
    {
        void Dot(Ellipse dot, bool on) => dot.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // The order of the list is fixed (congregation, stage, broadcast, YouTube), so the joined
        // label stays the same from tick to tick.
        List<string> active = [];
        if (output != null) active.Add("회중");
        if (stageOutput != null) active.Add("스테이지");
        if (broadcastOutput != null) active.Add("방송");
        if (YouTubeButton.IsChecked == true) active.Add("유튜브");
        EndTourForService();
        // The arms are checked in order. With none active the label is "송출 시작"; with only 회중 it is
        // "송출 중"; with two or more they are joined, e.g. "회중 + 방송"; a single other output gives
        // e.g. "스테이지만".
        string shown = active.Count switch
        {
            0 => "송출 시작",
            _ when active is ["회중"] => "송출 중",
            > 1 => string.Join(" + ", active),
            _ => active[0] + "만"
        };
        // Six booleans are concatenated, e.g. "TrueFalseFalseFalseFalseTrue". This catches changes
        // the label misses, such as the share window or the remote, which are not in the active
        // list.
        string roles = $"{output != null}{stageOutput != null}{broadcastOutput != null}{YouTubeButton.IsChecked == true}{shareScreen != null}{settings.RemoteOn}";
        if (shown == outputBarShown && roles == rolesShown) return;   // rebuild only on a change
        outputBarShown = shown;
        rolesShown = roles;
        // When idle the button reads "송출", while outputBarShown keeps "송출 시작". OnOutputBar
        // compares against that stored value.
        OutputBarText.Text = active.Count == 0 ? "송출" : shown;
        OutputBarButton.ToolTip = active.Count == 0
            ? "회중 화면 · 스테이지 · 방송을 켜고 끕니다"
            : shown + " — 눌러서 화면 고르기 · 전부 중지";
        var hot = active.Count > 0;
        OutputBarText.Foreground = OutputBarGlyph.Foreground = hot ? OnAirText : TopBarInk;
        OutputBarDot.Visibility = hot ? Visibility.Visible : Visibility.Collapsed;

        // The per-service checklist: the dot is lit for each output that is on; the tooltip names where it goes.
        Dot(RoleOutputDot, output != null);
        Dot(RoleStageDot, stageOutput != null);
        Dot(RoleBroadcastDot, broadcastOutput != null);
        Dot(RoleYouTubeDot, YouTubeButton.IsChecked == true);
        Dot(RoleShareDot, shareScreen != null);
        Dot(RoleRemoteDot, settings.RemoteOn);
        RoleOutput.ToolTip = RoleTip("회중 화면", Outputs);
        RoleStage.ToolTip = RoleTip("스테이지", StageOutputs);
        RoleBroadcast.ToolTip = RoleTip("방송 자막", BroadcastOutputs);
        RoleYouTube.ToolTip = YouTubeButton.IsChecked == true ? "유튜브 라이브: 송출 중 — 눌러서 끄기" : "유튜브 라이브: 꺼짐 — 눌러서 켜기";
        RoleShare.ToolTip = shareScreen != null ? "공유용 창: 열림 — 눌러서 닫기" : "공유용 창(화상 회의): 회중 화면을 보통 창으로 — Zoom·Meet·Teams에서 이 창을 공유";
        // The PIN appears in the tooltip only while the remote is on.
        RoleRemote.ToolTip = settings.RemoteOn ? "휴대폰 리모컨: 켜짐 · PIN " + settings.RemotePin + " — 눌러서 끄기" : "휴대폰 리모컨: 꺼짐 — 눌러서 켜기";
        ShowLock();
    }

    /// <summary>A role button's tooltip: the window it is open on, or off.</summary>
    private static string RoleTip(string title, ComboBox list)
        => list.SelectedIndex > 0 && list.SelectedItem is OutputChoice choice
            ? title + ": " + choice.Label + " — 눌러서 끄기"
            : title + ": 꺼짐 — 눌러서 켜기";

    /// <summary>A row of the service checklist, clicked. 회중·스테이지 and 방송 toggle that output (which may
    /// mean picking the window first); 유튜브 opens its settings when it is off; 공유용 창 and 휴대폰 리모컨
    /// are their own toggles. Nothing here is hidden — a tester should be able to find every output.</summary>
    private void OnRoleButton(object sender, RoutedEventArgs e)
    {
        // Only Buttons whose Tag is a string are handled; any other sender is ignored.
        if (sender is not Button { Tag: string role }) return;
        // The share window and the phone remote bypass the lock. Every other role is refused while
        // the output lock is on.
        if (role is not ("share" or "remote") && RefusedByLock()) return;       // क्यो: toggling an output changes the picture — all but the two opens
        switch (role)
        {
            case "youtube":
                // The state before the toggle is kept because the checkbox changes synchronously
                // here. If YouTube was off, is still off and a note exists, the note is shown and
                // the output tool opens.
                var was = YouTubeButton.IsChecked == true;              // routed by hand — the tick runs one second later
                OnYouTube(YouTubeButton, new RoutedEventArgs());
                if (!was && YouTubeButton.IsChecked != true && YouTubeNote.Text.Length > 0)
                {
                    Status.Text = "유튜브: " + YouTubeNote.Text;
                    ShowTool("output");
                }
                break;
            case "share":
                ToggleShareScreen();
                break;
            case "remote":
                settings.RemoteOn = !settings.RemoteOn;
                // A PIN is made only the first time and then kept across later off/on toggles.
                settings.RemotePin ??= RemoteAccess.NewPin();
                settings.Save();
                ApplyControl();
                // If the remote should be on but ApplyControl left no control, the flag is turned
                // back off and saved, so settings never claim a listener that isn't running.
                if (settings.RemoteOn && control == null)
                {
                    settings.RemoteOn = false;                          // क्यो: nothing to flip — the listener could not start
                    settings.Save();
                    break;
                }
                Status.Text = settings.RemoteOn
                    ? "휴대폰 리모컨 켬 · PIN " + settings.RemotePin + " — 주소와 연결된 기기는 설정 → 휴대폰 리모컨"
                    : "휴대폰 리모컨 끔";
                break;
            default:
                (ComboBox list, string label) = role switch
                {
                    "stage" => (StageOutputs, "스테이지"),
                    "broadcast" => (BroadcastOutputs, "방송 자막"),
                    _ => (Outputs, "회중 화면"),
                };
                // A combo with no items cannot be switched, so nothing happens.
                var choices = (list.ItemsSource as IEnumerable<OutputChoice>)?.ToList() ?? [];
                if (choices.Count == 0) break;
                // If the output is on (any item past the first), choosing the first item turns it
                // off.
                if (list.SelectedIndex > 0) { list.SelectedItem = choices[0]; break; }       // 끄기
                // Candidates skip the off item, displays marked Missing, and displays another role
                // already holds according to TakenBy.
                var open = choices.Skip(1).Where(c => !c.Missing && TakenBy(c.Display, role) == null).ToList();
                var yours = open.Where(c => !c.Window).ToList();                             // क्यो: an open window of our own is not a display to send to
                // With exactly one free display, e.g. a single projector, it is chosen directly
                // and no menu is shown.
                if (yours.Count == 1) { list.SelectedItem = yours[0]; break; }
                var pick = new ContextMenu { PlacementTarget = (Button)sender, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
                // If the congregation role has no free display, the menu first explains why. When
                // the screen is mirrored it offers to switch to extend.
                if (yours.Count == 0 && role == "output")
                {
                    var mirrored = Displays.Mirrored();
                    pick.Items.Add(new MenuItem
                    {
                        Header = mirrored ? "프로젝터가 이 화면을 복제하는 중입니다" : "연결된 다른 화면이 없습니다",
                        IsEnabled = false,
                    });
                    if (mirrored)
                    {
                        var extend = new MenuItem { Header = "확장으로 바꾸기 (따로 쓰기)" };
                        extend.Click += (_, _) => OnExtend(extend, new RoutedEventArgs());
                        pick.Items.Add(extend);
                    }
                    else
                    {
                        pick.Items.Add(new MenuItem { Header = "프로젝터를 연결한 뒤 Windows 키+P → 확장", IsEnabled = false });
                    }
                    pick.Items.Add(new Separator());
                }
                // After a disabled header, every open choice is listed, including our own windows
                // that were left out of the one-display shortcut.
                pick.Items.Add(new MenuItem { Header = label + " — 어디에 띄울까요?", IsEnabled = false });
                foreach (var choice in open)
                {
                    var item = new MenuItem { Header = choice.Label };
                    // The click only sets the combo's selection, so the switch goes through the
                    // same path as picking it in the combo.
                    item.Click += (_, _) => list.SelectedItem = choice;
                    pick.Items.Add(item);
                }                                                                           // क्यो: no item pre-checked — the combo still shows 끄기
                pick.IsOpen = true;
                break;
        }
        // The bar is refreshed at once instead of waiting up to a second for the next tick.
        ShowOutputBar();
    }

    /// <summary>Height = width × 9/16, so the main screen keeps 16:9 whatever the columns do.</summary>
    private void OnScreenFrameSized(object sender, SizeChangedEventArgs e)
    {
        // Only width changes are handled. FitScreenFrame sets the height, so reacting to height
        // changes would run again on its own output.
        if (sender is FrameworkElement frame && e.WidthChanged) FitScreenFrame(frame);
    }

    private void FitScreenFrame(FrameworkElement frame)
    {
        // For example, an 800-wide frame asks for 450. In a 1000-high window the cap is 250, so
        // 250 is used.
        var height = Math.Round(frame.ActualWidth * 9 / 16);
        if (ActualHeight > 0) height = Math.Min(height, Math.Round(ActualHeight * 0.25));    // never crowd out the bins
        // The height is written only when it differs by more than half a pixel or is still NaN
        // (auto). This keeps layout from re-running for nothing.
        if (Math.Abs(frame.Height - height) > 0.5 || double.IsNaN(frame.Height)) frame.Height = height;
    }

    private void OnOutputLock(object sender, RoutedEventArgs e)
    {
        // Without a live session there is no lock to toggle.
        if (live == null) return;
        live.ToggleOutputLock();
        Status.Text = live.IsOutputLocked
            ? "송출 잠김 — 화면을 바꾸는 조작을 막습니다 (편집·저장·음악은 그대로)"
            : "송출 잠금을 풀었습니다";
        AppLog.Note("output", live.IsOutputLocked ? "송출 잠김" : "송출 잠금 풀림");
        ShowLock();
    }

    /// <summary>Called when a handler is refused because the lock is on — every mutating entry point funnels here.</summary>
    private void OnLockRefused()
    {
        // For example, refusals at 0 s, 1 s and 2.5 s show the message at 0 s and 2.5 s only.
        if (DateTime.UtcNow - lockSaid < TimeSpan.FromSeconds(2)) return;    // say it at most once every two seconds
        lockSaid = DateTime.UtcNow;
        Status.Text = "송출 잠김 — 화면은 그대로입니다 · 풀려면 위 막대의 '송출 잠김'을 누릅니다";
    }

    private bool RefusedByLock()
    {
        // With no live session the lock counts as off.
        if (live?.IsOutputLocked != true) return false;
        OnLockRefused();
        return true;
    }

    private void OnOutputBar(object sender, RoutedEventArgs e)
    {
        // A new menu is built on each click, so its checks match the current state.
        var menu = new ContextMenu { PlacementTarget = OutputBarButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        void Role(string name, string tag, ComboBox list)
        {
            // Every choice, the off item included, becomes a checkable entry, checked when it is
            // the combo's current selection.
            foreach (var choice in (list.ItemsSource as IEnumerable<OutputChoice>)?.ToList() ?? [])
            {
                var item = new MenuItem { Header = name + " → " + choice.Label, IsCheckable = true, IsChecked = Equals(list.SelectedItem, choice), StaysOpenOnClick = false };
                item.Click += (_, _) =>
                {
                    list.SelectedItem = choice;    // route through OnOutputChanged(s) so normalize + live-apply runs
                };
                menu.Items.Add(item);
            }
        }
        Role("회중 화면", "output", Outputs);
        Role("스테이지 모니터", "stage", StageOutputs);
        Role("방송 자막", "broadcast", BroadcastOutputs);

        menu.Items.Add(new Separator());

        // NDI shows as checked when the engine reports an NDI sender, and is disabled while there
        // is no engine.
        var ndi = new MenuItem { Header = "NDI로 보내기", IsChecked = engine?.Ndi() != null, IsEnabled = engine != null };
        ndi.Click += (_, _) => OnNdi(NdiButton, new RoutedEventArgs());
        menu.Items.Add(ndi);
        var youTube = new MenuItem { Header = "유튜브 라이브", IsChecked = YouTubeButton.IsChecked == true, IsEnabled = engine != null };
        youTube.Click += (_, _) => OnYouTube(YouTubeButton, new RoutedEventArgs());   // routed by hand — the CheckBox toggle runs 1 s later
        menu.Items.Add(youTube);

        menu.Items.Add(new Separator());
        var check = new MenuItem { Header = "예배 전 점검…" };
        check.Click += (_, _) => OnServiceCheck(ServiceCheckButton, e);
        menu.Items.Add(check);
        var multi = new MenuItem { Header = "멀티뷰 창", IsChecked = multiview != null };
        // The same entry opens the multiview or closes it, depending on whether it is open.
        multi.Click += (_, _) => { if (multiview == null) OnOpenMultiview(MultiviewButton, e); else multiview.Close(); };
        menu.Items.Add(multi);
        var sharing = new MenuItem
        {
            Header = "공유용 창 (화상 회의)",
            IsChecked = shareScreen != null,
            ToolTip = "회중 화면을 보통 창으로 — Zoom·Meet·Teams에서 이 창을 공유하세요",
        };
        sharing.Click += (_, _) => ToggleShareScreen();
        menu.Items.Add(sharing);

        // This local shadows the live field. It is true unless the label from the last rebuild is
        // the idle "송출 시작", so it reflects that rebuild and not a fresh scan.
        var live = outputBarShown is { } s && s != "송출 시작";
        menu.Items.Add(new Separator());
        var stop = new MenuItem { Header = "전부 중지", IsEnabled = live };
        stop.Click += (_, _) => StopAllOutputs();
        menu.Items.Add(stop);
        menu.IsOpen = true;
    }

    /// <summary>Walk the service before it starts: the room, the outputs, the player, the plan and its cues.</summary>
    private ServiceCheckWindow OpenServiceCheck()
    {
        // The scope text is built once when the window opens. Later playlist changes appear only
        // in the input that each run collects.
        string plan = playlists?.Selected is { } selected
            ? $"플레이리스트 '{selected.Name}' — 항목 {selected.Items.Count}개"
            : "플레이리스트가 선택되지 않았습니다";
        var window = new ServiceCheckWindow(
            run: () =>
            {
                // The input is gathered on the UI thread at every run. The playlist gets a new
                // item list, so the background check does not iterate the live one.
                var input = new ServiceCheckInput(
                    Displays: Displays.Attached().Count,
                    OutputOn: output != null,
                    MediaRoot: AppPaths.Root,
                    LinkedFolders: [.. settings.LinkedMediaFolders],
                    Playlist: playlists?.Selected is { } p ? new Playlists.Playlist { Name = p.Name, Items = [.. p.Items] } : null);
                // The check runs on a worker thread with its own library. The using disposes that
                // library when the check returns.
                return Task.Run(() =>
                {
                    using var library = SeparateLibrary();      // क्यो: its own library connection — the check runs off the UI thread
                    return ServiceCheck.Run(input, library);
                });
            },
            scope: plan) { Owner = this };
        window.Show();
        return window;
    }

    /// <summary>Close every output the bar can see, after one confirmation.</summary>
    private void StopAllOutputs()
    {
        // The dialog defaults to No. Anything but Yes leaves every output as it is.
        if (MessageBox.Show(this,
                "송출을 모두 끕니다 — 회중 화면의 가사도 내려갑니다.\n계속할까요?",
                "전부 중지", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;

        // YouTube and NDI are switched off by calling their toggle handlers, so each is called
        // only when it is currently on.
        if (YouTubeButton.IsChecked == true) OnYouTube(YouTubeButton, new RoutedEventArgs());
        if (engine?.Ndi() != null) OnNdi(NdiButton, new RoutedEventArgs());
        // Broadcast and stage are turned off first and the congregation screen last.
        foreach (var combo in new[] { BroadcastOutputs, StageOutputs, Outputs })     // क्यो: program last
        {
            // Each combo's first item is its off choice. A combo already at off is left alone, so
            // its change handler does not fire again.
            if (combo.ItemsSource is IEnumerable<OutputChoice> items && items.FirstOrDefault() is { } off
                && combo.SelectedItem != off) combo.SelectedItem = off;
        }
        ShowOutputBar();
    }

    /// <summary>Clear all and send the emptied picture.</summary>
    private void OnClearAll(object sender, RoutedEventArgs e)
    {
        // Nothing to clear without a live session. Send pushes the emptied picture out.
        if (live == null) return;
        live.ClearAll();
        Send();
    }

    /// <summary>A new empty playlist, named by the operator.</summary>
    private void OnNewPlaylist(object sender, RoutedEventArgs e)
    {
        if (playlists == null) return;
        // The prompt offers "주일 예배" as a default. A cancel or a blank name makes no playlist, and
        // the name is trimmed before Create.
        string? name = PromptWindow.Ask(this, "새 플레이리스트", "이름", "주일 예배", false);
        if (name == null || name.Trim().Length == 0) return;
        playlists.Create(name.Trim(), true);
        ShowPlaylists();
    }

    /// <summary>큐북 button.</summary>
    private void OnCuebookButton(object sender, RoutedEventArgs e) => OnCuebook();

    /// <summary>The splitter positions remembered across runs.</summary>
    private void ApplyPaneSizes()
    {
        // Saved sizes are clamped into the current min/max of each column or row. A null value
        // leaves the layout default in place.
        if (settings.LeftWidth is { } left) LeftColumn.Width = new GridLength(Math.Clamp(left, LeftColumn.MinWidth, LeftColumn.MaxWidth));
        if (settings.RightWidth is { } right) RightColumn.Width = new GridLength(Math.Clamp(right, RightColumn.MinWidth, RightColumn.MaxWidth));
        if (settings.PlaylistHeight is { } playlist) PlaylistHeightRow.Height = new GridLength(Math.Clamp(playlist, PlaylistHeightRow.MinHeight, PlaylistHeightRow.MaxHeight));
        if (settings.BinHeight is { } bin) BinHeightRow.Height = new GridLength(Math.Clamp(bin, BinHeightRow.MinHeight, BinHeightRow.MaxHeight));
    }

    /// <summary>Save the panes on every change.</summary>
    private void KeepPanes()
    {
        // Nothing is saved before load, before layout, or while minimized, when actual sizes are
        // zero or not meaningful.
        if (!IsLoaded || LeftColumn.ActualWidth <= 0 || WindowState == WindowState.Minimized) return;
        bool changed = false;
        // A zero actual size keeps the saved value. A change under one pixel is ignored; e.g.
        // saved 300 and actual 300.4 stays 300, while 320 marks a change.
        double? Track(double? saved, double actual)
        {
            if (actual <= 0) return saved;
            if (saved is { } at && Math.Abs(actual - at) < 1) return saved;
            changed = true;
            return actual;
        }
        var left = Track(settings.LeftWidth, LeftColumn.ActualWidth);
        var right = Track(settings.RightWidth, RightColumn.ActualWidth);
        var playlist = Track(settings.PlaylistHeight, PlaylistHeightRow.ActualHeight);
        var bin = Track(settings.BinHeight, BinHeightRow.ActualHeight);
        // All four values are written together with one save, and only when at least one moved.
        if (!changed) return;
        (settings.LeftWidth, settings.RightWidth, settings.PlaylistHeight, settings.BinHeight) = (left, right, playlist, bin);
        settings.Save();
    }

    /// <summary>Read the PC's pulse for the right panel's status card.</summary>
    private void ShowStatusCard()
    {
        // While the card is hidden or collapsed the CPU baseline is reset, so the first visible
        // sample shows 0 and does not average over the hidden time.
        if (!Card_status.IsExpanded || Card_status.Visibility != Visibility.Visible)
        {
            lastCpuAt = default;
            return;
        }
        self.Refresh();
        var now = DateTime.UtcNow;
        var cpu = self.TotalProcessorTime;
        int cores = Environment.ProcessorCount;
        // CPU time over wall time times cores. For example, 0.5 s of CPU in 1 s on 4 cores gives
        // 0.5/(1×4)×100 = 12.5.
        double percent = lastCpuAt != default
            ? (cpu - lastCpu).TotalSeconds / ((now - lastCpuAt).TotalSeconds * cores) * 100
            : 0;
        lastCpu = cpu;
        lastCpuAt = now;

        // The rate is 1000 divided by frameInterval; e.g. 16.7 shows as 60.
        StatusHz.Text = $"{1000.0 / frameInterval:0}";
        StatusCpu.Text = $"{Math.Clamp(percent, 0, 100):0}";
        // Working set in bytes, divided twice by 1024 to show MiB.
        StatusMemory.Text = $"{self.WorkingSet64 / 1024 / 1024:0}";
        if (Power.Now() is { } power)
        {
            StatusPower.Visibility = Visibility.Visible;
            StatusPower.Text = power.Text;
            // Danger takes precedence over Warning, and neither gives the secondary text colour.
            StatusPower.Foreground = (Brush)FindResource(power.Danger ? "Danger" : power.Warning ? "Warning" : "SecondaryText");
        }
        else StatusPower.Visibility = Visibility.Collapsed;
    }

    /// <summary>The right panel shows one task at a time.</summary>
    private void StartToolTabs()
    {
        // A saved tab name that is not in ToolNames falls back to "layers".
        var tab = ToolNames.Contains(settings.RightTab) ? settings.RightTab : "layers";
        ShowTool(tab);
    }

    private void ShowTool(string key)
    {
        // If the matching toggle is not pressed yet, it is pressed and the method returns before
        // any card is switched. The switch happens on a call where that tab is already pressed, as
        // OnToolTab can make.
        foreach (var tab in ToolTabs.Children.OfType<System.Windows.Controls.Primitives.ToggleButton>())
        {
            if (tab.Tag as string == key && tab.IsChecked != true)
            {
                tab.IsChecked = true;      // the selected one stays pressed
                return;
            }
        }
        // Asking for the tab already shown does nothing, including saving.
        if (toolShown == key) return;
        toolShown = key;
        foreach (var tool in ToolNames)
        {
            var want = tool == key ? Visibility.Visible : Visibility.Collapsed;
            // The layers and media panels are named with "Tab_" and the others with "Card_". A
            // missing name is skipped.
            var card = FindName((tool == "layers" || tool == "media" ? "Tab_" : "Card_") + tool) as FrameworkElement;
            if (card != null && card.Visibility != want) card.Visibility = want;
        }
        // The license panel goes with the status tab only.
        LicensePanel.Visibility = key == "status" ? Visibility.Visible : Visibility.Collapsed;
        ToolScroll.ScrollToTop();       // क्यो: a shorter card keeps the scrolled-to position — open the top
        // The status card is refreshed right away. ShowStatusCard itself returns early unless the
        // status card is the one shown.
        ShowStatusCard();
        // Settings are saved only when the chosen tab differs from the stored one.
        if (settings.RightTab != key)
        {
            settings.RightTab = key;
            settings.Save();
        }
    }

    /// <summary>Switch which right-panel card is visible.</summary>
    private void OnToolTab(object sender, RoutedEventArgs e)
    {
        // The tab's Tag names the card to show. A sender without a string Tag is ignored.
        if (sender is FrameworkElement { Tag: string key }) ShowTool(key);
    }
}
