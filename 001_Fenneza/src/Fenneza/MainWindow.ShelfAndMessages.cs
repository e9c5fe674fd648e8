/*
 * Runs the operator's media shelf, drag-and-drop import or linking into the media root, per-tile
 * and per-track context menus, the countdown, clock and message controls, sound routing, and the
 * About, Settings and font dialogs. The string in `shelf` picks which shelf is showing, and so
 * where clicks, drops, motions and fits apply. Most handlers change the shared `live` state and
 * then call Send(). When `live.PreviewMode` is on, new backgrounds, media and countdowns are
 * staged rather than started, and settings changes are written to `settings` and saved as they
 * happen.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Fenneza.Diagnostics;
using Fenneza.Library;
using Fenneza.Text;

namespace Fenneza;

public partial class MainWindow
{
    /// <summary>
    /// Builds a new menu each time a track's menu opens, so the edit entry's "edited" suffix
    /// follows whether AudioDetails holds a cue for the path right now.
    /// </summary>
    void OnTrackMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: MediaTile track } c)
        {
            // Marking the event handled stops an empty or stale menu from opening for anything
            // that isn't a track tile.
            e.Handled = true;
            return;
        }

        var playNow = new MenuItem { Header = "지금 재생" };
        playNow.Click += (_, _) => Music.PlayNow(track.Path);

        var queue = new MenuItem { Header = "대기열에 추가" };
        queue.Click += (_, _) => Music.Enqueue(track.Path);

        var rename = new MenuItem { Header = "이름 바꾸기…" };
        rename.Click += (_, _) => RenameMedia(track);

        var sound = new MenuItem
        {
            Header = AudioDetails.CueOf(track.Path) is null ? "음악 편집…" : "음악 편집… (편집됨)",
            ToolTip = "시작·끝·페이드·마커·구간 반복 — 파일은 자르지 않습니다",
        };
        sound.Click += (_, _) => EditMusic(track);

        c.ContextMenu = new ContextMenu
        {
            Items = { playNow, queue, new Separator(), sound, rename },
        };
        // AddListEntries appends to the menu just assigned, so it has to run after the assignment.
        AddListEntries(c.ContextMenu, track);
    }

    void MarkBackground()
    {
        // The background shelf compares against the live background and every other shelf against
        // the foreground; with no `live`, no tile matches and all are marked off.
        var drawing = shelf == "배경" ? live?.Background?.Path : live?.Foreground?.Path;
        foreach (var tile in backgrounds) tile.IsOn = drawing == tile.Path;
        MarkShare();
    }

    void OnShelfClick(object sender, MouseButtonEventArgs e)
    {
        // Returns without handling the click when it isn't on a tile, when MediaReleased rejects
        // it, or when there is no live state.
        if (sender is not FrameworkElement { DataContext: MediaTile tile } || MediaReleased(sender, e) is null || live is null)
        {
            return;
        }
        e.Handled = true;

        // Control-click only toggles the tile's pick for batch actions; it never plays anything.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            tile.IsPicked = !tile.IsPicked;
            return;
        }
        // A plain click clears every pick before acting, so the multi-pick batch menu no longer
        // applies.
        foreach (var other in backgrounds.Where(t => t.IsPicked))
        {
            other.IsPicked = false;
        }
        // Sound files skip the cue logic and start at once through the music player.
        if (Media.MediaStore.KindOf(tile.Path) == Media.MediaStore.Kind.Sound) { Music.PlayNow(tile.Path); return; }

        var kind = tile.IsVideo ? "video" : "image";
        if (shelf == "배경")
        {
            // Clicking the tile that is already the live background turns the background off
            // instead of restarting it.
            var turningOff = live.Background?.Path == tile.Path;
            var cue = new MediaCue(tile.Path, true, kind, true, 1.0, settings.BackgroundMotions.GetValueOrDefault(tile.Path, "loop"), BackgroundFitOf(tile.Path));
            // Turning off always goes straight to live, even in preview mode; only a new
            // background is staged.
            if (live.PreviewMode && !turningOff)
            {
                live.StageBackground(cue);
            }
            else
            {
                live.SetBackground(turningOff ? null : cue);
            }
        }
        else
        {
            // With no stored motion, GIFs loop and every other picture or clip holds its last
            // frame.
            var motion = Path.GetExtension(tile.Path).Equals(".gif", StringComparison.OrdinalIgnoreCase) ? "loop" : "holdLastFrame";
            var clip = new MediaCue(tile.Path, true, kind, false, 1.0, settings.MediaMotions.GetValueOrDefault(tile.Path, motion), FitOf(tile.Path));
            if (live.PreviewMode)
            {
                live.StageMedia(clip);
            }
            else
            {
                live.PlayMedia(clip);
            }
        }
        Send();
    }

    /// <summary>
    /// Clears the live background on the background shelf and all media on any other; neither path
    /// is staged for preview.
    /// </summary>
    void OnShelfOff(object sender, RoutedEventArgs e)
    {
        if (shelf == "배경")
        {
            live?.SetBackground(null);
        }
        else
        {
            live?.ClearMedia();
        }
        Send();
    }

    void ChooseImport()
    {
        // Each extension becomes a wildcard, so ".png" and ".jpg" give "*.png;*.jpg"; the filter
        // offers all three kinds together or any file.
        var pictures = string.Join(";", Media.MediaStore.Pictures.Select(x => $"*{x}"));
        var clips = string.Join(";", Media.MediaStore.Clips.Select(x => $"*{x}"));
        var sounds = string.Join(";", Media.MediaStore.Sounds.Select(x => $"*{x}"));
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "저장소로 복사할 그림·영상·음악",
            Filter = $"그림·영상·음악|{pictures};{clips};{sounds}|모든 파일|*.*",
            Multiselect = true,
        };
        if (dialog.ShowDialog(this) is true)
        {
            ImportMedia(dialog.FileNames);
        }
    }

    /// What the bin accepts from a drag: files or folders from outside the media
    /// root, never one of its own tiles being dragged.
    static string[] BinTakes(DragEventArgs e)
    {
        // A drag carrying a tile of the bin itself is refused outright, even if it also carries
        // files.
        if (e.Data.GetDataPresent(MediaTileDrag))
        {
            return [];
        }

        // Keeps folders and files of a known media kind; null from OutsideFiles (no file list in
        // the drag) becomes an empty array.
        return OutsideFiles(e)?
            .Where(f => Directory.Exists(f) || Media.MediaStore.KindOf(f) != Media.MediaStore.Kind.Other).ToArray()
            ?? [];
    }

    /// The drop area carries its own decisions (one half to copy, the other to
    /// link) rather than asking which modifier the user reached for - a choice a
    /// touchscreen's finger cannot make.
    bool OverLinkHalf(DragEventArgs e)
    {
        var area = DropArea;
        // The right half links and the left half copies: at width 400, X of 200 or more links.
        // With no drop area, the drop copies.
        return area is not null && e.GetPosition(area).X >= area.ActualWidth / 2;
    }

    /// <summary>
    /// Null when the halves' parent isn't a FrameworkElement, which OverLinkHalf and the leave test
    /// both allow for.
    /// </summary>
    FrameworkElement DropArea => DropHalves.Parent as FrameworkElement;

    void OnMediaDragOver(object sender, DragEventArgs e)
    {
        var takes = BinTakes(e).Length > 0;
        // Nothing acceptable shows the no-drop cursor; otherwise the cursor matches the half under
        // the pointer.
        e.Effects = takes
            ? OverLinkHalf(e) ? DragDropEffects.Link : DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
        ShowDropHalves(takes ? OverLinkHalf(e) : null);
    }

    void OnMediaDragLeave(object sender, DragEventArgs e)
    {
        // DragLeave fires when the cursor crosses from the backdrop into a child
        // tile too; only a genuine exit from the drop area clears the halves.
        var area = DropArea;
        if (area is not null)
        {
            var point = e.GetPosition(area);
            // Right and bottom edges count as outside, so leaving exactly at the width or height
            // clears the halves.
            if (point.X >= 0 && point.Y >= 0 && point.X < area.ActualWidth && point.Y < area.ActualHeight)
            {
                return;
            }
        }
        ShowDropHalves(null);
    }

    void ShowDropHalves(bool? link)
    {
        // `dropHalf` remembers the last state, so the stream of DragOver events restyles nothing
        // while the pointer stays on one half.
        if (link == dropHalf)
        {
            return;
        }
        dropHalf = link;
        // Null hides both halves; true or false shows them, then accents the verb for that half
        // and dims the other.
        DropHalves.Visibility = link is null ? Visibility.Collapsed : Visibility.Visible;
        if (link is not { } linking)
        {
            return;
        }
        var accent = (Brush)FindResource("Accent");
        void Highlight(TextBlock verb, bool on)
        {
            verb.Foreground = on ? accent : (Brush)FindResource("SecondaryText");
            verb.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
        }
        Highlight(DropCopy, !linking);
        Highlight(DropLink, linking);
    }

    void OnMediaDrop(object sender, DragEventArgs e)
    {
        if (RefusedWhileMovingMedia())
        {
            ShowDropHalves(null);
            return;
        }
        // The half is read from the drop position before the halves are hidden.
        var link = OverLinkHalf(e);
        ShowDropHalves(null);
        var takes = BinTakes(e);
        if (takes.Length == 0)
        {
            return;
        }

        // A path that is neither an existing folder nor an existing file falls out of both lists.
        var folders = takes.Where(Directory.Exists).ToList();
        var files = takes.Where(File.Exists).ToList();
        if (link)
        {
            foreach (var folder in folders)
            {
                LinkFolder(folder);
            }
            // Links.Link returns how many it added, so with 2 folders and 3 newly linked files the
            // status reports 5; folders always count.
            var added = files.Count > 0 ? Links.Link(files) : 0;
            settings.Save();
            ShowBackgrounds();
            Status.Text = $"{folders.Count + added}개 연결함 · 복사하지 않고 원본을 그대로 씀";
            return;
        }

        foreach (var folder in folders)
        {
            try
            {
                // Only a folder's top-level entries are read; names starting with a dot and
                // unknown kinds are skipped.
                files.AddRange(Directory.EnumerateFiles(folder)
                    .Where(f => !Path.GetFileName(f).StartsWith('.') && Media.MediaStore.KindOf(f) != Media.MediaStore.Kind.Other));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable folder is reported and the other folders still import; a later
                // failure replaces the earlier message.
                Status.Text = KoreanText.KeepAll($"폴더를 읽지 못했습니다: {ex.Message}");
            }
        }
        if (files.Count > 0)
        {
            ImportMedia(files);
        }
    }

    static string[] OutsideFiles(DragEventArgs e)
    {
        // The root gets exactly one trailing separator, so a sibling such as "Root2" next to
        // "Root" isn't mistaken for inside.
        var inside = Path.GetFullPath(AppPaths.Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Null means the drag had no file list at all, as distinct from a file list that is all
        // inside the root.
        return e.Data.GetData(DataFormats.FileDrop) is not string[] files ? null
            : files.Where(f => !Path.GetFullPath(f).StartsWith(inside, StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    /// <summary>
    /// The copy runs on the thread pool and status is set before and after it; a second move guard
    /// stops imports while the media root is moving.
    /// </summary>
    async void ImportMedia(IReadOnlyList<string> files)
    {
        if (RefusedWhileMovingMedia())
        {
            return;
        }
        // The shelf is captured before the await, so switching shelves mid-copy doesn't change the
        // destination.
        var into = shelf;
        Status.Text = $"{files.Count}개 가져오는 중…";
        var result = await Task.Run(() => Media.MediaStore.Import(files, AppPaths.Root, into));
        Status.Text = result.Summary();
        if (result.Copied.Count > 0)
        {
            // The first copied file's parent folder name decides which shelf to switch to; names
            // other than the three listed select the background shelf.
            var folder = Path.GetFileName(Path.GetDirectoryName(result.Copied[0]));
            if (folder is not null && folder != shelf)
            {
                (folder switch { "음악" => ShelfMusic, "영상" => ShelfVideo, "이미지" => ShelfImage, _ => ShelfBackground }).IsChecked = true;
                // After switching shelves this returns without calling ShowBackgrounds itself.
                return;
            }
        }
        ShowBackgrounds();
    }

    void OnTileMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Music tiles and a missing live state get no menu here.
        if (sender is not FrameworkElement { DataContext: MediaTile tile } element || live is null || shelf == "음악")
        {
            e.Handled = true;
            return;
        }

        // A right-click on one of two or more picked tiles opens the batch menu for all picked
        // tiles instead.
        if (tile.IsPicked && backgrounds.Count(t => t.IsPicked) > 1)
        {
            element.ContextMenu = BatchMediaMenu(backgrounds.Where(t => t.IsPicked).ToList());
            return;
        }

        var menu = new ContextMenu();
        void Add(string header, Action act)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => act();
            menu.Items.Add(item);
        }
        void Motion(string mode)
        {
            // The motion goes into the dictionary for the current shelf and is saved at once.
            if (shelf == "배경")
            {
                settings.BackgroundMotions[tile.Path] = mode;
            }
            else
            {
                settings.MediaMotions[tile.Path] = mode;
            }
            settings.Save();
        }

        if (tile.IsVideo)
        {
            Add("끝나면 마지막 프레임 유지", () => Motion("holdLastFrame"));
            Add("끝나면 블랙", () => Motion("black"));
            Add("반복 재생", () => Motion("loop"));

            // The play order is fixed when the menu opens: every video on the shelf, in shelf
            // order.
            var sequence = backgrounds.Where(t => t.IsVideo).Select(t => t.Path).ToList();
            Add("여기서부터 연속 재생", async () =>
            {
                try
                {
                    PlaySequence(sequence, tile);
                    Send();
                    Status.Text = "고른 영상부터 차례로 틉니다";
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    AppLog.Note("media", ex.Message);
                }
            });
        }
        else
        {
            // The header is chosen when the menu opens, from whether the path is already a prop.
            Add(live.Props.Contains(tile.Path) ? "소품 내리기" : "소품으로 올리기", () =>
            {
                live.ToggleProp(tile.Path);
                ShowProps();
                Send();
            });
        }
        menu.Items.Add(new Separator());

        var rename = new MenuItem { Header = "이름 바꾸기…" };
        rename.Click += (_, _) => RenameMedia(tile);
        menu.Items.Add(rename);

        AddListEntries(menu, tile);

        var fitMenu = new MenuItem { Header = "화면" };
        foreach (var (fit, text) in new[] { ("fill", "화면 채우기"), ("fit", "전체 보이기"), ("stretch", "비율 무시하고 늘이기"), ("actualSize", "원본 크기") })
        {
            var item = new MenuItem { Header = text, IsCheckable = true };
            // The check mark shows the effective fit with the current shelf's default, but a click
            // writes to MediaFits, which both fit lookups read first.
            item.IsChecked = (shelf == "배경" ? BackgroundFitOf(tile.Path) : FitOf(tile.Path)) == fit;
            item.Click += (_, _) =>
            {
                settings.MediaFits[tile.Path] = fit;
                settings.Save();
            };
            fitMenu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        menu.Items.Add(fitMenu);

        // Playlists are read once, so the submenu and its clicks use the same object; the submenu
        // appears only when there is at least one playlist.
        var orders = playlists;
        if (orders?.Playlists is { Count: > 0 })
        {
            var toOrder = new MenuItem { Header = "플레이리스트에 넣기" };
            foreach (var order in orders.Playlists)
            {
                var item = new MenuItem { Header = order.Name };
                item.Click += (_, _) =>
                {
                    AddMediaToOrder(orders, order, tile);
                    Status.Text = $"「{order.Name}」에 넣었습니다";
                };
                toOrder.Items.Add(item);
            }
            menu.Items.Add(new Separator());
            menu.Items.Add(toOrder);
        }

        element.ContextMenu = menu;
    }

    string FitOf(string path) =>
        settings.MediaFits.TryGetValue(path, out var fit) ? fit : "fit";

    string BackgroundFitOf(string path) =>
        settings.MediaFits.TryGetValue(path, out var fit) ? fit
        : MediaShape.IfKnown(path) is not true ? "fill" : "fit";

    void OnPropsOff(object sender, RoutedEventArgs e)
    {
        live?.ClearProps();
        ShowProps();
        Send();
    }

    void ShowProps()
    {
        // With no live state the comparison is null, which counts as false, so the button
        // collapses.
        PropsOff.Visibility = (live?.Props.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
    }

    void OpenShelfFolder()
    {
        try
        {
            // The folder is created first so Explorer always opens an existing path; the quotes
            // keep paths with spaces whole.
            Directory.CreateDirectory(ShelfFolder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{ShelfFolder}\"") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or UnauthorizedAccessException)
        {
            Status.Text = $"폴더를 열지 못했습니다: {ex.Message}";
        }
    }

    void OnCountdown(object sender, RoutedEventArgs e)
    {
        if (live is null)
        {
            return;
        }

        // One button cycles: a running countdown pauses, a paused one resumes, and only otherwise
        // is the text read to start a new one.
        if (live.CountdownTarget is not null)
        {
            live.PauseCountdown();
        }
        else if (live.CountdownPaused is not null)
        {
            live.ResumeCountdown();
        }
        else if (CountdownMinutes.Text.Trim().Contains(':'))
        {
            // A colon means a time of day, parsed with the invariant culture.
            if (!TimeOnly.TryParse(CountdownMinutes.Text.Trim(), System.Globalization.CultureInfo.InvariantCulture, out var clock))
            {
                Status.Text = "시각은 11:00처럼";
                CountdownMinutes.Focus();
                return;
            }
            // The target is always today: "11:00" entered at 10:30 counts down 30 minutes, and
            // entered at 11:05 it is rejected instead of moving to tomorrow.
            var target = new DateTimeOffset(DateTime.Today.Add(clock.ToTimeSpan()));
            if (target <= DateTimeOffset.Now)
            {
                Status.Text = "이미 지난 시각입니다";
                CountdownMinutes.Focus();
                return;
            }
            if (live.PreviewMode)
            {
                live.StageServiceCountdown(target);
                Status.Text = "프리뷰에 올렸습니다 · TAKE(Space)로 시작";
            }
            else
            {
                live.StartCountdown(target, "시작까지");
            }
        }
        else if (double.TryParse(CountdownMinutes.Text.Trim(), out var minutes) && minutes > 0 && minutes <= 600)
        {
            if (live.PreviewMode)
            {
                live.StageCountdown(TimeSpan.FromMinutes(minutes));
            }
            else
            {
                live.StartCountdown(TimeSpan.FromMinutes(minutes));
            }
        }
        else
        {
            Status.Text = "카운트다운은 1~600분, 또는 시각(11:00)";
            CountdownMinutes.Focus();
            return;
        }
        // Every rejected input returns before this, so only a real change sends.
        Send();
    }

    void OnCountdownStop(object sender, RoutedEventArgs e)
    {
        live?.StopCountdown();
        Send();
    }

    void OnClock(object sender, RoutedEventArgs e)
    {
        live?.ToggleClock();
        Send();
    }

    void OnMessage(object sender, RoutedEventArgs e)
    {
        if (live is null)
        {
            return;
        }
        if (live.Message is not null)
        {
            // A message already showing is hidden whatever the text box holds.
            live.HideMessage();
        }
        else if (string.IsNullOrWhiteSpace(MessageText.Text))
        {
            MessageText.Focus();
        }
        else
        {
            // Cancelling a prompt or filling to blank shows nothing, though Send still runs.
            if (FilledMessage(MessageText.Text) is { } text && !string.IsNullOrWhiteSpace(text))
            {
                live.ShowMessage(text, MessageStyle, MessagePlacement);
            }
        }
        Send();
    }

    /// Look and place are read when the words go up, and again when the look
    /// changes while they are up.
    string MessageStyle =>
        (MessageStyleChoice.SelectedItem as ComboBoxItem)?.Tag as string ?? "overlay";

    /// <summary>
    /// Null when no placement is selected or the choice isn't there, and that null is passed on to
    /// ShowMessage.
    /// </summary>
    string MessagePlacement =>
        (MessagePlacementChoice?.SelectedItem as ComboBoxItem)?.Tag as string;

    void OnMessageLook(object sender, SelectionChangedEventArgs e)
    {
        // Only a message already up is re-shown; the IsLoaded test ignores selection events raised
        // while the window is still loading.
        if (live?.Message is not { } text || !IsLoaded)
        {
            return;
        }
        live.ShowMessage(text, MessageStyle, MessagePlacement);
        Send();
    }

    /// Null when the user backs out, which cancels the whole send.
    string FilledMessage(string text)
    {
        // Each token is asked for in turn, prefilled with its last answer.
        foreach (var token in Text.MessageTokens.In(text))
        {
            var value = PromptWindow.Ask(this, "공지", token, messageValues.GetValueOrDefault(token, ""), lines: false);
            if (value is null)
            {
                // Cancelling any prompt cancels the send, but answers already given stay stored.
                return null;
            }
            messageValues[token] = value.Trim();
        }
        return Text.MessageTokens.Fill(text, messageValues);
    }

    void OnStageMessage(object sender, RoutedEventArgs e)
    {
        if (live is null)
        {
            return;
        }
        // Acts as a toggle: set to the trimmed text when none is set and the text isn't blank,
        // cleared in every other case.
        live.StageMessage = live.StageMessage is null && !string.IsNullOrWhiteSpace(StageMessageText.Text) ? StageMessageText.Text.Trim() : null;
        // The button follows the result, so clicking with blank text leaves it unchecked.
        StageMessageButton.IsChecked = live.StageMessage is not null;
        Send();
    }

    void ApplySound()
    {
        try
        {
            // The engine takes null for "off", while Music gets the raw setting; if the engine
            // throws, Music.UseOutput is skipped and the error goes to the status bar.
            engine?.UseSound(settings.Sound == "off" ? null : settings.Sound);
            // The stream's music follows the same device, so "the room" and "the
            // viewers" never drift out of step.
            Music.UseOutput(settings.Sound);
        }
        catch (Engine.EngineException ex)
        {
            Status.Text = ex.Message;
        }
    }

    /// <summary>
    /// Hands the About window a reader and saving writer for the automatic-check flag, the last
    /// check time, and the check-now action.
    /// </summary>
    AboutWindow.UpdateHooks UpdateHooks() => new(
        () => settings.ChecksUpdatesAutomatically,
        on =>
        {
            settings.ChecksUpdatesAutomatically = on;
            settings.Save();
        },
        () => settings.LastUpdateCheck,
        CheckUpdatesNow);

    void OnAbout(object sender, RoutedEventArgs e)
    {
        var about = new AboutWindow(license?.Summary(), output is not null, UpdateHooks()) { Owner = this };
        about.ShowDialog();
        // The welcome screen opens only after the modal About window has closed.
        if (about.WelcomeAsked)
        {
            ShowWelcome();
        }
    }

    void OnSettings(object sender, RoutedEventArgs e)
    {
        // the feature finder names the page to open; the window reads it while it is built
        Environment.SetEnvironmentVariable("FENNEZA_SETTINGS_TAB", sender as string);
        var settingsWindow = new SettingsWindow(settings,
            () =>
            {
                library?.SetDefaultTemplate(settings.DefaultTemplate!);
                ApplyLoudnessMatch();
                ShowLookList();
                if (live is not null)
                {
                    live.TransitionSeconds = settings.TransitionSeconds;
                    live.TransitionStyle = settings.TransitionStyle;
                    // The service countdown is relabelled only when its label actually changed.
                    if (live.ServiceCountdownLabel != settings.ServiceCountdownLabel)
                    {
                        live.ServiceCountdownLabel = settings.ServiceCountdownLabel;
                        live.RelabelServiceCountdown();
                    }
                    live.ServiceLook = settings.ServiceCountdownLook ?? new();
                    live.StageLayout = settings.StageLayout;
                    ApplyStageLayout();
                    live.Mask = (settings.MaskTop, settings.MaskBottom, settings.MaskLeft, settings.MaskRight);
                    live.Broadcast = new(settings.BroadcastKey, settings.BroadcastPosition, settings.BroadcastSize);
                    ApplyBroadcastTemplate();
                    ShowBroadcastBackdrop();
                    ShowTemplate();
                    if (live.PreviewMode != settings.PreviewMode)
                    {
                        live.PreviewMode = settings.PreviewMode;
                    }
                    Send();
                }
                ApplySound();
                ApplyControl();
                ApplyMidi();
                // Reselects the playlist item by the id of the selected row, or null when none is
                // selected.
                ShowPlaylistItems((PlaylistItems.SelectedItem as PlaylistRow)?.Item.Id);
                ApplyStreamClipLevel();
                // The input level is applied only when a stream input is chosen.
                if (settings.StreamInput != "none")
                {
                    streamMusic?.SetInputLevel(settings.StreamInputLevel);
                }
            },
            PadBindings(),
            () => midiInput?.Devices ?? [],
            OpenFonts,
            OpenBackup,
            BackupState,
            templates,
            MoveMediaRoot,
            this.Opened(() => GroupKindList),
            this.Opened(() => StageLayoutList),
            ShownSlideForZero,
            MacroChoices)
        { Owner = this };
        Environment.SetEnvironmentVariable("FENNEZA_SETTINGS_TAB", null);
        settingsWindow.ShowDialog();
    }

    /// Sets how loud the clips' own sound plays on the stream.
    void ApplyStreamClipLevel()
    {
        try
        {
            engine?.StreamLevel("clips", settings.StreamClipLevel);
        }
        catch (Engine.EngineException ex)
        {
            // A failure is logged rather than shown in the status bar.
            AppLog.Note("youtube", $"영상 소리 크기 못 정함 · {ex.Message}");
        }
    }

    static async Task<byte[]> FetchFont(Uri address, CancellationToken cancel)
    {
        // Two linked limits: 15 minutes for the whole download and 30 seconds for the headers,
        // both also ended by the caller's token.
        using var whole = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        whole.CancelAfter(TimeSpan.FromMinutes(15));
        using var heading = CancellationTokenSource.CreateLinkedTokenSource(whole.Token);
        heading.CancelAfter(TimeSpan.FromSeconds(30));
        // Reading headers only lets the 30-second limit cover just the wait for a response; the
        // body is read under the 15-minute limit alone.
        using var answer = await fontClient.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, heading.Token);
        if (answer.StatusCode != System.Net.HttpStatusCode.OK)
        {
            // Any status other than 200, even another success code, throws with the numeric code
            // as its message.
            throw new HttpRequestException($"{(int)answer.StatusCode}");
        }
        return await answer.Content.ReadAsByteArrayAsync(whole.Token);
    }

    void OpenFonts(Window owner)
    {
        // The window can ask whether output is running, and each font folder it adds or removes
        // updates the library and redraws the thumbnails.
        var window = new FontWindow(fontDownloads, () => output is not null, (folder, present) =>
        {
            library?.FontFolder(folder, present);
            DrawThumbnails();
        })
        { Owner = owner };
        window.ShowDialog();
    }
}
