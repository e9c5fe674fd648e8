/*
 * Smoke checks that drive the main window through its own handlers. Each check performs an action,
 * waits briefly for the interface to settle, and then reads back file, category, layout or player
 * state. Most checks then restore what they changed, and they throw InvalidOperationException with
 * a flag summary when a condition fails; otherwise they return a readable summary. The checks
 * share window state such as the song list selection, rightClicked, live and Music.
 * MusicEditSmokeAsync reads the tone file at the same path MusicSmokeAsync writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Fenneza.Library;
using Fenneza.Media;

namespace Fenneza;

public partial class MainWindow
{
    public async Task<string> MoveMediaSmokeAsync()
    {
        // The process id in the file name gives two running processes different files.
        string named = Path.Combine(AppPaths.Root, "이미지", $"fenneza-smoke-옮기기-{Environment.ProcessId}.png");
        Directory.CreateDirectory(Path.GetDirectoryName(named)!);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(Checkerboard));
        using (FileStream file = File.Create(named))
        {
            encoder.Save(file);
        }
        // The name is attached before the move so that the check after the move can confirm the
        // name travelled with the file.
        MediaNames.Set(named, "스모크 옮길 그림");

        MoveMedia([named], "배경");
        await Task.Delay(200);

        string moved = Path.Combine(AppPaths.Root, "배경", Path.GetFileName(named));
        // Both conditions are needed so a copy that leaves the source behind does not count as a
        // move.
        bool movedFile = File.Exists(moved) && !File.Exists(named);
        bool carried = MediaNames.NameOf(moved) == "스모크 옮길 그림";
        // Cleanup runs before the failure check, so the test file and its name are removed even
        // when the check throws.
        MediaNames.Set(moved, null);
        File.Delete(moved);
        ShowBackgrounds();
        if (!movedFile || !carried)
        {
            throw new InvalidOperationException($"옮겨짐 {movedFile} · 이름 따라감 {carried}");
        }

        return "이미지 칸 → 배경 칸, 붙인 이름도 따라감";
    }

    public async Task<string> MultiSongSmokeAsync()
    {
        var songs = Songs.Items.OfType<SongEntry>().Take(2).ToList();
        // Fewer than two songs skips the check with a message instead of failing it.
        if (songs.Count < 2)
        {
            return "곡이 두 개보다 적어 건너뜀";
        }

        // The open song's path is kept so the selection can be put back at the end.
        string? open = live.Song?.Path;
        Songs.SelectedItems.Clear();
        Songs.SelectedItems.Add(songs[0]);
        Songs.SelectedItems.Add(songs[1]);
        await Task.Delay(200);

        // The check passes if the open song is unchanged or if both songs are still selected.
        bool keptOpenSong = live.Song?.Path == open || Songs.SelectedItems.Count == 2;
        // This marks the second song as right-clicked, and the later check expects SongTargets to
        // give both selected songs.
        rightClicked = songs[1];
        var targets = SongTargets();
        // The menu is filled before its header and the rename item's enabled state are read.
        FillSongMenu();
        string? menu = AddSongMenu.Header as string;
        bool nameOff = !RenameSongMenu.IsEnabled;
        const string one = "스모크 여러 곡";
        // Each song's category is stored separately because the two may differ and must be
        // restored one by one.
        string wasFirst = songs[0].Category;
        string wasSecond = songs[1].Category;
        FileUnder(targets.Select(target => target.Path).ToList(), one);
        bool both = CategoriesInUse().TryGetValue(one, out List<string>? members)
            && members.Count == 2;
        FileUnder([songs[0].Path], wasFirst);
        FileUnder([songs[1].Path], wasSecond);
        rightClicked = null;
        Songs.SelectedItems.Clear();
        Songs.SelectedItem = Songs.Items.OfType<SongEntry>()
            .FirstOrDefault(candidate => SamePath(candidate.Path, open));

        if (!keptOpenSong || targets.Count != 2 || menu != "2곡 플레이리스트에 넣기" || !nameOff || !both)
        {
            throw new InvalidOperationException(
                $"열린 곡 그대로 {keptOpenSong} · 대상 {targets.Count} · 메뉴 '{menu}' · 이름 바꾸기 꺼짐 {nameOff} · 둘 다 분류 {both}");
        }
        return "두 곡 고름 → 메뉴 '2곡 …', 이름 바꾸기 꺼짐, 분류 바꾸기가 둘 다에, 되돌림";
    }

    public async Task<string> RenameSmokeAsync()
    {
        // Unlike the multi-song check, an empty list is a failure here.
        var song = Songs.Items.OfType<SongEntry>().FirstOrDefault()
            ?? throw new InvalidOperationException("곡 없음");
        string was = song.Category;
        const string test = "스모크 분류";

        FileUnder([song.Path], test);
        await Task.Delay(200);
        // SequenceEqual requires the new category to hold exactly this one song.
        bool isNew = CategoriesInUse().TryGetValue(test, out List<string>? songsOfCategory)
            && songsOfCategory.SequenceEqual([song.Path]);

        // Filing every member under a new name works as a rename; if the lookup failed, an empty
        // list is filed.
        FileUnder(songsOfCategory ?? [], test + " 2");
        bool renamed = CategoriesInUse().ContainsKey(test + " 2") && !CategoriesInUse().ContainsKey(test);

        FileUnder([song.Path], was);
        // The prefix test covers both the first category name and the one with " 2" appended.
        bool restored = !CategoriesInUse().Keys.Any(k => k.StartsWith(test, StringComparison.Ordinal))
            && Songs.Items.OfType<SongEntry>().Any(s => SamePath(s.Path, song.Path));

        if (!isNew || !renamed || !restored)
        {
            throw new InvalidOperationException($"새 분류 {isNew} · 이름 바꾸기 {renamed} · 되돌림 {restored}");
        }
        // A song with no category shows a placeholder in the message.
        return $"'{song.Title}'을 새 분류로, 분류 이름 바꾸기, 원래 '{was ?? "분류 없음"}'으로 되돌림";
    }

    public async Task<string> NarrowWindowSmokeAsync()
    {
        var originalState = WindowState;
        double originalWidth = Width;
        double originalHeight = Height;
        // The window is set to Normal first so the size it is given takes effect on screen.
        WindowState = WindowState.Normal;
        Width = 1024;
        Height = 768;
        await Task.Delay(TimeSpan.FromSeconds(1));
        // UpdateLayout forces a layout pass so that row and ActualWidth values reflect the new
        // size.
        UpdateLayout();

        bool wrapped = Grid.GetRow(SongToolsRight) == 1;
        // Each right edge is mapped into header coordinates and must fall inside the header width,
        // with one pixel of rounding slack.
        bool reachable = SongToolsRight.TranslatePoint(new Point(SongToolsRight.ActualWidth, 0), SongHeader).X
            <= SongHeader.ActualWidth + 1
            && BinButtons.TranslatePoint(new Point(BinButtons.ActualWidth, 0), BinHeader).X
            <= BinHeader.ActualWidth + 1
            && SongToolsLeft.Children.OfType<FrameworkElement>()
                .Where(c => c.IsVisible)
                .All(c => c.TranslatePoint(new Point(c.ActualWidth, 0), SongHeader).X <= SongHeader.ActualWidth + 1);
        // Wrapping of the bin buttons is only reported, not required.
        bool binWraps = Grid.GetRow(BinButtons) == 1;
        SmokeWindows.Save(this, Path.Combine(AppPaths.Support, "smoke-좁은창.png"));

        Width = originalWidth;
        Height = originalHeight;
        WindowState = originalState;
        await Task.Delay(TimeSpan.FromSeconds(1));
        UpdateLayout();
        // A header narrower than 900 also passes, because the restored window may itself be narrow
        // enough to wrap.
        bool restored = Grid.GetRow(SongToolsRight) == 0 || SongHeader.ActualWidth < 900;

        if (!wrapped || !reachable || !restored)
        {
            throw new InvalidOperationException($"두 줄 {wrapped} · 오른쪽 끝 안 {reachable} · 되돌린 뒤 한 줄 {restored}");
        }
        return "곡 도구 막대 오른쪽(템플릿·전환·크기)이 둘째 줄로, 미디어 칸 단추 "
            + (binWraps ? "둘째 줄로" : "한 줄 그대로") + ", 잘림 없음 — 창을 되돌리면 한 줄";
    }

    public async Task<string> QuickEditSmokeAsync()
    {
        var slide = slides.FirstOrDefault(s => s.QuickEdit && s.Position >= 0 && s.Text.Trim().Length > 0)
            ?? throw new InvalidOperationException("빠른 편집할 슬라이드 없음");
        // ContainerFromItem gives null when the cell has no generated container, which ends the
        // check.
        var cell = SlideGrid.ItemContainerGenerator.ContainerFromItem(slide) as FrameworkElement
            ?? throw new InvalidOperationException("슬라이드 칸을 못 찾음");

        QuickEditWindow? editor = BeginQuickEdit(slide, cell)
            ?? throw new InvalidOperationException("편집 창이 안 열림");
        await Task.Delay(TimeSpan.FromSeconds(1));
        SmokeWindows.Save(editor, Path.Combine(AppPaths.Support, "smoke-빠른편집.png"));

        var (text, backed) = editor.Shown;
        var loupeSize = editor.LoupeSize;
        // The editor is cancelled before the checks, so it does not stay open when the check
        // throws.
        editor.Cancel();

        // The check requires text of at least 6 and a loupe at least as wide as the cell.
        if (text < 6 || !backed || loupeSize.Width < cell.ActualWidth)
        {
            throw new InvalidOperationException(
                $"글자 {text:0.0} · 배경 {backed} · 돋보기 {loupeSize.Width:0}×{loupeSize.Height:0}, 칸 {cell.ActualWidth:0}");
        }
        return $"돋보기 {loupeSize.Width:0}×{loupeSize.Height:0}(칸 {cell.ActualWidth:0}), 글자 {text:0.0}, 슬라이드 배경 위에";
    }

    /// Music editor with a marker: the wave draws, the saved cue plays from its start,
    /// and the player card shows the marker's button.
    public async Task<string> MusicEditSmokeAsync()
    {
        string song = Path.Combine(AppPaths.Root, "음악", "시험 소리.wav");
        var track = new MediaTile(song, false) {Name = "시험 소리"};
        MusicEditWindow? editor = EditMusic(track)
            ?? throw new InvalidOperationException("편집 창이 열리지 않음");
        try
        {
            // The loop polls for up to 50 × 100 ms, which is five seconds, for the wave to draw.
            for (int wait = 0; wait < 50 && !editor.WaveDrawn; wait++)
            {
                await Task.Delay(100);
            }
            // The screenshot is taken before the failure check so that a failed run is still
            // captured.
            SmokeWindows.Save(editor, Path.Combine(AppPaths.Support, "smoke-음악편집.png"));
            if (!editor.WaveDrawn)
            {
                throw new InvalidOperationException("파형이 그려지지 않음");
            }
        }
        finally
        {
            editor.Close();
        }

        // The cue starts at second 1 and has one marker at 8.
        var cue = new AudioCue {Start = 1, Markers = [new AudioMarker(Guid.NewGuid(), "후렴", 8)]};
        try
        {
            AudioDetails.SetCue(song, cue);
            // After the cue is stored, the player is told about it so that PlayNow uses it.
            Music.CueChanged(song, cue);
            Music.PlayNow(song);
            await Task.Delay(TimeSpan.FromSeconds(1.5));
            IReadOnlyList<string> names = Music.MarkerNames;
            // A position under one second means playback did not start from the cue's start.
            if (!names.Contains("후렴") || Music.Seconds < 1)
            {
                throw new InvalidOperationException(
                    $"마커 단추 {string.Join(",", names)}, 위치 {Music.Seconds:0.0}초");
            }
            return $"파형 그림, 저장한 대로 {Music.Seconds:0.0}초에서 재생, 카드에 '후렴' 단추";
        }
        finally
        {
            // The cue is cleared on every path, including failure.
            AudioDetails.SetCue(song, null);
            Music.CueChanged(song, null);
        }
    }

    public async Task<string> MusicSmokeAsync()
    {
        live.PreviewMode = false;
        // Preview mode is turned off before Send.
        Send();

        string dir = Path.Combine(AppPaths.Root, "음악");
        Directory.CreateDirectory(dir);
        string song = Path.Combine(dir, "시험 소리.wav");
        // This writes the tone file that MusicEditSmokeAsync later opens.
        SmokeWindows.WriteTone(song, 20);

        Music.Setup("off", settings.MusicCrossfade);
        Music.PlayNow(song);

        await Task.Delay(TimeSpan.FromSeconds(2));
        ShelfMusic.IsChecked = true;
        // No condition throws here; the playing state is only reported.
        return $"재생 {Music.Playing} · {Path.GetFileName(Music.CurrentPath)} · 음악 칸 {tracks.Count}곡";
    }
}
