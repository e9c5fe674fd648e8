using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Fenneza.Diagnostics;
using Fenneza.Engine;
using Fenneza.Library;
using Fenneza.Live;

namespace Fenneza;

/// <summary>The tile grid and the bottom bar.</summary>
public partial class MainWindow
{
    void DrawThumbnails()
    {
        // Every call bumps the pass, so callbacks still queued from an earlier call see a mismatch
        // and drop their work.
        var pass = ++thumbnailPass;
        string? path = live?.Song?.Path;
        // Shared by every queued callback of this pass. Several tiles can show the same slide
        // index, so each still is rendered once per index and then reused.
        var drawn = new Dictionary<int, ImageSource?>();
        var hidden = new Dictionary<int, int>();
        // Each tile is filled at Background priority, one callback per tile, so the grid stays
        // responsive while the stills render. The list is copied because the callbacks run later.
        foreach (var item in slides.ToList())
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
            {
                // The song check also drops work when another song has been opened, even if the
                // pass number has not moved on.
                if (pass != thumbnailPass || live?.Song?.Path != path) return; // a newer pass has theirs
                if (!drawn.TryGetValue(item.Index, out ImageSource? image))
                {
                    image = drawn[item.Index] = Thumbnail(item.Index, null);
                    // thumbnailHidden is written by the render just above and overwritten by the
                    // next one, so it is read straight away.
                    hidden[item.Index] = thumbnailHidden;

                    // A slide with a clip under it gets the clip's frame drawn beneath its
                    // still; the frame is taken in the background and replaces the tile
                    // when it lands.
                    if (ClipUnder(item.Index) is { } clip)
                        DrawOverClip(pass, path, item.Index, clip, drawn);
                }
                // A null image means the render failed; the tile is left without a picture.
                item.Thumbnail = image;
                item.HiddenLines = hidden.GetValueOrDefault(item.Index);
            });
    }

    /// <summary>The clip a still above carries — the slide's own, else the song's, and
    /// null when there is neither. Only a video: an image there is the background
    /// already under every still.</summary>
    (string Path, bool Fill)? ClipUnder(int index)
    {
        var song = live?.Song;
        // The slide's own clip wins over its background, and an index past the song's slides gives
        // no clip.
        if (song is not null && index < song.Slides.Count &&
            (song.Slides[index].Clip ?? song.Slides[index].Background) is { Exists: true, Kind: "video" } clip)
            return (clip.Path, (clip.Fit ?? "fill") == "fill");
        return null;
    }

    /// <summary>Takes a clip's frame in the background and draws the slide's still over
    /// it, on every tile of that slide — unless the grid has moved on to another pass or
    /// song in the meantime.</summary>
    async void DrawOverClip(int pass, string path, int index,
        (string Path, bool Fill) clip, Dictionary<int, ImageSource?> drawn)
    {
        if (Fetching(clip.Path)) return; // fetching stands in — it carries no frame
        var frame = await Task.Run(() => Pictures.ClipStill(clip.Path, ThumbnailWidth, ThumbnailHeight, clip.Fill));
        // The pass and song are checked again after the await, because the grid may have been
        // redrawn while the frame was being taken.
        if (frame is null || pass != thumbnailPass || live?.Song?.Path != path) return;
        // A failed render keeps the plain still already on the tiles.
        if (Thumbnail(index, frame) is not { } image) return;
        // Updating the shared map lets tiles of this index whose callbacks have not run yet pick
        // up the clip version.
        drawn[index] = image;
        foreach (SlideItem item in slides.Where(s => s.Index == index))
            item.Thumbnail = image;
    }

    /// <summary>A slide's still, as an image to put on a tile.
    ///
    /// <paramref name="clip"/> is a clip's frame to draw the still over — it supplies the
    /// background the still goes over. <paramref name="of"/> takes the still from another
    /// song, for a tile of a song which is not the one that is shown.</summary>
    ImageSource? Thumbnail(int index, BitmapSource? clip, SongDetail? of = null)
    {
        // A render without a clip starts the hidden-line count at zero, so a failed render leaves
        // zero rather than a stale count.
        if (clip is null) thumbnailHidden = 0;
        SongDetail? song = of ?? live?.Song;
        if (engine is null || song is null || library is null || live is null) return null;
        try
        {
            JsonObject scene = of is null ? live.Thumbnail(index) : library.Scene(of.Path, index).Scene;

            // A clip under the slide is the background it carries: the still over it
            // must be transparent, or the clip lands as a black screen on every tile.
            if (clip is not null)
                scene["transparent"] = true;
            else if (index < song.Slides.Count &&
                song.Slides[index].Background is { Exists: true, Kind: "image" } still)
            { scene["background"] = still.Path; scene["backgroundFit"] = still.Fit ?? "fill"; }
            LeaveOutCloud(scene);

            // The hidden-line count belongs to the shown song's own tile.
            if (clip is null && of is null)
                thumbnailHidden = engine.HiddenLines(scene);

            // With nothing under a still and nothing of its own, the still is drawn
            // see-through over a checkerboard — but a clip under it means the screen
            // beneath is not empty, so the still is not see-through then.
            bool transparent = clip is null && scene["background"] is null && scene["video"] is null
                && (of is not null || ClipUnder(index) is null);
            if (transparent) scene["transparent"] = true;

            // Lock and Unlock are paired through the finally, and the bitmap is frozen only after
            // it is unlocked.
            var buffer = Picture(ThumbnailWidth, ThumbnailHeight);
            buffer.Lock();
            try
            {
                engine.RenderStill(scene, ThumbnailWidth, ThumbnailHeight, buffer.BackBuffer, buffer.BackBufferStride);
                buffer.AddDirtyRect(new Int32Rect(0, 0, ThumbnailWidth, ThumbnailHeight));
            }
            finally { buffer.Unlock(); }
            buffer.Freeze();

            if (transparent) // a checkerboard behind it, fixed in the still's own space
            {
                var group = new DrawingGroup();
                // Drawing order is stacking order: the checkerboard first, then the still over it.
                group.Children.Add(new ImageDrawing(Checkerboard, new Rect(0, 0, ThumbnailWidth, ThumbnailHeight)));
                group.Children.Add(new ImageDrawing(buffer, new Rect(0, 0, ThumbnailWidth, ThumbnailHeight)));
                var drawing = new DrawingImage(group);
                drawing.Freeze();
                return drawing;
            }
            // An opaque still with no clip is returned as the bitmap itself.
            if (clip is null) return buffer;

            var over = new Rect(0, 0, ThumbnailWidth, ThumbnailHeight);
            var view = new DrawingGroup();
            // The clip's frame goes beneath and the still on top, both over the same full tile.
            view.Children.Add(new ImageDrawing(clip, over));
            view.Children.Add(new ImageDrawing(buffer, over));
            var image = new DrawingImage(view);
            image.Freeze();
            return image;
        }
        catch (EngineException) { return null; }
    }

    /// <summary>The song's arrangements in the picker, with the play-in-order one first —
    /// and the picker not shown for a song that has none.</summary>
    void FillArrangements()
    {
        // This method requires a shown song; without one it throws.
        SongDetail song = live!.Song!;
        // While filling is set, OnArrangementChosen ignores the selection changes made here.
        filling = true;
        // Picker index 0 is the original order, so arrangement i sits at index i + 1.
        Arrangements.ItemsSource = new[] { "원래 순서" }
            .Concat(song.Arrangements.Select(a => string.IsNullOrWhiteSpace(a.Name) ? "이름 없음" : a.Name)).ToList();
        // If the chosen id is no longer among the arrangements, FindIndex gives -1, and adding 1
        // lands on 0, the original order.
        Arrangements.SelectedIndex = live.Arrangement is { } chosen
            ? song.Arrangements.ToList().FindIndex(a => a.Id == chosen.Id) + 1 : 0;
        Arrangements.Visibility = song.Arrangements.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        filling = false;
    }

    void OnArrangementChosen(object sender, SelectionChangedEventArgs e)
    {
        if (filling || live?.Song is not { } song) return;
        // A cleared selection (-1) also falls back to the original order.
        live.UseArrangement(Arrangements.SelectedIndex > 0 ? song.Arrangements[Arrangements.SelectedIndex - 1].Id : null);
        BuildGrid();
    }

    /// <summary>The presets, read from the library each time and listed in the picker —
    /// then the broadcast preset taken into the session.</summary>
    void FillTemplates()
    {
        // With no library the list is empty.
        templates = library?.Templates() ?? [];
        filling = true;
        templateChoices = TemplateInfo.Choices(templates);
        Templates.ItemsSource = templateChoices.Select(c => c.Name).ToList();
        filling = false;
        ApplyBroadcastTemplate();
    }

    /// <summary>
    /// Takes the chosen caption preset for the broadcast output into the session — none
    /// when nothing is chosen, the preset no longer exists, or it cannot be read.
    /// </summary>
    void ApplyBroadcastTemplate()
    {
        if (live is null) return;
        JsonObject? scene = null;
        // An id that is not among the current templates leaves the scene null, which clears the
        // session's broadcast template.
        if (settings.BroadcastTemplate is { } id && library is not null && templates.Any(t => t.Id == id))
        {
            // A read failure is logged, and the session gets no template.
            try { scene = library.BroadcastTemplate(id); }
            catch (EngineException e) { AppLog.Note("broadcast", "방송 자막 템플릿을 읽지 못함 · " + e.Message); }
        }
        live.BroadcastTemplate = scene;
    }

    /// <summary>The chosen song's own template in the picker, and the song's buttons
    /// enabled only while a song is shown, since there is no song for them to belong to.</summary>
    void ShowTemplate()
    {
        filling = true;
        string? own = live?.Song?.TemplateId;
        Templates.SelectedIndex = TemplateInfo.ChoiceOf(templateChoices, own);
        Templates.IsEnabled = live?.Song is not null;
        SongTextButton.IsEnabled = live?.Song is not null;
        AddOpenSongButton.IsEnabled = live?.Song is not null;
        AddOpenSongButton.Visibility = IsBrowsing ? Visibility.Collapsed : Visibility.Visible; // adding beside what is shown
        SongInfoButton.IsEnabled = live?.Song is not null;
        // With no song the count is null, and null > 0 is false, so the button is disabled.
        SlideEditButton.IsEnabled = live?.Song?.Slides?.Count > 0;
        SongTransitionButton.IsEnabled = live?.Song is not null;
        SongTransitionButton.Content = SongTransitionChip(live?.Song?.Transition);
        filling = false;
    }

    /// <summary>What the button says the song does at its turns — "전환" while the defaults
    /// stand, since naming the defaults on every song would add nothing to the reading.</summary>
    string SongTransitionChip(SongTransition? own)
    {
        // Only when both the style and the length are unset does the button read "전환".
        if (own is null || (own.Style is null && own.Seconds is null)) return "전환";
        // The order is the song's own length, then the session's, then 0.4 when there is no
        // session.
        double seconds = own.Seconds ?? live?.TransitionSeconds ?? 0.4;
        // A length of zero or less is shown as a cut.
        if (seconds <= 0) return "컷";
        // "0.#" drops a trailing zero: 1.5 shows as "1.5초" and 2.0 as "2초".
        return $"{TransitionName(own.Style ?? live?.TransitionStyle ?? "dissolve")} · {seconds:0.#}초";
    }

    /// <summary>
    /// How this song comes at its turns — a style and a length, or the session's own
    /// defaults — chosen from a menu under the button.
    /// </summary>
    void OnSongTransition(object sender, RoutedEventArgs e)
    {
        if (library is null || live?.Song is not { } song) return;
        // A snapshot taken when the menu opens. Each item changes one half and passes the other
        // half through unchanged.
        SongTransition own = song.Transition ?? new SongTransition(null, null);
        ContextMenu menu = new() { PlacementTarget = SongTransitionButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        MenuItem defaultStyle = new()
        {
            Header = "기본 (" + TransitionName(live.TransitionStyle) + ")",
            IsChecked = own.Style is null
        };
        defaultStyle.Click += (_, _) => SetSongTransition(song.Path, null, own.Seconds);
        menu.Items.Add(defaultStyle);
        foreach ((string value, string label) in new[] {
            ("dissolve", "디졸브"), ("rise", "올라오기"),
            ("push", "밀기"), ("zoom", "확대")
        })
        {
            MenuItem item = new() { Header = label, IsChecked = own.Style == value };
            item.Click += (_, _) => SetSongTransition(song.Path, value, own.Seconds);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        MenuItem defaultTime = new()
        {
            Header = "기본 시간 (" + (live.TransitionSeconds <= 0 ? "컷" : $"{live.TransitionSeconds:0.#}초") + ")",
            IsChecked = own.Seconds is null
        };
        defaultTime.Click += (_, _) => SetSongTransition(song.Path, own.Style, null);
        menu.Items.Add(defaultTime);
        foreach (double seconds in new[] { 0, 0.2, 0.3, 0.5, 0.8, 1.0, 1.5, 2.0, 3.0 })
        {
            MenuItem item = new()
            {
                Header = seconds == 0 ? "컷 (바로)" : $"{seconds:0.#}초",
                IsChecked = own.Seconds is { } s && Math.Abs(s - seconds) < 0.05
            };
            item.Click += (_, _) => SetSongTransition(song.Path, own.Style, seconds);
            menu.Items.Add(item);
        }
        // The menu is built anew on every click, so its checks always match the song as it is now.
        menu.IsOpen = true;
    }

    /// <summary>
    /// The song's words, editable in a window; a saved change to the song on the screen
    /// reflows it, rebuilds the grid and sends at once.
    /// </summary>
    void OnSongText(object sender, RoutedEventArgs e)
    {
        if (library is null || live?.Song is not { } song) return;
        string shown;
        try { shown = library.SongText(song.Path); }
        catch (EngineException ex) { Status.Text = ex.Message; return; }
        // The path is captured so the save goes to this song even if another song is shown by
        // then.
        string path = song.Path;
        new SongTextWindow(SongTitle.Text, shown, text =>
        {
            try
            {
                // The callback returns null when it succeeds, or the error message otherwise. The
                // text as it was when the window opened is passed along with the new text.
                if (!library.SetSongText(path, shown, text)) return null;
                // Only when this song is still on the screen is it reflowed and sent.
                if (live!.Song?.Path == path) { live.Reflowed(); BuildGrid(); Send(); }
                return null;
            }
            catch (EngineException ex) { return ex.Message; }
        }) { Owner = this }.ShowDialog();
    }

    /// <summary>Opens the song's menu under its button.</summary>
    void OnSongInfo(object sender, RoutedEventArgs e)
    {
        SongInfoButton.ContextMenu.PlacementTarget = SongInfoButton;
        SongInfoButton.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        SongInfoButton.ContextMenu.IsOpen = true;
    }

    /// <summary>
    /// The translation switches read the session each time the menu opens.
    /// </summary>
    void OnSongInfoOpened(object sender, RoutedEventArgs e)
    {
        ShowsTranslationItem.IsChecked = live?.ShowsTranslation ?? false;
        TranslationInLinesItem.IsChecked = live?.TranslationInLines ?? false;
    }

    /// <summary>
    /// Whether the translation goes in the lines — kept in the settings and sent at once;
    /// refused while locked, the switch put back.
    /// </summary>
    void OnTranslationInLines(object sender, RoutedEventArgs e)
    {
        if (live is null) return;
        // The click has already flipped the check, so a refusal sets it back from the session.
        if (RefusedByLock()) { TranslationInLinesItem.IsChecked = live.TranslationInLines; return; }
        live.TranslationInLines = TranslationInLinesItem.IsChecked;
        settings.TranslationInLines = live.TranslationInLines;
        settings.Save();
        Send();
    }

    void OnTranslations(object sender, RoutedEventArgs e) => EditSlideTexts("translation");
    void OnChords(object sender, RoutedEventArgs e) => EditSlideTexts("chords");

    /// <summary>
    /// One field a slide carries besides its lyric — the translation or the chords —
    /// edited slide by slide in a window. With the song on the screen, it is reloaded,
    /// the grid rebuilt and the output sent.
    /// </summary>
    void EditSlideTexts(string field)
    {
        if (library is null || live?.Song is not { } song) return;
        SlideTextsWindow window = new(SongTitle.Text, song, field) { Owner = this };
        if (window.ShowDialog() != true) return;
        try
        {
            // When nothing was saved, nothing is reloaded or sent.
            if (!library.SetSlideTexts(song.Path, field, window.Texts)) return;
            if (live.Song?.Path == song.Path) { live.Reload(); BuildGrid(); Send(); }
        }
        catch (EngineException e) { Status.Text = e.Message; }
    }

    /// <summary>
    /// Shows or hides the translation, kept in the settings and sent at once.
    /// Refused while locked.
    /// </summary>
    void ToggleTranslation()
    {
        if (live is null || RefusedByLock()) return;
        live.ShowsTranslation = !live.ShowsTranslation;
        settings.ShowsTranslation = live.ShowsTranslation;
        settings.Save();
        ShowTranslationButton();
        Send();
    }

    void OnTranslationButton(object sender, RoutedEventArgs e) => ToggleTranslation();

    void ShowTranslationButton()
    {
        bool shown = live?.ShowsTranslation ?? false;
        TranslationText.Text = shown ? "영어 켬" : "영어";
        TranslationText.Foreground = shown ? (Brush)FindResource("Accent") : TopBarInk;
        TranslationGlyph.Foreground = TranslationText.Foreground;
    }

    /// <summary>
    /// Shows or hides the translation from the song's menu — kept in the settings and
    /// sent at once; refused while locked, the switch put back.
    /// </summary>
    void OnShowsTranslation(object sender, RoutedEventArgs e)
    {
        if (live is null) return;
        if (RefusedByLock()) { ShowsTranslationItem.IsChecked = live.ShowsTranslation; return; }
        live.ShowsTranslation = ShowsTranslationItem.IsChecked;
        settings.ShowsTranslation = live.ShowsTranslation;
        settings.Save();
        ShowTranslationButton();
        Send();
    }

    /// <summary>
    /// The copyright of the open song, edited in a window, with where the credit is
    /// placed. Saving it rereads the song on the screen.
    /// </summary>
    void OnCopyright(object sender, RoutedEventArgs e)
    {
        if (library is null || live?.Song is not { } song) return;
        CopyrightWindow window = new(SongTitle.Text, song.Copyright, live.Credit) { Owner = this };
        if (window.ShowDialog() != true) return;
        // The song is reloaded only when the save went through and it is still shown. On an error,
        // the method returns before the placement is applied.
        try { if (library.SetCopyright(song.Path, window.Edited) && live.Song?.Path == song.Path) live.Reload(); }
        catch (EngineException x) { Status.Text = x.Message; return; }

        // The chosen placement goes into the session and the settings, and the output
        // changes now too, through the Send below.
        live.Credit = window.Chosen;
        settings.CreditPlacement = window.Chosen.ToString();
        settings.Save();
        Send();
    }

    /// <summary>
    /// Switches the output's look — the set of layers shown — kept in the settings and
    /// sent at once; refused while locked.
    /// </summary>
    void OnLookChosen(object sender, SelectionChangedEventArgs e)
    {
        if (filling || live is null || Looks.SelectedItem is not string name) return;
        // On refusal the layers are shown again from the session.
        if (RefusedByLock()) { ShowLayers(); return; }
        // A name missing from the list falls back to all seven layers on.
        live.Look = LookList.FirstOrDefault(l => l.Name == name).Layers ?? new(true, true, true, true, true, true, true);
        settings.Look = name;
        settings.Save();
        AppLog.Note("output", "룩 · " + name);
        Send();
    }

    // A click on the toggle opens the menu when it is closed — unless the open
    // was just shut by it, since the same click is the one closing it again.
    void OnAutoAdvanceButton(object sender, RoutedEventArgs e)
    {
        // 300 ms covers the click that just closed the popup, so it is not reopened straight away.
        if (DateTime.UtcNow - autoAdvanceClosed < TimeSpan.FromMilliseconds(300)) return;
        ShowAutoAdvance();
        AutoAdvancePopup.IsOpen = !AutoAdvancePopup.IsOpen;
    }

    void OnAutoAdvanceClosed(object sender, EventArgs e) => autoAdvanceClosed = DateTime.UtcNow;

    void OnAutoAdvanceChanged(object sender, RoutedEventArgs e)
    {
        if (live is null) return;
        live.AutoAdvanceLoops = AutoAdvanceLoops.IsChecked == true;
        live.AutoAdvanceOn = AutoAdvanceOn.IsChecked == true;
        ShowAutoAdvance();
    }

    void OnAutoAdvanceSlower(object sender, RoutedEventArgs e) => StepAutoAdvance(+1);
    void OnAutoAdvanceFaster(object sender, RoutedEventArgs e) => StepAutoAdvance(-1);

    void StepAutoAdvance(int by)
    {
        if (live is null) return;
        // The value is truncated before stepping and kept between 2 and 120 seconds: 5.7 becomes 5
        // and then 6; at 120, slower does nothing.
        live.AutoAdvanceSeconds = Math.Clamp((int)live.AutoAdvanceSeconds + by, 2, 120);
        ShowAutoAdvance();
    }

    /// <summary>
    /// Starts the stopwatch, or pauses it where it stands — and shows it.
    /// </summary>
    void OnStopwatch(object sender, RoutedEventArgs e)
    {
        if (live is null) return;
        if (live.StopwatchStarted is null) live.StartStopwatch();
        else live.PauseStopwatch();
        ShowStopwatch();
        Send();
    }

    /// <summary>Gives the stopwatch back to zero, and sends.</summary>
    void OnStopwatchReset(object sender, RoutedEventArgs e)
    {
        live?.ResetStopwatch();
        ShowStopwatch();
        Send();
    }

    void ShowStopwatch()
    {
        TimeSpan shown = live?.StopwatchElapsed ?? TimeSpan.Zero;
        // Past an hour the hours are shown: 3725 s reads "1:02:05", while 75 s reads "1:15".
        StopwatchText.Text = shown.TotalHours >= 1
            ? $"{(int)shown.TotalHours}:{shown.Minutes:00}:{shown.Seconds:00}"
            : $"{shown.Minutes}:{shown.Seconds:00}";
        // Running shows "멈춤", never started (no elapsed time) shows "시작", and paused shows "계속".
        StopwatchButton.Content = live?.StopwatchStarted is not null ? "멈춤"
            : live?.StopwatchElapsed is null ? "시작" : "계속";
    }

    void OnAutoAdvanceTick(object sender, EventArgs e)
    {
        if (live is null) return;
        // Each counter wraps at 4, so at four ticks a second each task runs about once a second.
        if (++captureTicks % 4 == 0) SyncCapture(); // a second
        if (serviceClock.IsRunning && ++serviceTicks % 4 == 0) ShowServiceTimer(); // a second
        if (++stageTicks % 4 == 0 && (control?.HasListeners("stage") ?? false)) PushRemote(false); // a second
        // ndiTicks advances only while one of the two buttons is checked, because the && stops
        // before the increment.
        if ((NdiButton.IsChecked == true || YouTubeButton.IsChecked == true) && ++ndiTicks % 4 == 0)
        { // and once a second, for its two bars
            if (NdiButton.IsChecked == true) ShowNdi();
            if (YouTubeButton.IsChecked == true) ShowYouTube();
        }
        if (live.StopwatchStarted is not null) ShowStopwatch(); // and once a second, while it runs

        ShowVideo();

        // A clip that ends clear, once finished, is let go and the output sent.
        if (live.Foreground is { Kind: "video", End: "black" } held && engine?.ClipFinished(held.Path) == true)
        {
            live.ForegroundEnded();
            Send();
        }

        try
        {
            if (live.AutoAdvanceTick()) Send();
        }
        catch (EngineException x)
        { // a preparation failed — stop rather than spin
            // Turning auto-advance off stops the same failure from repeating on every tick.
            live.AutoAdvanceOn = false;
            Status.Text = "자동 넘김을 멈췄습니다: " + x.Message;
            AppLog.Note("live", "자동 넘김 멈춤 · " + x.Message);
        }

        // When the service countdown reaches zero: auto-advance stops and the look's
        // zero action runs, once.
        if (live.IsServiceCountdown && live.CountdownLeft is { } left && left <= TimeSpan.Zero
            && serviceZeroAt is null)
        {
            serviceZeroAt = DateTimeOffset.Now;
            live.AutoAdvanceOn = false;
            RunZeroAction(live.ServiceLook);
            Send();
        }

        // Unless an end text is still being held after zero, the service is asked to begin.
        if (!(serviceZeroAt is { } fell && live.ServiceLook.EndText.Trim().Length > 0
            && DateTimeOffset.Now - fell < CountdownLook.EndSeconds))
        {
            if (live.ServiceBegins())
            {
                // Cleared so that a later countdown can reach zero and act again.
                serviceZeroAt = null;
                Status.Text = "예배 시작 시간 — 카운트다운을 내리고 자동 넘김을 멈췄습니다";
                AppLog.Note("clock", "예배 시작 카운트다운 0 · 내림");
                Send();
            }
            else if (!live.IsServiceCountdown) // someone has cleared it: let it rest
                serviceZeroAt = null;
        }

        // The check box follows the session when code has switched auto-advance, as the failure
        // and zero paths above do.
        if ((AutoAdvanceOn.IsChecked == true) != live.AutoAdvanceOn) ShowAutoAdvance();
    }

    /// <summary>The ids and names of the macros currently in the library, for the playlist
    /// item editor's 매크로 choice — read each time it opens, so a macro recorded since
    /// shows there.</summary>
    internal IReadOnlyList<(string Id, string Name)> MacroChoices()
        => macros?.Macros.Select(m => (m.Id, m.Name)).ToList() ?? [];
}
