using System.IO;
using Fenneza.Engine;
using Fenneza.Library;
using Fenneza.Live;
using Fenneza.Playlists;
using Fenneza.Remote;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace Fenneza;

/// <summary>
/// Sending the live scene and stage to the engine, the staged preview, and getting
/// the next pictures and clips ready before the audience sees them.
/// </summary>
public partial class MainWindow
{
  /// <summary>
  /// The live scene to the engine, and the stage only when it or, while it shows
  /// the video, the clip changed; then the slide marks, the preview, the stage
  /// buttons and the rest of the deck follow.
  /// </summary>
  void Send()
  {
    if (engine is null || live is null)
      return;
    try
    {
      var scene = live.Scene();
      LeaveOutCloud(scene);
      engine.SetScene(scene);
      var stage = live.Stage();
      LeaveOutCloud(stage);
      var video = scene["video"];
      var shown = stage.ToJsonString();
      // The clip part stays empty when the stage does not show the video, so a clip change alone
      // resends the stage only while it is on the stage.
      var clip = stage["showsVideo"] is null ? "" : $"{video?["path"]}#{video?["end"]}#{video?["muted"]}";
      var key = shown + clip;
      if (key != stageSet)
      {
        engine.SetStage(stage);
        // The key is stored only after SetStage returns. If it throws, the old key stays and the
        // next Send tries the stage again.
        stageSet = key;
      }
      stageVideo = stage["showsVideo"] is not null;
      PushRemoteSoon();
      if (live.TimelineMode != default || TimelinePanel.Visibility == Visibility.Visible)
        ShowTimeline();
    }
    catch (EngineException failure)
    {
      Status.Text = failure.Message;
    }
    // Everything from here on also runs after an engine failure, so the deck state still follows
    // the live state.
    PrepareUpcomingPictures();
    PrerollUpcomingClips();
    dirty = true;
    stageDirty = true;
    broadcastDirty = true;
    foreach (var slide in slides)
    {
      slide.IsLive = live.LivePosition == slide.Position;
      slide.IsStaged = live.PreviewMode && live.PreviewPosition == slide.Position;
    }
    ShowPreview();
    ClearButton.IsChecked = live.IsCleared;
    BlackButton.IsChecked = live.IsBlack;
    LogoButton.IsChecked = live.ShowsLogo;
    ClockButton.IsChecked = live.ShowsClock;
    MessageButton.IsChecked = live.Message is not null;
    CountdownButton.Content = live.CountdownTarget is not null ? "멈춤"
      : live.CountdownPaused is not null ? "계속" : "카운트다운 시작";
    MarkBackground();
    ShowLayers();
    ShowVideo();
    SyncCamera();
    SyncCapture();
    if (live.Problems.Count > 0)
      Status.Text = string.Join(" · ", live.Problems);
  }

  /// <summary>
  /// The staged scene rendered into the preview tile while preview mode is on; a
  /// staged clip leaves the render see-through and has its still drawn beneath.
  /// </summary>
  void ShowPreview()
  {
    PreviewPanel.Visibility = live is { PreviewMode: true } ? Visibility.Visible : Visibility.Collapsed;
    if (engine is null || live is not { PreviewMode: true })
      return;
    // The preview bitmap is made once at the remote size and reused by every later render.
    previewPicture ??= Picture(RemoteWidth, RemoteHeight);
    var clip = live.StagedClip;
    previewPicture.Lock();
    try
    {
      var scene = live.PreviewScene();
      LeaveOutCloud(scene);
      scene["decodeLive"] = true;
      // The render is left see-through so the clip still drawn beneath it in ShowPreviewClip shows
      // through.
      if (clip is not null)
        scene["transparent"] = true;
      engine.RenderStill(scene, previewPicture.PixelWidth, previewPicture.PixelHeight,
        previewPicture.BackBuffer, previewPicture.BackBufferStride);
      previewPicture.AddDirtyRect(new Int32Rect(0, 0, previewPicture.PixelWidth, previewPicture.PixelHeight));
    }
    catch (EngineException failure)
    {
      Status.Text = failure.Message;
    }
    finally
    {
      // Unlocking in finally keeps the bitmap from being left locked when the render throws.
      previewPicture.Unlock();
    }
    Preview.Source = previewPicture;
    if (clip is { } staged)
      ShowPreviewClip(staged);
  }

  /// <summary>
  /// Decoding the upcoming passages' pictures on the side while the live one is
  /// on screen, so the cut to each of them finds it decoded, sized for the largest
  /// attached display. Skipped when the list has not changed; a newer request stops
  /// an older one. An engine without decoding support leaves the cut to decode.
  /// </summary>
  void PrepareUpcomingPictures()
  {
    if (live is null)
      return;
    var paths = live.UpcomingPictures();
    var key = string.Join('|', paths);
    // An empty list still records its key and starts nothing, so the same list asked for twice is
    // decoded only once.
    if (paths.Count == 0 || key == upcomingAsked)
    {
      upcomingAsked = key;
      return;
    }
    upcomingAsked = key;
    // Each request takes a new ticket. An older task sees the mismatch and stops at its next
    // check.
    var ticket = Interlocked.Increment(ref picturesAheadTicket);
    _ = Task.Run(async () =>
    {
      // Only one pass decodes at a time. The ticket is checked again after the wait, so a request
      // that went stale while queued exits without decoding.
      await decodingAhead.WaitAsync().ConfigureAwait(false);
      try
      {
        if (ticket != Volatile.Read(ref picturesAheadTicket))
          return;
        var largest = Displays.Attached().OrderByDescending(d => d.Width * d.Height).FirstOrDefault();
        // When no display is attached, pictures are sized for 1920 by 1080.
        var (width, height) = largest is null ? (1920, 1080) : (largest.Width, largest.Height);
        foreach (var file in paths)
        {
          if (ticket != Volatile.Read(ref picturesAheadTicket))
            return;
          try
          { EngineSession.PreparePicture(file, width, height); }
          catch (Exception failure) when (failure is DllNotFoundException or EntryPointNotFoundException)
          { return; }
        }
      }
      finally
      { decodingAhead.Release(); }
    });
  }

  /// <summary>
  /// Loading the upcoming passages' clips in the background while the live one is
  /// on screen, so the cut to each of them finds it opened. Done once per list; a
  /// newer request stops an older one.
  /// </summary>
  void PrerollUpcomingClips()
  {
    if (live is null)
      return;
    var paths = live.UpcomingClips();
    var key = string.Join('|', paths);
    // The key is compared before the empty check, so an empty list is remembered too, and a later
    // identical list is not prerolled again.
    if (key == clipsAsked)
      return;
    clipsAsked = key;
    if (paths.Count == 0)
      return;
    var ticket = Interlocked.Increment(ref clipsAheadTicket);
    _ = Task.Run(async () =>
    {
      await openingAhead.WaitAsync().ConfigureAwait(false);
      try
      {
        foreach (var file in paths)
        {
          if (ticket != Volatile.Read(ref clipsAheadTicket))
            return;
          try
          { EngineSession.PrerollClip(file); }
          catch (Exception failure) when (failure is DllNotFoundException or EntryPointNotFoundException)
          { return; }
        }
      }
      finally
      { openingAhead.Release(); }
    });
  }

  /// <summary>
  /// Drawing a staged clip's still under the rendered preview, decoded on the side;
  /// dropped when the clip is no longer the staged one by the time it is ready.
  /// </summary>
  async void ShowPreviewClip((string Path, bool First) clip)
  {
    if (Fetching(clip.Path))
      return;
    var frame = await Task.Run(() => Pictures.ClipStill(clip.Path, RemoteWidth, RemoteHeight, clip.First));
    // The tuple compares both path and First. Any change to the staged clip during decoding drops
    // the frame.
    if (frame is null || previewPicture is null || live?.StagedClip != clip)
      return;
    // The frozen copy takes a snapshot of the current render, so later writes to the shared
    // preview bitmap do not reach this image.
    var backing = previewPicture.Clone();
    backing.Freeze();
    var area = new Rect(0, 0, RemoteWidth, RemoteHeight);
    var drawing = new DrawingGroup();
    // The clip frame is added first so it lies beneath. The see-through render is drawn over it.
    drawing.Children.Add(new ImageDrawing(frame, area));
    drawing.Children.Add(new ImageDrawing(backing, area));
    var image = new DrawingImage(drawing);
    image.Freeze();
    Preview.Source = image;
  }
}
