/*
 * Builds the first-run tour cards and steps through or dismisses them, and keeps the on-air video
 * transport card in step with the engine. ShowVideo reads the engine's clip state and refreshes
 * the labels, buttons and sliders. The play, restart, seek, volume, end-behaviour and fit handlers
 * act on the engine, then mostly call ShowVideo again. While ShowVideo writes slider values it
 * sets showingVideo, and the slider handlers also require the user to be holding the slider, so
 * programmatic updates are not sent back as seeks or volume changes. Screen-capture sources bypass
 * the engine clip: they are paused and resumed through the heldSources set. Engine failures are
 * caught and shown in the status text.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Fenneza.Captions;
using Fenneza.Library;
using Fenneza.Diagnostics;
using Fenneza.Engine;
using Fenneza.Live;
using Fenneza.Media;
using Fenneza.Remote;
using Fenneza.Text;

namespace Fenneza;

public partial class MainWindow : Window, IRemoteHost
{
    /// <summary>
    /// Builds the card for zero-based step `at`, but the counter shows it one-based, so at = 2 of 5
    /// steps reads "3 / 5". On the last step the default button's label changes, and its click then
    /// ends the tour through NextTourStep.
    /// </summary>
    private Border TourCard(TourStep step, int at, double width)
    {
        bool last = at == TourSteps.Length - 1;
        Button next = new()
        {
              Content = last ? "끝" : "다음"
              , Padding = new Thickness(22, 7, 22, 7), FontSize = 14
              , IsDefault = true
              , Background = (Brush)FindResource("Accent")
              , BorderBrush = Brushes.Transparent, Foreground = Brushes.White,
        };
        next.Click += (_, _) => this.NextTourStep();
        Button hide = new()
        {
              Content = "다시 보지 않기", Background = Brushes.Transparent
              , BorderBrush = Brushes.Transparent, FontSize = 14
              , Foreground = new SolidColorBrush(Color.FromArgb(0x61, 0xFF, 0xFF, 0xFF))
              , Padding = new Thickness(0),
        };
        hide.Click += (_, _) => this.EndTour();
        // The dock must be set before the buttons are added to the footer DockPanel; with
        // LastChildFill off, next sits at the right and hide stays at the left.
        DockPanel.SetDock(next, Dock.Right);
        DockPanel head = new();
        head.Children.Add(new TextBlock { Text = $"{at + 1} / {TourSteps.Length}", FontSize = 13, VerticalAlignment = VerticalAlignment.Bottom, Foreground = new SolidColorBrush(Color.FromArgb(0x61, 0xFF, 0xFF, 0xFF)) });
        // The counter is docked right, so the title added next fills the remaining width of the
        // header.
        DockPanel.SetDock(head.Children[0], Dock.Right);
        head.Children.Add(new TextBlock { Text = step.Title, FontSize = 20, FontWeight = FontWeights.Bold });
        Border frame = new()
        {
              Width = width, Padding = new Thickness(22), CornerRadius = new CornerRadius(14)
              , Background = new SolidColorBrush(Color.FromRgb(0x29, 0x29, 0x29)), BorderBrush = new SolidColorBrush(Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF))
              , BorderThickness = new Thickness(1), Effect = new DropShadowEffect
              {
                  Color = Colors.Black,
                  BlurRadius = 24,
                  ShadowDepth = 6,
                  Opacity = 0.5
              },
            Child = new StackPanel
            {
                Children =
                {
                head
                  , new TextBlock { Text = KoreanText.KeepAll(step.Text()), FontSize = 15, Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap, LineHeight = 22, Foreground = (Brush)FindResource("SecondaryText") }
                  , new DockPanel { Margin = new Thickness(0, 16, 0, 0), LastChildFill = false, Children = { next, hide } }
                },
            },
        };
        return frame;
    }

    /// <summary>
    /// Advances only when a further step exists. On the last step, or when no tour is showing, it
    /// ends the tour, which also records that it was seen.
    /// </summary>
    private void NextTourStep()
    {
        if (this.tourAt is { } at && at + 1 < TourSteps.Length)
        {
              this.ShowTourStep(at + 1);
        }
        else
        {
              this.EndTour();
        }
    }

    /// <summary>
    /// Closes a showing tour only while something is on air. Unlike EndTour, it leaves HasSeenTour
    /// untouched.
    /// </summary>
    private void EndTourForService()
    {
        if (this.tourAt is not { } || !this.AnythingOnAir)
        {
              return;
        }
        this.tourAt = null;
        this.TourLayer.Children.Clear();
        this.TourLayer.Visibility = Visibility.Collapsed;
    }

    private void EndTour()
    {
        this.tourAt = null;
        this.TourLayer.Children.Clear();
        this.TourLayer.Visibility = Visibility.Collapsed;
        // Saves only on the first dismissal, so repeated ends don't rewrite the settings.
        if (!this.settings.HasSeenTour)
        {
              this.settings.HasSeenTour = true;
              this.settings.Save();
        }
    }

    /// <summary>
    /// Returns true and marks the key handled only while a tour is showing and the key is Enter,
    /// Space, Right or Escape. Anything else returns false and leaves the event for other handlers.
    /// </summary>
    private bool TourKey(KeyEventArgs e)
    {
        if (this.tourAt is null)
        {
              return false;
        }
        switch (e.Key)
        {
            case Key.Enter or Key.Space or Key.Right:
              this.NextTourStep();
              break;
            case Key.Escape:
              this.EndTour();
              break;
            default:
              return false;
        }
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Formats seconds as m:ss below an hour and h:mm:ss from an hour up, with minutes unpadded in
    /// the short form. For example, 125 gives "2:05", 3725 gives "1:02:05" and -3 gives "0:00".
    /// </summary>
    private static string Clock(double seconds)
    {
        // Math.Round rounds halves to even, so 2.5 becomes 2 and 59.6 becomes 60, which shows
        // "1:00". Negatives are clamped to 0 before the cast.
        int whole = (int)Math.Max(0, Math.Round(seconds));
        return whole < 3600
              ? $"{whole / 60}:{whole % 60:00}"
              : $"{whole / 3600}:{whole / 60 % 60:00}:{whole % 60:00}";
    }

    /// <summary>슬라이더가 잡혀 있는가 — 끄는 중이거나, 그 위에서 왼쪽 버튼이 눌려 있을 때.</summary>
    private static bool Held(Slider slider)
        => slider.IsMouseCaptureWithin || (slider.IsMouseOver && Mouse.LeftButton == MouseButtonState.Pressed);

    /// <summary>
    /// Capture sources get the shared card. Otherwise the card is shown only when the engine's
    /// current clip is the playing cue's file.
    /// </summary>
    private void ShowVideo()
    {
        MediaCue playing = this.live?.PlayingVideo;
        if (playing is not null && CaptureSources.IsCapture(playing.Path))
        {
              this.ShowSharedCard(playing);
              return;
        }
        EngineSession.ClipState state = null;
        if (playing is not null && this.engine is not null)
        {
              // An engine error is treated as no clip, which hides the card.
              try { state = this.engine.Clip(); }
              catch (EngineException) { state = null; }
        }
        if (playing is null || state is null || !SamePath(state.Path, playing.Path))
        {
              // Visibility is written only when it actually changes.
              if (this.Card_video.Visibility != Visibility.Collapsed)
              {
                  this.Card_video.Visibility = Visibility.Collapsed;
              }
              return;
        }
        // This flag makes OnVideoSeek and OnVideoVolume ignore the slider values set below; the
        // finally block clears it even on the early return.
        this.showingVideo = true;
        try
        {
              this.Card_video.Visibility = Visibility.Visible;
              this.ShowLiveCard(state.Live);
        // A live clip shows the sharing label and play/pause state only; ShowLiveCard has already
        // hidden the seek, time and sound controls.
        if (state.Live)
        {
            this.VideoRemaining.Text = "공유 중";
            this.VideoRemaining.ClearValue(TextBlock.ForegroundProperty);
            this.VideoEndText.Text = CaptureSources.Label(playing.Path) ?? "";
            this.VideoPlay.Content = state.Paused ? PlayGlyph : PauseGlyph;
            this.VideoPlay.ToolTip = state.Paused ? "이어서 보이기" : "화면 멈추기";
            string note = this.engine.ProblemWith(new[] { "가져오지 못했습니다", "열지 못했습니다", "끊겼습니다", "끝났습니다" });
            // A note is reported to the status text and log only when it differs from the last
            // one. sharingProblem is updated even to null, so a problem that clears and then
            // returns is reported again.
            if (note is not null && note != this.sharingProblem)
            {
                  this.Status.Text = note;
                  AppLog.Note("share", note);
            }
            this.sharingProblem = note;
            return;
        }
              // Remaining time is clamped at zero. For example, duration 125 and position 117
              // leave 8 s, which shows "-0:08", and a non-looping clip turns the warning colour at
              // 10 s or less.
              double left = Math.Max(0, state.Duration - state.Position);
              this.VideoRemaining.Text = state.Duration > 0 ? "-" + Clock(left) : "-:--";
              if (state.Duration > 0 && !state.Looping && left <= 10)
              {
                  this.VideoRemaining.Foreground = (Brush)FindResource("Warning");
              }
              else
              {
                  this.VideoRemaining.ClearValue(TextBlock.ForegroundProperty);
              }
              this.VideoElapsed.Text = Clock(state.Position);
              // While a clip slide is live the label names that. Otherwise any End value other
              // than loop or black is shown as holding the last frame.
              this.VideoEndText.Text = this.live.Clip is not null ? "영상 슬라이드" : playing.End switch
              {
                  "loop" => "반복",
                  "black" => "끝나면 블랙",
                  _ => "끝나면 마지막 프레임",
              };
              // 길이를 알 수 없는 동안엔 건너뛰기를 막는다 — 막대는 끄는 중이 아닐 때만 따라간다
              this.VideoSeek.IsEnabled = state.Duration > 0;
              // The maximum is kept at 1 or more so the slider still has a range while the
              // duration is 0 or unknown.
              this.VideoSeek.Maximum = Math.Max(state.Duration, 1);
              if (!Held(this.VideoSeek))
              {
                  // The thumb is not moved while the user holds it, and the position is clamped to
                  // the maximum.
                  this.VideoSeek.Value = Math.Min(state.Position, this.VideoSeek.Maximum);
              }
              // A finished clip shows the play glyph because pressing it seeks back to 0 in
              // OnVideoPlay.
              this.VideoPlay.Content = state.Paused || state.Finished ? PlayGlyph : PauseGlyph;
              this.VideoPlay.ToolTip = state.Finished ? "다시 재생" : state.Paused ? "재생" : "멈춤";
              bool muted = this.live.TransportMuted;
              this.VideoMute.IsEnabled = state.HasSound;
              this.VideoMute.Content = muted ? MuteGlyph : VolumeGlyph;
              this.VideoMute.ToolTip = muted ? "소리 켜기" : "음소거";
              // The volume slider is disabled while muted, but it still shows the remembered
              // TransportVolume.
              this.VideoVolume.IsEnabled = state.HasSound && !muted;
              if (!Held(this.VideoVolume))
              {
                  this.VideoVolume.Value = this.live.TransportVolume;
              }
              // End behaviour can't be changed for a clip slide, which matches the guard in
              // OnVideoEnd.
              this.VideoEndButton.IsEnabled = this.live.Clip is null;
        }
        finally
        {
              this.showingVideo = false;
        }
    }

    /// <summary>
    /// Shows the capture card. The play button reflects whether the source's path is in
    /// heldSources.
    /// </summary>
    private void ShowSharedCard(MediaCue video)
    {
        this.Card_video.Visibility = Visibility.Visible;
        this.ShowLiveCard(true);
        bool held = this.heldSources.Contains(video.Path);
        this.VideoRemaining.Text = "공유 중";
        this.VideoRemaining.ClearValue(TextBlock.ForegroundProperty);
        this.VideoEndText.Text = CaptureSources.Label(video.Path) ?? "";
        this.VideoPlay.Content = held ? PlayGlyph : PauseGlyph;
        this.VideoPlay.ToolTip = held ? "이어서 보이기" : "화면 멈추기";
    }

    /// <summary>
    /// Toggles the hold: Add returns false when the path is already held, so it is removed instead.
    /// The path must start with the "frames:" prefix, which is cut off before FrameSources is told
    /// the new state.
    /// </summary>
    private void HoldShared(MediaCue video)
    {
        bool held = this.heldSources.Add(video.Path);
        if (!held)
        {
              this.heldSources.Remove(video.Path);
        }
        FrameSources.Hold(video.Path.Substring("frames:".Length), held);
    }

    /// <summary>
    /// Hides the time, seek, restart, sound and end controls for live sources, and shows them
    /// otherwise.
    /// </summary>
    private void ShowLiveCard(bool live)
    {
        Visibility hidden = live ? Visibility.Collapsed : Visibility.Visible;
        this.VideoLeftText.Visibility = this.VideoElapsed.Visibility = this.VideoSeek.Visibility
              = this.VideoRestart.Visibility = this.VideoMute.Visibility = this.VideoVolume.Visibility
              = this.VideoEndButton.Visibility = hidden;
    }

    /// <summary>
    /// Every transport handler requires a live session, an engine and AllowTransport to pass.
    /// </summary>
    private bool Transporting() => this.live is not null && this.engine is not null && this.live.AllowTransport();

    /// <summary>
    /// For a capture source, toggles its hold. Otherwise a finished clip is seeked to 0, a paused
    /// one plays, and a playing one pauses.
    /// </summary>
    private void OnVideoPlay(object sender, RoutedEventArgs e)
    {
        if (!this.Transporting())
        {
              return;
        }
        MediaCue shared = this.live.PlayingVideo;
        if (shared is not null && CaptureSources.IsCapture(shared.Path))
        {
              this.HoldShared(shared);
              this.ShowVideo();
              return;
        }
        try
        {
              EngineSession.ClipState state = this.engine.Clip();
              if (state is null)
              {
                  // With no clip the handler returns without refreshing the card.
                  return;
              }
              if (state.Finished)
              {
                  this.engine.ClipSeek(0);
              }
              else if (state.Paused)
              {
                  this.engine.ClipPlay();
              }
              else
              {
                  this.engine.ClipPause();
              }
        }
        catch (EngineException ex)
        {
              this.Status.Text = ex.Message;
        }
        // The card is refreshed even after an engine error, so it shows the engine's real state.
        this.ShowVideo();
    }

    private void OnVideoRestart(object sender, RoutedEventArgs e)
    {
        if (!this.Transporting())
        {
              return;
        }
        try
        {
              this.engine.ClipSeek(0);
              this.engine.ClipPlay();
        }
        catch (EngineException ex)
        {
              this.Status.Text = ex.Message;
        }
        this.ShowVideo();
    }

    /// <summary>
    /// Seeks only while the user is dragging or pressing the slider, never for values ShowVideo
    /// writes.
    /// </summary>
    private void OnVideoSeek(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (this.showingVideo || !Held(this.VideoSeek) || !this.Transporting())
        {
              return;
        }
        try
        {
              this.engine.ClipSeek(e.NewValue);
        }
        catch (EngineException ex)
        {
              this.Status.Text = ex.Message;
        }
        this.VideoElapsed.Text = Clock(e.NewValue); // 갱신을 기다리면 화살표가 먼저 가고 숫자가 늦는다
    }

    /// <summary>
    /// Flips mute but keeps the stored volume, so unmuting restores the previous level.
    /// </summary>
    private void OnVideoMute(object sender, RoutedEventArgs e)
    {
        if (!this.Transporting())
        {
              return;
        }
        bool muted = !this.live.TransportMuted;
        this.ApplyVideoLevel(this.live.TransportVolume, muted);
    }

    /// <summary>
    /// Uses the same guard as seeking, so only user drags change the level.
    /// </summary>
    private void OnVideoVolume(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (this.showingVideo || !Held(this.VideoVolume) || !this.Transporting())
        {
              return;
        }
        this.ApplyVideoLevel(e.NewValue, this.live.TransportMuted);
    }

    /// <summary>
    /// Stores the level in the live session first, then sends 0 to the engine when muted and the
    /// stored volume otherwise.
    /// </summary>
    private void ApplyVideoLevel(double volume, bool muted)
    {
        this.live.SetTransportLevel(volume, muted);
        try
        {
              this.engine.ClipVolume(muted ? 0 : volume);
        }
        catch (EngineException ex)
        {
              this.Status.Text = ex.Message;
        }
        this.ShowVideo();
    }

    /// <summary>
    /// Opens the end-behaviour menu above its button for a foreground video that isn't a clip
    /// slide, with the current End value checked.
    /// </summary>
    private void OnVideoEnd(object sender, RoutedEventArgs e)
    {
        MediaCue video = this.live?.Foreground;
        if (video is not { Kind: "video" } || this.live.Clip is not null)
        {
              return;
        }
        ContextMenu menu = new()
        {
              PlacementTarget = this.VideoEndButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
        };
        foreach ((string value, string label) in new[]
        {
            ("holdLastFrame", "끝나면 마지막 프레임 유지"), ("black", "끝나면 블랙"),
            ("loop", "반복 재생"),
        })
        {
            MenuItem item = new() { Header = label, IsChecked = video.End == value };
            item.Click += (_, _) => this.ChangeVideoEnd(value);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Reads the clip state before changing the end mode. If that clip wasn't finished and a video
    /// is still playing after Send, the position and paused state are restored: paused at 42 s
    /// means seek to 42, then pause.
    /// </summary>
    private void ChangeVideoEnd(string end)
    {
        if (this.engine is null || this.live is null)
        {
              return;
        }
        EngineSession.ClipState old = null;
        try { old = this.engine.Clip(); } catch (EngineException) { old = null; }
        // A false result means nothing changed, so Send and the restore are skipped.
        if (!this.live.SetForegroundEnd(end))
        {
              return;
        }
        this.Send();
        if (old is { Finished: false })
        {
              EngineSession.ClipState keep = old;
              if (this.live.PlayingVideo is not null)
              {
                  try
                  {
                        this.engine.ClipSeek(keep.Position);
                        if (keep.Paused)
                        {
                            this.engine.ClipPause();
                        }
                  }
                  catch (EngineException ex)
                  {
                        this.Status.Text = ex.Message;
                  }
              }
        }
        this.ShowVideo();
    }

    /// <summary>
    /// Opens the fit menu for a foreground video; a cue with no Fit counts as "fit".
    /// </summary>
    private void OnVideoFit(object sender, RoutedEventArgs e)
    {
        MediaCue media = this.live?.Foreground;
        if (media is not { Kind: "video" })
        {
              return;
        }
        ContextMenu menu = new()
        {
              PlacementTarget = this.VideoFitButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Top,
        };
        foreach ((string value, string label) in new[]
        {
            ("fill", "화면 채우기"), ("fit", "전체 보이기"), ("stretch", "비율 무시하고 늘이기"),
            ("actualSize", "원본 크기"),
        })
        {
            MenuItem item = new() { Header = label, IsChecked = (media.Fit ?? "fit") == value };
            item.Click += (_, _) =>
            {
              if (!this.live.AllowTransport())
              {
                  return;
              }
              this.settings.MediaFits[media.Path] = value;
              this.settings.Save();
              this.live.Refit(media.Path, value);
              this.Send();
            };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Write-only flag. Assigning true bumps stageVersion atomically, so concurrent marks are not
    /// lost; assigning false does nothing.
    /// </summary>
    private bool stageDirty
    {
        set
        {
              if (value) { System.Threading.Interlocked.Increment(ref this.stageVersion); }
        }
    }

    /// <summary>
    /// Same as stageDirty, but for broadcastVersion.
    /// </summary>
    private bool broadcastDirty
    {
        set
        {
              if (value)
              {
                  System.Threading.Interlocked.Increment(ref this.broadcastVersion);
              }
        }
    }

    /// <summary>
    /// Opens a new SongLibrary at libraryPlace on every call. When no place is set it throws
    /// EngineException, so callers' engine error handling covers that case too.
    /// </summary>
    private SongLibrary SeparateLibrary() =>
        this.libraryPlace is { } place
              ? new SongLibrary(place)
              : throw new EngineException("곡 라이브러리를 열지 못했습니다");

}
