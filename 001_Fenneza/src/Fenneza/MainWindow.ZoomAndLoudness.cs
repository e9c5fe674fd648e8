/*
 * Handles four things: the slide grid's zoom, background loudness measurement for music, the
 * quick-edit loupe, and sorting and drag reordering of media tiles. Zoom writes three shared
 * layout resources and restarts a save timer. Loudness matching hands Music its target, then
 * measures music files one at a time off the UI thread. Each result is stored through AudioDetails
 * and passed to Music. The loupe reads the engine's thumbnail scene: LookOf takes the text box's
 * place and font, scaled to the loupe's pixel width, and Bare renders the same scene without text.
 * Media sorting uses file info plus a duration cache that ReadDurations fills in the background,
 * redrawing when it is done.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Xml.Linq;
using Fenneza.Diagnostics;
using Fenneza.Engine;
using Fenneza.Library;
using Fenneza.Live;
using Fenneza.Media;
using Fenneza.Remote;
using Microsoft.Win32;
using WpfMedia = System.Windows.Media;
using MediaStore = Fenneza.Media.MediaStore;
using Fenneza.Text;

namespace Fenneza;

public partial class MainWindow : IRemoteHost
{
    private void StartGridZoom()
    {
        // The saved width is clamped to 120–420 before both the resources and the slider receive
        // it.
        double cell = Math.Clamp(settings.GridCellWidth, 120, 420);
        ApplyCellWidth(cell);
        GridZoom.Value = cell;
        // Set only after the slider value is assigned, so the ValueChanged it raises is ignored by
        // OnGridZoom and does not start a save.
        zoomReady = true;
    }

    private void ApplyCellWidth(double width)
    {
        Resources["SlideCellWidth"] = width;
        Resources["SlideThumbWidth"] = width;
        // Thumbnails keep a 16:9 shape, so a 320 cell gives a 180 high thumbnail.
        Resources["SlideThumbHeight"] = width * 9 / 16;
    }

    private void OnGridZoom(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!zoomReady) return;
        // Rounding keeps the resources on whole pixels. Restarting zoomSave on every change means
        // it only fires once changes stop for its interval.
        ApplyCellWidth(Math.Round(e.NewValue));
        zoomSave.Stop();
        zoomSave.Start();
    }

    private void OnGridWheel(object sender, MouseWheelEventArgs e)
    {
        // Only Ctrl on its own zooms. Any other wheel use falls through as normal scrolling.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        // Each notch moves 20 within the slider's range. Setting Value goes through OnGridZoom,
        // which applies the width and restarts the save.
        GridZoom.Value = Math.Clamp(GridZoom.Value + (e.Delta > 0 ? 20 : -20), GridZoom.Minimum, GridZoom.Maximum);
        e.Handled = true;
    }

    private void ApplyLoudnessMatch()
    {
        // The target is updated on every call, and null switches matching off, even when no
        // measuring pass is started below.
        Music.SetLoudnessTarget(settings.LoudnessMatch ? LoudnessTarget : null);
        // measuring holds the running pass, so a second call cannot start a parallel one.
        if (!settings.LoudnessMatch || measuring != null) return;
        measuring = MeasureLoudness();
    }

    private async Task MeasureLoudness()
    {
        try
        {
            // The folder walk runs on the thread pool. Everything after the await returns to the
            // caller's context.
            var files = await Task.Run(() => MusicFiles().ToList());
            // Files that already have a stored loudness are skipped. So are files that failed
            // earlier in this run.
            var waiting = files.Where(p => AudioDetails.LoudnessOf(p) is null && !unmeasurable.Contains(p)).ToList();
            foreach (string path in waiting)
            {
                // Stops when matching is switched off or while on air. Files left over are picked
                // up by the next ApplyLoudnessMatch call.
                if (!settings.LoudnessMatch || OnAir) break;
                double? lufs;
                try { lufs = await Task.Run(() => AudioAnalysis.Read(path).Loudness); }
                catch (Exception error)
                {
                    unmeasurable.Add(path); // 몇 번을 묻든 안 되는 것 — 알림은 딱 한 번.
                    // Engine failures are only remembered, not logged.
                    if (error is not Engine.EngineException) AppLog.Note("music", $"음량을 재지 못함 · {Path.GetFileName(path)} · {error.GetType().Name} · {error.Message}");
                    continue;
                }
                // A read that gives no loudness is treated like a failure, so the file is not
                // asked again this run.
                if (lufs is { } value) LoudnessMeasured(path, value);
                else unmeasurable.Add(path);
            }
            // The count is of files queued for this pass, including any left after an early stop.
            AppLog.Note("music", $"음량 맞추기 · {waiting.Count}곡 잼");
        }
        finally { measuring = null; }
    }

    private void LoudnessMeasured(string path, double lufs)
    {
        // Infinite values are dropped before anything is stored or passed on.
        if (!double.IsFinite(lufs)) return; // 아주 조용한 곡은 무한대가 된다.
        // Writes only when the value differs from the stored one. A failed save shows a status
        // message once per run, and Music still receives the value below.
        if (AudioDetails.LoudnessOf(path) != lufs && !AudioDetails.SetLoudness(path, lufs) && !loudnessUnsavedSaid)
        {
            loudnessUnsavedSaid = true; // 그 뒤로는 또 알리지 않는다 — 다음 실행 때 다시 잰다.
            Status.Text = KoreanText.KeepAll("잰 음량을 저장하지 못했습니다" + (AudioDetails.Problem is { } s ? $" · {s}" : "") + " — 다음 실행 때 다시 잽니다");
        }
        Music.LoudnessMeasured(path, lufs);
    }

    private IEnumerable<string> MusicFiles()
    {
        // The list is materialised inside the try, so errors raised while enumerating are caught
        // here too. Files whose names start with a dot are skipped.
        IEnumerable<string> Read(string folder)
        {
            try { return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Where(f => !Path.GetFileName(f).StartsWith('.') && MediaStore.Sounds.Contains(Path.GetExtension(f).ToLowerInvariant())).ToList(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return []; }
        }
        // The app's own music folder comes first, then linked folders that exist. Duplicates are
        // removed ignoring case, keeping the first path seen.
        string sorted = Path.Combine(AppPaths.Root, "음악");
        return (Directory.Exists(sorted) ? Read(sorted) : [])
            .Concat(settings.LinkedMediaFolders.Where(Directory.Exists).SelectMany(Read))
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private QuickEditWindow.Slide? LoupeFor(SlideItem item, FrameworkElement cell)
    {
        // Without an engine or a live song there is nothing to draw, and the caller gets no loupe.
        if (engine is null || live?.Song is not { } song) return null;
        try
        {
            var scene = live.Thumbnail(item.Index);
            var size = scene["slide"]?["size"] as JsonArray;
            // Slide size is read from the scene and falls back to 1920×1080 when missing or not
            // positive.
            double width = size?[0]?.GetValue<double>() ?? 1920, height = size?[1]?.GetValue<double>() ?? 1080;
            if (width <= 0 || height <= 0) { width = 1920; height = 1080; }
            // The loupe is the cell's width, at least 200, times LoupeFactor, with the slide's
            // aspect kept. A 1920×1080 slide drawn 600 wide gives a height of 338 and a scale of
            // 0.3125.
            double pixels = Math.Round(Math.Max(cell.ActualWidth, 200) * LoupeFactor), shotHeight = Math.Round(pixels * height / width);
            double scale = pixels / width;
            var look = LookOf(scene, scale);
            var still = Bare(scene, song, item.Index, (int)pixels, (int)shotHeight);
            return new QuickEditWindow.Slide(new Size(pixels, shotHeight), still, look);
        }
        catch (Exception error) when (error is EngineException or InvalidOperationException or FormatException) { AppLog.Note("quickedit", $"돋보기 못 만듦 · {error.Message}"); return null; }
    }

    /// <summary>
    /// 본문 상자의 자리·글씨 모양.
    /// </summary>
    private static QuickEditWindow.Look LookOf(JsonObject scene, double scale)
    {
        var boxes = scene["slide"]?["boxes"] as JsonArray;
        // The first box whose text is not blank is the one the loupe edits.
        var box = boxes?.OfType<JsonObject>().FirstOrDefault(b => !string.IsNullOrWhiteSpace(b["text"]?.GetValue<string>()));
        JsonArray? frame = box?["frame"] as JsonArray;
        if (frame == null || frame.Count != 4) return null;
        // frame is x, y, width, height in slide units. Each is multiplied by the loupe scale.
        var rect = new Rect(frame[0]!.GetValue<double>() * scale, frame[1]!.GetValue<double>() * scale,
                            frame[2]!.GetValue<double>() * scale, frame[3]!.GetValue<double>() * scale);
        var run = box!["runs"] as JsonArray;
        // Font size comes from the first run, or 48 if none, and is scaled the same way.
        double size = (double)(run?.OfType<JsonObject>().FirstOrDefault()?["font"]?["size"]?.GetValue<double>() ?? 48) * scale;
        var (family, weight) = FontOf(run?.OfType<JsonObject>().FirstOrDefault()?["font"]?["file"]?.GetValue<string>());
        // Stored colour is red, green, blue, alpha in 0–1. It is reordered into WPF's alpha-first
        // form.
        var color = run?.OfType<JsonObject>().FirstOrDefault()?["color"] is JsonArray c && c.Count == 4
            ? WpfMedia.Color.FromArgb(Byte(c[3]!.GetValue<double>()), Byte(c[0]!.GetValue<double>()), Byte(c[1]!.GetValue<double>()), Byte(c[2]!.GetValue<double>())) // 0~1 다.
            : WpfMedia.Colors.White;
        // Nearly transparent text, alpha below 40 of 255, falls back to white.
        if (color.A < 40) color = WpfMedia.Colors.White;
        var brush = new WpfMedia.SolidColorBrush(color);
        // Frozen so the brush can be shared and cannot change afterwards.
        brush.Freeze();
        // Missing or unknown alignment becomes centred, and vertical alignment does the same
        // below.
        var alignment = run?.OfType<JsonObject>().FirstOrDefault()?["paragraph"]?["alignment"]?.GetValue<string>() switch
        {
            "left" or "natural" => TextAlignment.Left,
            "right" => TextAlignment.Right,
            "justified" => TextAlignment.Justify,
            _ => TextAlignment.Center,
        };
        var vertical = box["verticalAlignment"]?.GetValue<string>() switch
        {
            "top" => VerticalAlignment.Top,
            "bottom" => VerticalAlignment.Bottom,
            _ => VerticalAlignment.Center,
        };
        return new QuickEditWindow.Look(rect, family, size, brush, alignment, vertical, weight);
    }

    private static (WpfMedia.FontFamily Face, FontWeight Weight) FontOf(string? file)
    {
        // A missing font file gives Malgun Gothic SemiBold, and that result is not cached.
        if (string.IsNullOrEmpty(file) || !File.Exists(file)) return (new WpfMedia.FontFamily("Malgun Gothic"), FontWeights.SemiBold);
        // Cached results include the fallbacks stored in the catch, so a bad file is only opened
        // once.
        if (loupeFonts.TryGetValue(file, out var known)) return known;
        try
        {
            var typeface = new WpfMedia.GlyphTypeface(new Uri(file));
            // The Win32 family name is preferred. Otherwise the first family name is used.
            string family = typeface.Win32FamilyNames.Values.FirstOrDefault() ?? typeface.FamilyNames.Values.First();
            // The trailing separator makes the Uri a folder base. "./#family" is WPF's syntax for
            // a font family inside that folder.
            string folder = Path.GetDirectoryName(Path.GetFullPath(file))!.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return loupeFonts[file] = (new WpfMedia.FontFamily(new Uri(folder), "./#" + family), typeface.Weight);
        }
        catch (Exception error) when (error is IOException or FileFormatException or UriFormatException or UnauthorizedAccessException or ArgumentException)
        {
            return loupeFonts[file] = (new WpfMedia.FontFamily("Malgun Gothic"), FontWeights.SemiBold);
        }
    }

    // 0~1 채널에서 255로.
    private static byte Byte(double value) => (byte)Math.Round(Math.Clamp(value, 0, 1) * 255);

    /// <summary>
    /// 글씨·상자를 장면에서 빼고(돋보기가 그 자리에 따로 그림) 정지 사진으로 만든다.
    /// </summary>
    private WpfMedia.ImageSource? Bare(JsonObject scene, SongDetail song, int index, int width, int height)
    {
        // Works on a deep copy, so the thumbnail scene the caller holds is left untouched.
        if (scene.DeepClone() is not JsonObject bare || bare["slide"] is not JsonObject slide) return null;
        slide["boxes"] = new JsonArray();
        // Non-text items are cloned again because a JSON node that already has a parent cannot be
        // added to another array.
        if (slide["items"] is JsonArray items) slide["items"] = new JsonArray([.. items.Where(i => i?["kind"]?.GetValue<string>() != "text").Select(i => i!.DeepClone())]);
        // An existing still image on the song's slide replaces the scene background, fitted as
        // "fill" unless a fit is given.
        if (index < song.Slides.Count && song.Slides[index].Background is { Exists: true, Kind: "image" } still)
        {
            bare["background"] = still.Path;
            bare["backgroundFit"] = still.Fit ?? "fill";
        }
        LeaveOutCloud(bare);
        // With a clip under the slide, an empty image is returned at once. FillWithClip fills it
        // later without being awaited.
        if (ClipUnder(index) is { } clip) { var image = new WpfMedia.DrawingImage(); FillWithClip(image, clip, width, height); return image; }
        // With neither background nor video, the shared checkerboard is returned instead of a
        // render.
        if (bare["background"] == null && bare["video"] == null) return Checkerboard;
        var picture = Picture(width, height);
        picture.Lock();
        // The engine writes straight into the back buffer while it is locked. The whole area is
        // then marked dirty so WPF picks up the pixels.
        try { engine.RenderStill(bare, width, height, picture.BackBuffer, picture.BackBufferStride); picture.AddDirtyRect(new(0, 0, width, height)); }
        finally { picture.Unlock(); }
        picture.Freeze();
        return picture;
    }

    private static async Task FillWithClip(WpfMedia.DrawingImage image, (string Path, bool Flip) clip, int width, int height)
    {
        // The frame is grabbed on the thread pool. If none comes back, the image stays empty.
        var still = await Task.Run(() => Pictures.ClipStill(clip.Path, width, height, clip.Flip));
        if (still != null) image.Drawing = new WpfMedia.ImageDrawing(still, new(0, 0, width, height));
    }

    private MediaNames MediaNames => mediaNames ??= new MediaNames(Path.Combine(AppPaths.Support, "media-names.json"));

    /// <summary>
    /// An unparseable setting sorts by name.
    /// </summary>
    private MediaSort ChosenMediaSort => Enum.TryParse(settings.MediaSort, out MediaSort sort) ? sort : MediaSort.Name;

    private List<string> SortedMedia(List<string> files)
    {
        MediaSort sort = ChosenMediaSort;
        ShowMediaSort();
        // Durations are only fetched for duration sort. Files not read yet get a null duration
        // until ReadDurations redraws.
        if (sort == MediaSort.Duration) ReadDurations(files);
        // Custom order ignores the descending flag.
        var sorted = MediaSorting.Sorted(files, sort, sort != MediaSort.Custom && settings.MediaSortDescending, file =>
        {
            FileInfo? info = null;
            try { info = new FileInfo(file); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException) { }
            DateTime modified = info?.LastWriteTimeUtc ?? default;
            // A cached duration counts only while the file's write time matches the one it was
            // read with.
            double? duration = durations.TryGetValue(file, out var known) && known.Item1 == modified ? known.Item2 : null;
            return new MediaSortKey(MediaNames.NameOf(file), info is { Exists: true } ? info.Length : 0, modified, duration);
        });
        // For Custom, the stored order for the current source and shelf is applied on top of the
        // sorted list.
        return sort != MediaSort.Custom ? sorted : MediaOrders.Ordered(sorted, OrderKey);
    }

    private MediaOrders MediaOrders => mediaOrders ??= new MediaOrders(Path.Combine(AppPaths.Support, "media-order.json"));

    /// <summary>
    /// With no media source and shelf "음악", the key is "all|음악".
    /// </summary>
    private string OrderKey => (mediaSource ?? "all") + "|" + shelf;

    private (MediaTile Tile, bool After)? OrderTarget(DragEventArgs e)
    {
        // Reordering is refused on the "공유" shelf.
        if (!e.Data.GetDataPresent(MediaTileDrag) || shelf == "공유") return null;
        // Walks up visual parents to the tile or row under the pointer, stopping at any non-visual
        // node.
        for (var node = e.OriginalSource as DependencyObject; node != null; node = node is WpfMedia.Visual ? WpfMedia.VisualTreeHelper.GetParent(node) : null)
        {
            if (node is FrameworkElement { DataContext: MediaTile tile, Name: "Tile" or "Row" } element)
            {
                Point at = e.GetPosition(element);
                // The music shelf is a vertical list, so it is split by height. Other shelves are
                // split by width.
                bool after = shelf == "음악" ? at.Y > element.ActualHeight / 2 : at.X > element.ActualWidth / 2;
                return (tile, after);
            }
        }
        return null;
    }

    private void OnBinOrderDragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(MediaTileDrag)) return;
        string? dragged = e.Data.GetData(MediaTileDrag) as string;
        var target = OrderTarget(e);
        foreach (MediaTile tile in backgrounds.Concat(tracks))
            tile.DropSide = target is { } t && ReferenceEquals(t.Tile, tile) && !string.Equals(tile.Path, dragged, StringComparison.OrdinalIgnoreCase) ? (t.After ? 1 : -1) : 0;
        e.Effects = target.HasValue ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnBinOrderDragLeave(object sender, DragEventArgs e)
    {
        foreach (MediaTile tile in backgrounds.Concat(tracks)) tile.DropSide = 0;
    }

    private void OnBinOrderDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(MediaTileDrag)) return;
        e.Handled = true;
        // Drop markers are cleared before any early return.
        OnBinOrderDragLeave(sender, e);
        if (OrderTarget(e) is not { } target || e.Data.GetData(MediaTileDrag) is not string dragged) return;
        List<string> shown = (shelf == "음악" ? tracks : backgrounds).Select(t => t.Path).ToList();
        List<string> moved = MediaOrders.Moving(shown, dragged, target.Tile.Path, target.After);
        // A drop that leaves the order unchanged saves nothing.
        if (moved.SequenceEqual(shown)) return;
        // An open media list has its own order updated. Otherwise the order is saved under
        // OrderKey and the sort switches to Custom so it shows.
        if (mediaList is { } id && MediaLists.Find(id) is { } list)
            MediaLists.Reorder(id, MediaOrders.Merge(list.Paths, moved));
        else
        {
            MediaOrders.Set(OrderKey, MediaOrders.Merge(shelfOrdered, moved));
            if (ChosenMediaSort != MediaSort.Custom)
            {
                settings.MediaSort = "Custom";
                settings.Save();
            }
        }
        ShowBackgrounds();
    }

    private void ReadDurations(List<string> files)
    {
        // A file needs reading when it is a clip or sound with no cached duration matching its
        // current write time.
        var missing = files.Where(f => (MediaStore.KindOf(f) == MediaStore.Kind.Clip || MediaStore.Sounds.Contains(Path.GetExtension(f).ToLowerInvariant()))
            && !(durations.TryGetValue(f, out var known) && known.Item1 == File.GetLastWriteTimeUtc(f))).ToList();
        // Only one read runs at a time, and files asked for meanwhile are not queued.
        if (missing.Count == 0 || readingDurations) return;
        readingDurations = true;
        Task.Run(() =>
        {
            var read = new List<(string, DateTime, double?)>();
            foreach (string file in missing)
                read.Add((file, File.GetLastWriteTimeUtc(file), CloudFiles.IsOnlineOnly(file) ? null : VideoStills.Duration(file)));
            return read;
        }).ContinueWith(task => Dispatcher.BeginInvoke(new Action(() =>
        {
            // The flag is reset even when the read failed, though nothing is cached then.
            readingDurations = false;
            if (!task.IsCompletedSuccessfully) return;
            foreach (var (file, modified, seconds) in task.Result) durations[file] = (modified, seconds);
            ShowBackgrounds();
        })), TaskScheduler.Default);
    }

    private void ShowMediaSort()
    {
        // Custom order shows no direction arrow.
        MediaSortButton.Content = ChosenMediaSort == MediaSort.Custom
            ? MediaSorting.Label(MediaSort.Custom)
            : MediaSorting.Label(ChosenMediaSort) + " " + (settings.MediaSortDescending ? "↓" : "↑");
        // Sorting is disabled while a media list is open.
        MediaSortButton.IsEnabled = mediaList is null;
        ShowMediaList();
    }
}
