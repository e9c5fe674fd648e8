/*
 * Handles the slide grid of the open song: clicking, Ctrl/Shift and rubber-band selection,
 * drag-to-reorder, copy, paste, duplicate and delete, undo and redo, and resolution changes for
 * one song or the whole library. The selection is a set of slide indices in chosen, tied to the
 * song path in chosenIn, while anchorPosition keeps the last clicked grid position for Shift
 * ranges. Slide edits go through Arranged. When the library reports a change, it clears the
 * selection, reflows the live state, rebuilds the grid and sends output. GridBuilt reconciles the
 * selection and buttons with a freshly built grid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Fenneza.Engine;
using Fenneza.Library;

namespace Fenneza;

/// 슬라이드 고르기·끌어 옮기기·복사·붙여넣기·되돌리기와 해상도 바꾸기.
public partial class MainWindow
{
    /// <summary>
    /// The selection bar only shows for two or more slides, but adding a group needs just an open
    /// song and one chosen slide.
    /// </summary>
    private void ShowSelection()
    {
        SelectionBar.Visibility = chosen.Count >= 2 ? Visibility.Visible : Visibility.Collapsed;
        SelectionText.Text = $"{chosen.Count}장 선택됨";
        GroupAddButton.IsEnabled = live?.Song != null && chosen.Count >= 1;
    }

    private void GridBuilt()
    {
        var path = live?.Song?.Path;
        // A selection made in another song is discarded, so its indices never point into the wrong
        // slides.
        if (chosenIn != path)
        {
            chosen.Clear();
            anchorPosition = -1;
            chosenIn = path;
        }

        var count = live?.Song?.Slides.Count ?? 0;
        // Drops indices past the end after slides were removed, e.g. with 5 slides the set {2, 6}
        // becomes {2}.
        chosen.RemoveWhere(index => index >= count);
        foreach (var slide in slides)
        {
            slide.IsSelected = chosen.Contains(slide.Index);
        }

        ShowSelection();
        ShowHistory();
        // The label keeps only the text after the last " · ", the shape part, so 1920×1080 shows
        // "16:9"; without a two-number size it falls back to the text "16:9".
        ResolutionButton.IsEnabled = live?.Song?.Size is { Length: 2 };
        ResolutionName.Text = live?.Song?.Size is [var width, var height]
            ? ResolutionLabel(width, height).Split(" · ")[^1]
            : "16:9";
    }

    private void OnSlidePressed(SlideItem item, MouseButtonEventArgs e)
    {
        // For an item where Elsewhere is true, the press is only recorded so mouse-up can open it;
        // selection is left alone.
        if (Elsewhere(item))
        {
            slidePress = (item, e.GetPosition(this));
            return;
        }

        var modifiers = Keyboard.Modifiers;
        if (modifiers.HasFlag(ModifierKeys.Control))
        {
            // Ctrl toggles the clicked index and moves the anchor there.
            if (!chosen.Remove(item.Index))
            {
                chosen.Add(item.Index);
            }
            anchorPosition = item.Position;
            ChooseSlides(chosen.ToList());
            return;
        }

        if (modifiers.HasFlag(ModifierKeys.Shift) && anchorPosition >= 0)
        {
            // Shift selects every item whose Position lies between the anchor and the click,
            // inclusive; anchor 2 and a click on 5 picks positions 2 to 5. The anchor itself stays
            // put.
            var from = Math.Min(anchorPosition, item.Position);
            var to = Math.Max(anchorPosition, item.Position);
            ChooseSlides(slides.Where(s => s.Position >= from && s.Position <= to).Select(s => s.Index));
            return;
        }

        // Pressing a slide that is already chosen keeps the whole selection, so a following drag
        // can move all of it.
        if (!chosen.Contains(item.Index))
        {
            ChooseSlides([item.Index]);
        }
        anchorPosition = item.Position;
        slidePress = (item, e.GetPosition(this));
    }

    private void OnSlideMouseUp(object sender, MouseButtonEventArgs e)
    {
        // A click only completes when the release lands on the same item that was pressed and no
        // drag started, because OnSlideMove clears slidePress once a drag begins.
        if (slidePress is not { } press
            || sender is not FrameworkElement { DataContext: SlideItem item }
            || !ReferenceEquals(press.Item1, item)
            || live == null)
        {
            slidePress = null;
            return;
        }

        slidePress = null;
        e.Handled = true;
        if (Elsewhere(item))
        {
            OpenBrowsed(item);
            return;
        }

        // A plain click narrows a multi-selection to the clicked slide, then selects it live by
        // Position and sends.
        if (chosen.Count > 1)
        {
            ChooseSlides([item.Index]);
        }
        live.Select(item.Position);
        Send();
    }

    private void OnSlideMove(object sender, MouseEventArgs e)
    {
        // Moving without the left button means the press is over, so a later mouse-up must not
        // count as a click.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            slidePress = null;
            return;
        }

        if (slidePress is not { } press || sender is not FrameworkElement source || Elsewhere(press.Item1))
        {
            return;
        }

        var moved = e.GetPosition(this) - press.Item2;
        // Movement within the system drag threshold is still treated as a click in progress.
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        slidePress = null;
        // The drag carries the whole selection if the pressed slide is part of it, otherwise only
        // that slide. DoDragDrop returns only after the drop ends, so the drop markers are cleared
        // afterwards.
        List<int> dragged = chosen.Contains(press.Item1.Index) ? Selection : [press.Item1.Index];
        DragDrop.DoDragDrop(source, new DataObject(SlideDrag, dragged.ToArray()), DragDropEffects.Move);
        MarkDrop(null, 0);
    }

    /// <summary>
    /// At most one item gets a side marker: -1 for its left half, 1 for its right half, 0 for none.
    /// </summary>
    private void MarkDrop(SlideItem over, int side)
    {
        foreach (var slide in slides)
        {
            slide.DropSide = ReferenceEquals(slide, over) ? side : 0;
        }
    }

    private void BeginBand(Point at)
    {
        bandFrom = at;
        bandDrawn = false;
        // Capturing the grid's parent subtree keeps move and release events coming even when the
        // pointer leaves the grid.
        Mouse.Capture(SlideGrid.Parent as IInputElement, CaptureMode.SubTree);
    }

    private void OnGridMove(object sender, MouseEventArgs e)
    {
        if (bandFrom is not { } from)
        {
            return;
        }

        if (e.LeftButton != MouseButtonState.Pressed)
        {
            EndBand(false);
            return;
        }

        var at = e.GetPosition(BandLayer);
        // Until the band has been drawn once, small moves within the drag threshold are ignored.
        // After that, every move redraws it.
        if (!bandDrawn
            && Math.Abs(at.X - from.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(at.Y - from.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        bandDrawn = true;
        // Rect built from two points is normalized, so dragging up or to the left still gives a
        // positive width and height.
        var box = new Rect(from, at);
        Canvas.SetLeft(Band, box.X);
        Canvas.SetTop(Band, box.Y);
        Band.Width = box.Width;
        Band.Height = box.Height;
        Band.Visibility = Visibility.Visible;

        // A cell counts when its bounds, mapped into BandLayer coordinates, intersect the band.
        // Items without a generated container or with zero width are skipped.
        var inside = slides
            .Where(s => SlideGrid.ItemContainerGenerator.ContainerFromItem(s) is FrameworkElement cell
                && cell.ActualWidth > 0
                && new Rect(cell.TransformToVisual(BandLayer).Transform(new Point(0, 0)), new Size(cell.ActualWidth, cell.ActualHeight)).IntersectsWith(box))
            .Select(s => s.Index);
        // Holding Ctrl adds the banded slides to the existing selection; otherwise the band
        // replaces it.
        ChooseSlides(Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ? chosen.Union(inside).ToList() : inside.ToList());
    }

    private void OnGridRelease(object sender, MouseButtonEventArgs e)
    {
        if (bandFrom.HasValue)
        {
            EndBand(true);
        }
    }

    private void EndBand(bool released)
    {
        // A band that was never drawn means the user just clicked empty grid space.
        var clicked = !bandDrawn;
        bandFrom = null;
        bandDrawn = false;
        Band.Visibility = Visibility.Collapsed;
        Mouse.Capture(null);
        // Only a completed plain click, without Ctrl, on empty space changes anything.
        if (!released || !clicked || live == null)
        {
            return;
        }

        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            return;
        }

        // Clearing a multi-selection also removes a staged preview slide or blank. A click with
        // one or no slide chosen instead stages a blank in preview mode.
        var hadMany = chosen.Count > 1;
        ChooseSlides([]);
        if (hadMany)
        {
            if (live.PreviewMode && (live.PreviewPosition.HasValue || live.PreviewBlank))
            {
                live.ClearStagedSlide();
                Send();
            }
        }
        else if (live.PreviewMode)
        {
            live.StageBlank();
            Send();
        }
    }

    /// 끌고 있는 슬라이드가 놓일 쪽을 그 칸에 표시한다.
    private void OnSlideDragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(SlideDrag) || sender is not FrameworkElement { DataContext: SlideItem item } cell)
        {
            return;
        }

        // The right half of a cell marks a drop after it, the left half before it; items where
        // Elsewhere is true refuse the drop.
        e.Effects = Elsewhere(item) ? DragDropEffects.None : DragDropEffects.Move;
        MarkDrop(Elsewhere(item) ? null : item, e.GetPosition(cell).X > cell.ActualWidth / 2 ? 1 : -1);
        e.Handled = true;
    }

    private void OnSlideDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(SlideDrag) || sender is not FrameworkElement { DataContext: SlideItem item } cell)
        {
            return;
        }

        e.Handled = true;
        MarkDrop(null, 0);
        if (!Elsewhere(item))
        {
            DropSlides(e, item, cell);
        }
    }

    private void DropSlides(DragEventArgs e, SlideItem target, FrameworkElement cell)
    {
        if (e.Data.GetData(SlideDrag) is not int[] moving || live?.Song is not { } song)
        {
            return;
        }

        // Finds the group whose index range contains the target. If ranges overlap, the last match
        // wins, and a target in no group cancels the drop.
        var groups = song.Groups;
        var group = -1;
        for (var i = 0; i < groups.Count; i++)
        {
            if (target.Index >= groups[i].First && target.Index < groups[i].First + groups[i].Count)
            {
                group = i;
            }
        }
        if (group < 0)
        {
            return;
        }

        var after = e.GetPosition(cell).X > cell.ActualWidth / 2;
        // The insert point is relative to the group: a group starting at index 4 and a drop on the
        // right half of slide 6 gives at = 3.
        var at = target.Index - groups[group].First + (after ? 1 : 0);
        Arranged(() => library.MoveSlides(song.Path, moving, group, at));
    }

    /// <summary>
    /// The change returns whether the song was modified. On false, the optional refused text goes
    /// to the status bar, and an EngineException's message is shown instead of propagating.
    /// </summary>
    private void Arranged(Func<bool> change, string refused = null)
    {
        if (library == null || live?.Song == null)
        {
            return;
        }

        try
        {
            if (change())
            {
                // The selection is cleared because edits shift slide indices, so the old ones
                // would point at other slides.
                chosen.Clear();
                live.Reflowed();
                BuildGrid();
                Send();
            }
            else if (refused != null)
            {
                Status.Text = refused;
            }
        }
        catch (EngineException ex)
        {
            Status.Text = ex.Message;
        }
    }

    private void DeleteChosen()
    {
        var song = live?.Song;
        if (song == null || chosen.Count == 0)
        {
            return;
        }

        // Selection is copied before the lambda runs, so the deleted set is the one chosen at the
        // moment of the command.
        var doomed = Selection;
        Arranged(() => library.DeleteSlides(song.Path, doomed), "곡에는 슬라이드가 한 장은 남아야 합니다");
    }

    private void CopyChosen()
    {
        if (library == null || live?.Song is not { } song || chosen.Count == 0)
        {
            return;
        }

        try
        {
            // Copies are kept in the slideClipboard field, not the system clipboard. PasteSlides
            // later inserts them into whichever song is open.
            slideClipboard = library.CopySlides(song.Path, Selection);
            Status.Text = $"슬라이드 {slideClipboard.Count}장을 복사했습니다 — Ctrl+V로 붙여넣습니다";
        }
        catch (EngineException ex)
        {
            Status.Text = ex.Message;
        }
    }

    private void PasteSlides()
    {
        var copied = slideClipboard;
        if (copied is not { Count: > 0 } || live?.Song is not { } song || song.Groups.Count == 0)
        {
            return;
        }

        int group;
        int at;
        // Pastes right after the highest chosen index inside that slide's group; Math.Min clamps a
        // stale index. Chosen {3, 7} with slide 7 in a group starting at 5 gives at = 3. With
        // nothing chosen, the copies go to the end of the last group.
        if (chosen.Count > 0)
        {
            var last = chosen.Max();
            group = song.Slides[Math.Min(last, song.Slides.Count - 1)].Group;
            at = last - song.Groups[group].First + 1;
        }
        else
        {
            group = song.Groups.Count - 1;
            at = song.Groups[group].Count;
        }

        Arranged(() => library.PasteSlides(song.Path, copied, group, at));
    }

    private void DuplicateChosen()
    {
        var song = live?.Song;
        if (song == null || chosen.Count == 0)
        {
            return;
        }

        var picked = Selection;
        Arranged(() => library.DuplicateSlides(song.Path, picked));
    }

    private void StepHistory(bool redo)
    {
        if (library == null || live?.Song is not { } song)
        {
            return;
        }

        try
        {
            // Undo and redo refresh the grid in the same order as Arranged, but only when the
            // library reports that something changed.
            if ((redo ? library.Redo(song.Path) : library.Undo(song.Path)).Changed)
            {
                chosen.Clear();
                live.Reflowed();
                BuildGrid();
                Send();
                Status.Text = redo ? "다시 실행했습니다" : "편집을 취소했습니다";
            }
        }
        catch (EngineException ex)
        {
            Status.Text = ex.Message;
        }
    }

    /// <summary>
    /// The buttons follow the library's undo and redo counts for the open song and are disabled
    /// when there is no song or the query throws.
    /// </summary>
    private void ShowHistory()
    {
        if (library == null || live?.Song is not { } song)
        {
            UndoButton.IsEnabled = RedoButton.IsEnabled = false;
            return;
        }

        try
        {
            var history = library.History(song.Path);
            UndoButton.IsEnabled = history.Undo > 0;
            RedoButton.IsEnabled = history.Redo > 0;
        }
        catch (EngineException)
        {
            UndoButton.IsEnabled = RedoButton.IsEnabled = false;
        }
    }

    private void OnUndo(object sender, RoutedEventArgs e) => StepHistory(false);

    private void OnRedo(object sender, RoutedEventArgs e) => StepHistory(true);

    private void OnDeleteSelected(object sender, RoutedEventArgs e) => DeleteChosen();

    /// 슬라이드 편집 단축키 — 처리했으면 true, 상관없는 키면 null.
    private bool? ArrangeKey(Key key, ModifierKeys modifiers, bool repeat)
    {
        // Returning null leaves the key to other handlers, including when a list box or its item
        // has focus.
        if (live?.Song == null || Keyboard.FocusedElement is ListBoxItem or ListBox)
        {
            return null;
        }

        var action = KeyMap.ActionFor(key, modifiers);
        if (action == ShortcutAction.DeleteSlides && chosen.Count > 0)
        {
            // Auto-repeat is swallowed for delete, paste, undo and redo but still returns true, so
            // holding the key does not fall through to other handlers. Copy and select-all do run
            // again on repeat.
            if (!repeat)
            {
                DeleteChosen();
            }
            return true;
        }

        // Ctrl+A, Ctrl+Z, Ctrl+Shift+Z and Ctrl+Y are matched directly, not through KeyMap.
        if (key == Key.A && modifiers == ModifierKeys.Control)
        {
            ChooseSlides(slides.Select(s => s.Index));
            return true;
        }

        if (action == ShortcutAction.CopySlides && chosen.Count > 0)
        {
            CopyChosen();
            return true;
        }

        if (action == ShortcutAction.PasteSlides && slideClipboard is { Count: > 0 })
        {
            if (!repeat)
            {
                PasteSlides();
            }
            return true;
        }

        if (key == Key.Z && modifiers == ModifierKeys.Control)
        {
            if (!repeat)
            {
                StepHistory(false);
            }
            return true;
        }

        if ((key == Key.Z && modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            || (key == Key.Y && modifiers == ModifierKeys.Control))
        {
            if (!repeat)
            {
                StepHistory(true);
            }
            return true;
        }

        return null;
    }

    private static string ResolutionLabel(double width, double height)
    {
        // The ratio is compared with a 0.02 tolerance: 1920×1080 gives 1.778 and "1920×1080 ·
        // 16:9", and 1280×1024 gives "1280×1024 · 1.25:1". A zero height yields "0.00:1".
        var ratio = height > 0 ? width / height : 0;
        var shape = Math.Abs(ratio - 16.0 / 9) < 0.02 ? "16:9"
            : Math.Abs(ratio - 4.0 / 3) < 0.02 ? "4:3"
            : $"{ratio:0.00}:1";
        return $"{width:0}×{height:0} · {shape}";
    }

    private async void ChangeResolution(SongDetail song, double width, double height)
    {
        if (library == null)
        {
            return;
        }

        // Collects the slide positions whose background cue uses Fit "fit". Then, on a worker
        // thread, it keeps those whose media is not upright and passes them to Resize as the wide
        // list.
        var shown = song.Slides
            .Select((s, k) => (Index: k, Cue: s.Background))
            .Where(p => p.Cue is { Fit: "fit" })
            .ToList();
        var wide = await Task.Run(() => shown.Where(p => !MediaShape.Upright(p.Cue.Path)).Select(p => p.Index).ToList());
        Arranged(() => library.Resize(song.Path, width, height, wide));
    }

    private void OnResolution(object sender, RoutedEventArgs e)
    {
        if (live?.Song is not { Size: { Length: 2 } } song)
        {
            return;
        }

        var menu = new ContextMenu { PlacementTarget = ResolutionButton, Placement = PlacementMode.Bottom };
        menu.Items.Add(new MenuItem { Header = "현재: " + ResolutionLabel(song.Size[0], song.Size[1]), IsEnabled = false });
        menu.Items.Add(new Separator());
        foreach (var (width, height) in Resolutions)
        {
            // The song's current size, matched within half a unit, is listed but disabled.
            var current = Math.Abs(song.Size[0] - width) < 0.5 && Math.Abs(song.Size[1] - height) < 0.5;
            menu.Items.Add(Entry(ResolutionLabel(width, height), !current, () => ChangeResolution(song, width, height)));
        }

        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = "라이브러리 전체를 이 비율로", IsEnabled = false });
        foreach (var (width, height) in Resolutions)
        {
            // Library-wide entries are always enabled. The returned task is discarded, and
            // ResizeLibrary reports its own outcome in the status bar.
            menu.Items.Add(Entry("모든 곡 " + ResolutionLabel(width, height) + "…", true, () => _ = ResizeLibrary(width, height)));
        }
        menu.IsOpen = true;
    }

    private async Task ResizeLibrary(double width, double height)
    {
        if (library == null || live == null)
        {
            return;
        }

        // A library-wide resize is refused while output is on air.
        if (OnAir)
        {
            Status.Text = "송출 중에는 라이브러리 전체를 바꾸지 않습니다 — 송출을 멈춘 뒤 다시 해 주세요";
            return;
        }

        var label = ResolutionLabel(width, height);
        if (MessageBox.Show(
                this,
                "라이브러리 전체를 " + label + "로 바꿀까요?\n\n이미 그 비율인 곡은 건너뜁니다. 바뀌는 곡은 원본이 'Fenneza 백업' 폴더에 먼저 복사됩니다. 되돌리려면 그 폴더에서 가져와야 합니다.",
                "라이브러리 전체 해상도",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning,
                MessageBoxResult.Cancel) != MessageBoxResult.OK)
        {
            return;
        }

        // Each run gets its own backup folder, named with a timestamp down to the minute.
        var backup = Path.Combine(AppPaths.Store, "Fenneza 백업", $"해상도 바꾸기 {DateTime.Now:yyyy-MM-dd HHmm}");
        Status.Text = "모든 곡을 " + label + "로 바꾸는 중…";

        LibraryResizeResult result;
        try
        {
            result = await Task.Run(() =>
            {
                // The work runs on a separate library instance disposed when the task ends.
                // Progress is posted back through the Dispatcher, and the predicate matches the
                // on-air song path case-insensitively.
                using var separate = SeparateLibrary();
                return LibraryResize.All(
                    separate,
                    AppPaths.Songs,
                    width,
                    height,
                    backup,
                    done => Dispatcher.BeginInvoke(() => Status.Text = $"모든 곡을 {label}로 바꾸는 중… {done}곡"),
                    path => string.Equals(onAirSong, path, StringComparison.OrdinalIgnoreCase));
            });
        }
        catch (EngineException ex)
        {
            Status.Text = ex.Message;
            return;
        }

        var changed = result.Changed;
        var skipped = result.Skipped;
        var failed = result.Failed;
        // The open song's path is remembered so it can be reopened after the library is refreshed.
        var open = live.Song?.Path;
        library.Refresh();
        ShowSongs();
        if (open != null)
        {
            Open(open);
        }

        // On failures, only the first three failed entries are named.
        Status.Text = failed.Count == 0
            ? $"{changed}곡을 {label}로 바꿨습니다. {skipped}곡은 이미 그 비율입니다. 원본: Fenneza 백업\\{Path.GetFileName(backup)}"
            : $"{changed}곡을 바꿨고 {failed.Count}곡은 실패했습니다: {string.Join(", ", failed.Take(3))}";
        Diagnostics.AppLog.Note("library", $"전체 해상도 {label} · 바꿈 {changed} · 건너뜀 {skipped} · 실패 {failed.Count}");
    }

    private static MenuItem Entry(string header, bool enabled, Action act)
    {
        // Builds a menu item that runs the given action on click.
        var item = new MenuItem { Header = header, IsEnabled = enabled };
        item.Click += (_, _) => act();
        return item;
    }

    private void OnMoveToGroup(object sender, RoutedEventArgs e)
    {
        if (live?.Song is not { } song)
        {
            return;
        }

        // The menu offers the existing groups plus a new group of each part kind, all acting on a
        // snapshot of the current selection.
        var menu = new ContextMenu { PlacementTarget = MoveToGroupButton, Placement = PlacementMode.Bottom };
        var picked = Selection;
        AddGroupTargets(menu.Items, song, picked);
        menu.Items.Add(new Separator());
        foreach (var (kind, paint) in PartKinds)
        {
            menu.Items.Add(Entry("새 그룹: " + kind, true, () => Arranged(() => library.MoveToNewGroup(song.Path, picked, kind, paint))));
        }
        menu.IsOpen = true;
    }
}
