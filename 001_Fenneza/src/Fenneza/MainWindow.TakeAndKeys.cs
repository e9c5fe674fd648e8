namespace Fenneza;

using System.IO;
using System.Text.Json;

using Fenneza.Engine;
using Fenneza.Diagnostics;
using Fenneza.Library;
using Fenneza.Live;
using Fenneza.Media;

using Microsoft.Win32;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using Button = System.Windows.Controls.Button;
using Canvas = System.Windows.Controls.Canvas;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;
using TextBlock = System.Windows.Controls.TextBlock;
using Binding = System.Windows.Data.Binding;
using TextDataFormat = System.Windows.TextDataFormat;
using FontWeights = System.Windows.FontWeights;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using ContextMenu = System.Windows.Controls.ContextMenu;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MenuItem = System.Windows.Controls.MenuItem;
using RangeBase = System.Windows.Controls.Primitives.RangeBase;
using ScrollBar = System.Windows.Controls.Primitives.ScrollBar;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Fenneza.Text;

public partial class MainWindow
{
    /// <summary>
    /// The slide that is up (or in preview) right now: the song's path, the slide's id, the title
    /// and the slide's number — or nothing when no slide is shown.
    /// </summary>
    internal (string Song, string Slide, string Title, int Number)? ShownSlideForZero()
    {
        SongDetail? song = live?.Song;
        // The live slide wins over the preview; the preview is used only when nothing is live.
        int? at = live?.LivePosition ?? live?.PreviewPosition;
        // A position past the end of the order counts as no slide shown.
        if (song is null || at is null || at.Value >= live!.Order.Count) { return null; }

        int position = at.Value;
        int index = live.Order[position];
        // Number is one-based: a slide at index 0 comes back as number 1. An order entry that
        // points past the song's slides gives null.
        return index < song.Slides.Count
            ? (song.Path, song.Slides[index].Id, song.Title ?? song.StoredTitle, index + 1)
            : null;
    }

    /// <summary>
    /// What the countdown does when it reaches 0. A slide opens its song first if another one is
    /// open, finds the slide by its id, and puts it up live. A macro runs as it would from its
    /// button. A song file that is not there any more does nothing.
    /// </summary>
    private void RunZeroAction(CountdownLook look)
    {
        if (live is null) { return; }
        if (look.ZeroAction == "slide")
        {
            string? path = look.ZeroPath;
            if (path is null) { return; }
            // The song is opened only when its path differs from the open one, ignoring case, so a
            // slide in the open song does not reload it.
            if (!string.Equals(live.Song?.Path, path, System.StringComparison.OrdinalIgnoreCase))
            {
                if (!File.Exists(path)) { AppLog.Note("clock", "0이 되면 띄울 곡이 없음"); return; }
                Open(path);
            }
            // Read again after Open, because the open song may have changed.
            SongDetail? song = live.Song;
            if (song is null) { return; }
            // Index stays -1 when no slide carries the stamped id.
            int slideAt = song.Slides.Select(static (s, i) => (Slide: s, Index: i))
                .FirstOrDefault(p => p.Slide.Id == look.ZeroSlideId, (Slide: null!, Index: -1)).Index;
            // The stamp was not found (the song changed under the id) — the number it put the
            // slide at is a place to try before doing nothing at all.
            slideAt = slideAt >= 0 ? slideAt : look.ZeroNumber - 1;
            // A slide can stand at more than one place in the order; the first place is used. A
            // slide missing from the order does nothing.
            int position = live.Order.ToList().IndexOf(slideAt);
            if (position >= 0) { live.GoLive(position); }
        }
        else if (look.ZeroAction == "macro")
        {
            Macro? macro = macros?.Macros.FirstOrDefault(m => m.Id == look.ZeroMacroId);
            if (macro is not null) { RunMacro(macro); }
        }
    }

    /// <summary>
    /// The timeline bar: shown when it is turned on or while recording or playing. Off shows the
    /// track row and what the song has recorded; Record shows the count of turns so far; Play
    /// offers only stopping.
    /// </summary>
    private void ShowTimeline()
    {
        LiveSession.TimelineModes mode = live?.TimelineMode ?? LiveSession.TimelineModes.Idle;
        // The bar stays up while recording or playing even when the setting is off, so the run can
        // always be stopped.
        TimelinePanel.Visibility = settings.TimelineOn || mode != LiveSession.TimelineModes.Idle ? Visibility.Visible : Visibility.Collapsed;
        TimelineTrackRow.Visibility = mode == LiveSession.TimelineModes.Idle ? Visibility.Visible : Visibility.Collapsed;
        TimelineSecondary.Visibility = mode == LiveSession.TimelineModes.Playing ? Visibility.Collapsed : Visibility.Visible;
        TimelineNote.Foreground = (System.Windows.Media.Brush)FindResource(mode == LiveSession.TimelineModes.Recording ? "Danger" : "SecondaryText");
        switch (mode)
        {
            case LiveSession.TimelineModes.Recording:
                TimelineNote.Text = KoreanText.KeepAll($"기록 중 — 손으로 넘기기 · {live!.RecordedCues.Count}개");
                (TimelinePrimary.Content, TimelineSecondary.Content) = ("기록 끝", "취소");
                break;
            case LiveSession.TimelineModes.Playing:
                TimelineNote.Text = KoreanText.KeepAll("재생 중 — 슬라이드를 누르면 멈춥니다");
                TimelinePrimary.Content = "멈춤";
                break;
            default:
                SongTimeline? recorded = live?.Song?.Timeline;
                TimelineNote.Text = KoreanText.KeepAll(recorded is null
                    ? "기록된 넘김 없음"
                    : $"넘김 {recorded.Cues.Count}개" + (recorded.AudioPath is null ? "" : " · " + System.IO.Path.GetFileName(recorded.AudioPath)));
                TimelineTrack.Text = timelineTrack is null ? "음원 없이" : System.IO.Path.GetFileName(timelineTrack);
                (TimelinePrimary.Content, TimelineSecondary.Content) = ("기록 시작", "재생");
                TimelinePrimary.IsEnabled = live?.Song is not null;
                // Playing is offered only when the song has at least one recorded turn.
                TimelineSecondary.IsEnabled = recorded?.Cues is { Count: > 0 };
                break;
        }
    }

    private void OnTimelineTrack(object sender, RoutedEventArgs e)
    {
        // Each sound extension gets a "*" in front and they are joined with ";" for the dialog
        // filter.
        string sounds = string.Join(";", Media.MediaStore.Sounds.Select(x => "*" + x));
        OpenFileDialog dialog = new()
        {
            Title = "타임라인 음원 — 함께 틀며 기록할 반주",
            Filter = "소리|" + sounds + "|모든 파일|*.*",
            InitialDirectory = Path.Combine(AppPaths.Root, "음악"),
        };
        if (dialog.ShowDialog(this) == true) { timelineTrack = dialog.FileName; ShowTimeline(); }
    }

    /// <summary>
    /// Off starts the chosen track (if any) and records the turns; Record finishes and saves the
    /// recording into the song record. Anything else stops the timeline.
    /// </summary>
    private void OnTimelinePrimary(object sender, RoutedEventArgs e)
    {
        if (live is null || library is null) { return; }
        switch (live.TimelineMode)
        {
            case LiveSession.TimelineModes.Idle:
                // A method is handed over, not a number, so the session can ask for the track's
                // position whenever it needs it.
                live.TrackPosition = TimelineTrackPosition;
                if (timelineTrack is not null) { Music.PlayNow(timelineTrack); }
                live.StartTimelineRecording(timelineTrack);
                break;
            case LiveSession.TimelineModes.Recording:
                {
                    SongDetail? song = live.Song;
                    // With no song open the recording is dropped, not saved.
                    if (song is null) { live.StopTimeline(); }
                    else if (live.FinishTimelineRecording() is { } timeline)
                        try
                        {
                            library.SetTimeline(song.Path, timeline);
                            // Reloading makes the session see the timeline that was just saved.
                            live.Reload();
                            Status.Text = $"타임라인 저장 · 넘김 {timeline.Cues.Count}개";
                        }
                        // The recorded turns exist only in memory, so a failed save writes them
                        // to the log where they can be got back from.
                        catch (EngineException oops)
                        {
                            AppLog.Note("timeline",
                                "저장 못 한 기록 · " + song.Path + " · " + JsonSerializer.Serialize(timeline));
                            Status.Text = KoreanText.KeepAll("타임라인을 저장하지 못했습니다: " + oops.Message + " · 기록은 기록 파일에 남김(정보 → 문제 보고)");
                        }
                    break;
                }
            default:
                live.StopTimeline();
                break;
        }
        ShowTimeline();
    }

    /// <summary>
    /// Cancels a recording; otherwise starts the song's recorded track and replays its turns.
    /// </summary>
    private void OnTimelineSecondary(object sender, RoutedEventArgs e)
    {
        if (live is null) { return; }
        if (live.TimelineMode == LiveSession.TimelineModes.Recording) { live.StopTimeline(); ShowTimeline(); return; }
        live.TrackPosition = TimelineTrackPosition;
        string? track = live.Song?.Timeline?.AudioPath;
        // A recorded track that is no longer on disk is skipped; the turns still replay without
        // sound.
        if (track is not null && File.Exists(track)) { Music.PlayNow(track); }
        if (live.PlayTimeline())
        {
            timelineTicks.Tick -= OnTimelineTick;   // one clock per playing, wherever playing starts from
            timelineTicks.Tick += OnTimelineTick;
            timelineTicks.Start();
        }
        ShowTimeline();
    }

    /// <summary>
    /// Each tick while playing: the turns that are due are made, and the screens follow.
    /// </summary>
    private void OnTimelineTick(object? sender, EventArgs e)
    {
        // The clock stops itself once playing has ended in any other way, and the bar is redrawn.
        if (live is null || live.TimelineMode != LiveSession.TimelineModes.Playing) { timelineTicks.Stop(); ShowTimeline(); return; }
        // The screens are sent only when a turn was actually made on this tick.
        if (live.TimelineTick(live.TimelineElapsed())) { Send(); }
    }

    /// <summary>The track's position where it is actually playing; null otherwise.</summary>
    private double? TimelineTrackPosition(string track)
        => string.Equals(Music.CurrentPath, track, StringComparison.OrdinalIgnoreCase) ? Music.Seconds : null;

    private void ShowAutoAdvance()
    {
        bool on = live?.AutoAdvanceOn ?? false;
        // With no session the label shows 8 seconds; any fraction is cut off.
        int seconds = (int)(live?.AutoAdvanceSeconds ?? 8);
        AutoAdvanceOn.IsChecked = on;
        AutoAdvanceLoops.IsChecked = live?.AutoAdvanceLoops ?? true;
        AutoAdvanceSeconds.Text = $"{seconds}초마다";
        AutoAdvanceLabel.Text = on ? $"자동 {seconds}초" : "자동 넘김";
        AutoAdvanceButton.Background = (System.Windows.Media.Brush)FindResource(on ? "AccentSoft" : "Panel");
        AutoAdvanceButton.BorderBrush = (System.Windows.Media.Brush)FindResource(on ? "Accent" : "Border");
        ShowTimeline();
    }

    private void OnEditTemplates(object sender, RoutedEventArgs e)
    {
        if (library is null || engine is null) { return; }
        TemplateWindow editor = new(library, engine, live?.Song?.Path, live?.Song?.TemplateId) { Owner = this };
        editor.ShowDialog();
        if (editor.DefaultChanged)
        {
            settings.DefaultTemplate = editor.DefaultChosen;
            settings.Save();
        }
        if (editor.Edited)
        {
            FillTemplates();
            ShowTemplate();
            BuildGrid();
        }
        if (editor.PlacesReset && live is not null)
        {
            // With a valid live position only that slide is refreshed; otherwise the whole song is
            // reloaded.
            if (live.LivePosition is int at && at < live.Order.Count) { live.Edited(live.Order[at]); }
            else { live.Reload(); }
            BuildGrid();
            Send();
        }
    }

    private void OnTemplateChosen(object sender, SelectionChangedEventArgs e)
    {
        // Changes that arrive while filling is set are ignored.
        if (filling || library is null || live?.Song is not { } song) { return; }
        int chosen = Templates.SelectedIndex;
        // The first entry, or a choice outside the list, means no template (null).
        string? templateId = chosen > 0 && chosen < templateChoices.Count ? templateChoices[chosen].Item2 : null;
        try
        {
            if (library.SetTemplate(song.Path, templateId))
            {
                live!.Reload();
                BuildGrid();
            }
        }
        catch (EngineException oops)
        {
            Status.Text = oops.Message;
            // After a failure the box is set back to the song's actual template.
            ShowTemplate();
        }
    }

    private void OnSlideMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not SlideItem item || live is null) { return; }
        // Handled so the press goes no further up the tree.
        e.Handled = true;
        if (e.ClickCount >= 2 && !Elsewhere(item))
        {
            BeginQuickEdit(item, element);
            return;
        }
        // Focus leaves any text box and returns to the window, so the slide keys work after a
        // click.
        Keyboard.ClearFocus();
        Focus();
        OnSlidePressed(item, e);
    }

    /// <summary>A press on the empty grid (not on a slide, a song divider or a scroll bar) starts a selection band.</summary>
    private void OnGridBackground(object sender, MouseButtonEventArgs e)
    {
        if (live is null) { return; }
        // Walks up from what was hit; a press anywhere inside a slide, a divider or a scroll bar
        // starts no band.
        for (DependencyObject? at = e.OriginalSource as DependencyObject; at is not null; at = VisualTreeHelper.GetParent(at))
        {
            bool onItem = at is FrameworkElement { DataContext: SlideItem or SongDivider };
            if (onItem || at is ScrollBar) { return; }
        }
        BeginBand(e.GetPosition(BandLayer));
    }

    private void OnTake(object sender, RoutedEventArgs e)
    {
        live?.Take();
        Send();
    }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        live?.ToggleClear();
        Send();
    }

    private void OnBlack(object sender, RoutedEventArgs e)
    {
        live?.ToggleBlack();
        Send();
    }

    /// <summary>Shows or hides the logo; with no logo picture yet, one is chosen first.</summary>
    private void OnLogo(object sender, RoutedEventArgs e)
    {
        if (live is null) { return; }
        if (live.Logo is null || !File.Exists(live.Logo))
        {
            OpenFileDialog dialog = new()
            {
                Title = "로고 그림",
                Filter = "그림|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp",
            };
            if (dialog.ShowDialog(this) != true)
            {
                // The toggle has already flipped on click, so a cancelled choice puts it back to
                // the logo's real state.
                LogoButton.IsChecked = live.ShowsLogo;
                return;
            }
            live.Logo = settings.Logo = dialog.FileName;
            settings.Save();
        }
        live.ToggleLogo();
        Send();
    }

    private void OnChooseLogo(object sender, RoutedEventArgs e)
    {
        if (live is null) { return; }
        OpenFileDialog dialog = new()
        {
            Title = "로고 그림",
            Filter = "그림|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp",
        };
        if (dialog.ShowDialog(this) != true) { return; }
        live.Logo = settings.Logo = dialog.FileName;
        settings.Save();
        Send();
    }

    private void OnAnyPress(object sender, MouseButtonEventArgs e) => SpaceKey.ReleaseFocus(this, e);

    /// <summary>
    /// Once a choice is made in a combo box and its list is closed, the keys go back to the window.
    /// </summary>
    private void OnAnySelection(object sender, SelectionChangedEventArgs e)
    {
        if (e.OriginalSource is not ComboBox combo || !combo.IsKeyboardFocusWithin) { return; }
        // Deferred at Input priority so the check runs after the combo box has finished closing
        // its list.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (combo.IsKeyboardFocusWithin && !combo.IsDropDownOpen)
            {
                Keyboard.ClearFocus();
                Focus();
            }
        }), DispatcherPriority.Input);
    }

    /// <summary>The key behind the IME and the system (Alt) wrappers.</summary>
    internal static Key RealKey(KeyEventArgs e) => e.Key switch
    {
        Key.ImeProcessed => e.ImeProcessedKey,
        Key.System => e.SystemKey,
        _ => e.Key,
    };

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (TourKey(e)) { return; }
        Key key = RealKey(e);
        ModifierKeys modifiers = Keyboard.Modifiers;
        ShortcutAction? action = KeyMap.ActionFor(key, modifiers);
        // With Alt or Control held, the shortcut works even while typing in a box.
        bool chorded = (modifiers & (ModifierKeys.Alt | ModifierKeys.Control)) != 0;

        if (action == ShortcutAction.ToggleTranslation && (chorded || !SpaceKey.IsTyping(Keyboard.FocusedElement)))
        {
            // Repeats are swallowed but do nothing, so holding the key neither types nor toggles
            // again.
            if (!e.IsRepeat) { ToggleTranslation(); }
            e.Handled = true;
            return;
        }
        if ((action is ShortcutAction.MusicDuck or ShortcutAction.MusicFadeOut) && (chorded || !SpaceKey.IsTyping(Keyboard.FocusedElement)))
        {
            if (!e.IsRepeat)
            {
                if (action == ShortcutAction.MusicDuck) { Music.ToggleDuck(); }
                else { Music.FadeOutAll(); }
            }
            e.Handled = true;
            return;
        }
        if (modifiers == ModifierKeys.Control && key is Key.Divide or Key.OemQuestion)
        {
            OpenFeatureFinder();
            e.Handled = true;
            return;
        }
        if (modifiers == ModifierKeys.Control && key == Key.F)
        {
            Search.Focus();
            Search.SelectAll();
            e.Handled = true;
            return;
        }
        // F10 and a bare Alt are swallowed on their own or with Alt alone, so Windows does not
        // move the keys to the menu.
        if (key is Key.F10 or Key.LeftAlt or Key.RightAlt && modifiers is ModifierKeys.None or ModifierKeys.Alt)
        {
            e.Handled = true;
            return;
        }
        if (SpaceKey.IsTyping(Keyboard.FocusedElement) && key == Key.Escape)
        {
            Keyboard.ClearFocus();
            FocusManager.SetFocusedElement(this, this);
            e.Handled = true;
            return;
        }

        // In a one-line text box, Page Up and Page Down leave the box and go on to page the
        // slides.
        bool pagingOutOfBox = Keyboard.FocusedElement is TextBox { AcceptsReturn: false } && key is Key.PageUp or Key.PageDown;
        if (pagingOutOfBox && modifiers == ModifierKeys.None)
        {
            Keyboard.ClearFocus();
            FocusManager.SetFocusedElement(this, this);
        }
        else if (live is null || SpaceKey.IsTyping(Keyboard.FocusedElement)) { return; }
        // Checked again because the paging branch above does not return when there is no session.
        if (live is null) { return; }

        // An open drop-down list keeps its keys.
        if (Keyboard.FocusedElement is ComboBoxItem or ComboBox { IsDropDownOpen: true }) { return; }
        // Home and End are swallowed on these controls: they neither move the control's choice nor
        // reach the slide keys.
        if (Keyboard.FocusedElement is ComboBox or RangeBase or ListBox or ListBoxItem && key is Key.End or Key.Home)
        {
            e.Handled = true;
            return;
        }

        // Each of these gives null for a key that is not theirs; any other answer ends the
        // handling with that value. Playlist keys are tried first, then arrange, then slide keys.
        if (PlaylistKey(key, modifiers, e.IsRepeat) is bool playlistHandled) { e.Handled = playlistHandled; return; }
        if (ArrangeKey(key, modifiers, e.IsRepeat) is bool arrangeHandled) { e.Handled = arrangeHandled; return; }
        if (SlideKey(key, modifiers, e.IsRepeat) is bool slideHandled) { e.Handled = slideHandled; return; }

        // Not while a list has focus, so the key there is left to the list.
        if (action == ShortcutAction.DeleteSong && live.Song is { } open
            && Keyboard.FocusedElement is not (ListBoxItem or ListBox))
        {
            if (!e.IsRepeat && library is not null)
            {
                // An empty search with no filter lists every song; the open song is found by path,
                // ignoring case.
                SongEntry? entry = library.Songs("", null).Songs
                    .FirstOrDefault(s => string.Equals(s.Path, open.Path, StringComparison.OrdinalIgnoreCase));
                if (entry is not null) { DeleteSongs([entry]); }
            }
            e.Handled = true;
            return;
        }

        if (modifiers == ModifierKeys.None && live.Song is not null && Character(key) is char typed)
        {
            if (!e.IsRepeat)
            {
                // A letter is tried as a hot key first; digits, and letters with no hot key, go to
                // PartKey.
                if (!char.IsLetter(typed) || !live.GoToHotKey(typed.ToString())) { live.PartKey(typed); }
                Send();
            }
            e.Handled = true;
        }
    }

    private void OnPreviewKeyUp(object sender, KeyEventArgs e)
    {
        if (RealKey(e) is Key.F10 or Key.LeftAlt or Key.RightAlt) { e.Handled = true; }
    }

    /// <summary>
    /// The settings window opened at a given page. The page rides the environment because the
    /// window reads it while it is being built.
    /// </summary>
    private static SettingsWindow SettingsOn(string page, WindowsSettings shown, GroupKinds? groups = null, StageLayouts? stages = null)
    {
        // The variable belongs to the whole process, so it is cleared in finally even if the
        // window fails to build; otherwise later windows would open at this page.
        Environment.SetEnvironmentVariable("FENNEZA_SETTINGS_TAB", page);
        try
        {
            return new SettingsWindow(shown, () => { }, null, null, null, null, null, null, null, groups, stages);
        }
        finally
        {
            Environment.SetEnvironmentVariable("FENNEZA_SETTINGS_TAB", null);
        }
    }

    /// <summary>
    /// Built afresh on every read, so changes to settings.Shortcuts take effect at once.
    /// </summary>
    internal Shortcuts KeyMap => new(settings.Shortcuts);

    /// <summary>
    /// The keys that move and blank the slides. Escape and F5 are taken and do nothing. Null when
    /// the key is not one of these.
    /// </summary>
    internal bool? SlideKey(Key key, ModifierKeys modifiers, bool repeat)
    {
        if (live is null) { return null; }
        Action? act = KeyMap.ActionFor(key, modifiers) switch
        {
            ShortcutAction.Advance => () => { live.Advance(); Send(); },
            ShortcutAction.Retreat => () => { live.Retreat(); Send(); },
            ShortcutAction.Blackout => () => { live.ToggleBlack(); Send(); },
            ShortcutAction.ClearAll => () => { live.ClearAll(); Send(); },
            ShortcutAction.ClearText => () => { live.ToggleClear(); Send(); },
            _ when key is Key.Escape or Key.F5 => () => { },
            _ => null,
        };
        if (act is null) { return null; }
        // A held key is reported as handled but acts only on the first press.
        if (!repeat) { act(); }
        return true;
    }

    /// <summary>A letter for A–Z, a digit for 1–9 on either the top row or the number pad.</summary>
    private static char? Character(Key key) => key switch
    {
        >= Key.A and <= Key.Z => (char)('A' + (key - Key.A)),
        >= Key.D1 and <= Key.D9 => (char)('1' + (key - Key.D1)),
        >= Key.NumPad1 and <= Key.NumPad9 => (char)('1' + (key - Key.NumPad1)),
        _ => null,
    };

    private void OnQuickEditMenu(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { DataContext: SlideItem item } menu
            && menu.Parent is ContextMenu { PlacementTarget: FrameworkElement target })
        {
            BeginQuickEdit(item, target);
        }
    }

    /// <summary>
    /// The earlier of two slides that can be joined: the slide and its neighbour in the order
    /// (the next one or the one before) follow each other in the song, share a group, and can both
    /// be quick-edited. Null otherwise.
    /// </summary>
    private int? JoinEarlier(SlideItem item, bool next)
    {
        SongDetail? song = live?.Song;
        if (song is null) { return null; }
        // The neighbour is found by its place in the order, not in the song. The order can repeat
        // or reorder slides, so the check below needs consecutive song indexes.
        int beside = item.Position + (next ? 1 : -1);
        if (beside < 0 || beside >= live!.Order.Count) { return null; }
        int index = item.Index;
        int other = live.Order[beside];
        (int first, int second) = next ? (index, other) : (other, index);
        // For example, slides 3 and 4 in the same group, both quick-editable, give 3 whichever of
        // the two was asked about.
        if (second != first + 1
            || song.Slides[index].Group != song.Slides[other].Group
            || !song.Slides[index].QuickEdit
            || !song.Slides[other].QuickEdit)
        {
            return null;
        }
        return first;
    }
}
