/*
 * Smoke checks that drive the main window through its own members (selection lists, playlist
 * store, library, edit history and toggles) and return a short report, throwing
 * InvalidOperationException when what they saw is wrong. Every check reaches window state through
 * the shared main field, and several put things back afterwards by removing added rows, deleting
 * temporary files and switching toggles off. RemoveAndRestoreRows and ServiceTimer need a selected
 * playlist, which AddToPlaylist can create. Small helpers flatten slides, groups and the grid into
 * strings so expectations compare as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Fenneza.Library;
using Fenneza.Media;
using Fenneza.Playlists;

namespace Fenneza;

public partial class MainWindow
{
    /// <summary>Checks that drive the window the way a user would and report what they saw.</summary>
    private sealed partial class SmokeTests
    {
        /// <summary>The last monitor in the stage list opens a stage window and saves a picture of it.</summary>
        internal async Task<string> StageMonitor()
        {
            main.BroadcastOutputs.SelectedIndex = 0;
            main.StageOutputs.SelectedIndex = main.StageOutputs.Items.Count - 1;
            // One second gives the stage window time to open and draw; stageOutput can still be
            // null, so the picture and the report both allow for that.
            await Task.Delay(TimeSpan.FromSeconds(1));
            main.stageOutput?.SavePicture(Path.Combine(AppPaths.Support, "smoke-스테이지.png"));
            return "스테이지 모니터 " + (main.stageOutput == null ? "없음" : "창");
        }

        /// <summary>The first listed Song goes to the top of the selected playlist, or of a new one for today.</summary>
        internal Task<string> AddToPlaylist()
        {
            // Puts the stage list back on its first entry, away from the last one StageMonitor
            // picked.
            main.StageOutputs.SelectedIndex = 0;
            // The pattern both checks that the first row is a SongEntry and binds it, so a missing
            // store, an empty list or another row type all report no song.
            if (main.playlists == null || main.Songs.Items.Count == 0 || main.Songs.Items[0] is not SongEntry song)
                return Task.FromResult("곡 없음");
            // With nothing selected, a playlist named for today is created and used.
            Playlist playlist = main.playlists.Selected ?? main.playlists.Create(TodaysName(), true);
            var item = new PlaylistItem { Path = song.Path, Title = song.Title };
            main.playlists.Insert(playlist.Id, [item], 0);
            main.ShowPlaylists();
            main.ShowPlaylistItems(item.Id);
            // The count already includes the item just inserted at position 0.
            return Task.FromResult($"'{playlist.Name}' {playlist.Items.Count}곡");
        }

        /// <summary>Two of three added rows are removed and restored — the order and the live Song stay.</summary>
        internal Task<string> RemoveAndRestoreRows()
        {
            Playlist? playlist = main.playlists?.Selected;
            if (playlist == null || main.Songs.Items.Count == 0 || main.Songs.Items[0] is not SongEntry song)
                return Task.FromResult("곡 없음");
            // Three copies of the first song titled with suffixes " 0", " 1" and " 2", so rows can
            // be picked and cleaned up by title.
            List<PlaylistItem> added = Enumerable.Range(0, 3)
                .Select(k => new PlaylistItem { Path = song.Path, Title = $"{song.Title} {k}" })
                .ToList();
            main.playlists.Insert(playlist.Id, added, null);
            main.ShowPlaylistItems(null);
            // Titles joined with | capture the order, so the restore can be compared as one
            // string.
            string before = string.Join("|", main.playlists.Selected.Items.Select(i => i.Title));
            int countBefore = main.playlists.Selected.Items.Count;

            // The selection is rebuilt between setting filling and clearing it, so the flag is
            // false again before rows are removed.
            main.filling = true;
            main.PlaylistItems.SelectedItems.Clear();
            // Only the " 0" and " 2" rows are chosen: for a song "A", rows "A 0" and "A 2" go and
            // "A 1" stays.
            foreach (PlaylistRow row in main.PlaylistItems.Items.OfType<PlaylistRow>()
                .Where(r => r.Item.Title.EndsWith(" 0") || r.Item.Title.EndsWith(" 2")))
                main.PlaylistItems.SelectedItems.Add(row);
            main.filling = false;

            // Remembered so the check can prove removing and restoring rows leaves the live song
            // alone.
            string? current = main.live?.Song?.Path;
            main.RemovePlaylistRows(main.RowsToRemove());
            int countRemoved = main.playlists.Selected.Items.Count;
            // The restore handler is called as if its button were clicked, with the window as
            // sender.
            main.OnRestoreRows(main, new RoutedEventArgs());
            string after = string.Join("|", main.playlists.Selected.Items.Select(i => i.Title));

            // ToList takes a snapshot first, because Remove changes the collection being searched.
            foreach (PlaylistItem item in main.playlists.Selected.Items.Where(i => added.Any(a => a.Title == i.Title)).ToList())
                main.playlists.Remove(playlist.Id, item.Id);
            main.ShowPlaylistItems(null);

            // Three is added back after cleanup: with two items at the start, countBefore is 5,
            // two removed leave 3, cleanup leaves 2, and 2 + 3 shows 5.
            string report = $"{countBefore}개 → 둘 빼서 {countRemoved}개 → 되돌려 {main.playlists.Selected.Items.Count + 3}개, 순서 {(after == before ? "그대로" : "다름")}";
            // Fails unless exactly two rows went, the restored order matches, and the live song
            // path is unchanged.
            if (countRemoved != countBefore - 2 || after != before || main.live?.Song?.Path != current)
                throw new InvalidOperationException(report);
            return Task.FromResult(report);
        }

        /// <summary>A five-minute first item shows up in the service timer bar.</summary>
        internal Task<string> ServiceTimer()
        {
            Playlist? playlist = main.playlists?.Selected;
            if (playlist == null || playlist.Items == null || playlist.Items.Count == 0)
                return Task.FromResult("플레이리스트 없음");
            main.settings.ServiceTimer = true;
            // The first item gets five minutes, so the timer bar has a planned length to show.
            main.playlists.SetMinutes(playlist.Id, playlist.Items[0].Id, 5);
            // Opening the first item makes it the one the bar should name.
            main.Open(playlist.Items[0].Path);
            main.OnServiceTimer(main.ServiceTimerButton, new RoutedEventArgs());
            // Refreshes the bar so the texts read next are current.
            main.ShowServiceTimer();
            string report = $"{main.ServicePlan.Text} · {main.ServiceItemTitle.Text} {main.ServiceItemTime.Text} · {main.ServiceLateness.Text}";
            // Passes only when the progress bar is visible and names the first item.
            bool shown = main.ServiceProgress.Visibility == Visibility.Visible && main.ServiceItemTitle.Text == playlist.Items[0].Title;
            // The handler is called again and the setting cleared before any throw, so the window
            // is reset even when the check fails.
            main.OnServiceTimer(main.ServiceTimerButton, new RoutedEventArgs());
            main.settings.ServiceTimer = false;
            main.ShowPlaylistItems(null);
            if (!shown) throw new InvalidOperationException(report);
            return Task.FromResult(report);
        }

        /// <summary>Opening a service-plan file makes a playlist, even for a Song that has no file.</summary>
        internal Task<string> ImportServicePlan()
        {
            string file = Path.Combine(Path.GetTempPath(), "smoke-예배.cuebook");
            // One service with id smoke-1 holding one song item with an empty title and a song
            // entry that has no file.
            File.WriteAllText(file, "{\"church\":{\"id\":\"c\",\"name\":\"시험 교회\"},\"services\":[{\"id\":\"smoke-1\",\"name\":\"시험 예배\",\"startsAt\":\"2026-10-11T02:00:00Z\",\"updatedAt\":1,\n\"items\":[{\"position\":0,\"kind\":\"song\",\"title\":\"\",\"song\":{\"id\":\"s\",\"title\":\"없는 곡\"}}]}]}");
            int before = main.playlists?.Playlists.Count ?? 0;
            // The file is deleted right after, so the import must have read it inside this call.
            main.OpenFiles([file]);
            File.Delete(file);
            // Found by the service id written into the file, not by name.
            Playlist? imported = main.playlists?.Playlists.FirstOrDefault(p => p.CuebookServiceId == "smoke-1");
            if (imported?.Items == null || imported.Items.Count != 1)
                throw new InvalidOperationException("Cuebook 파일로 플레이리스트가 생기지 않음");
            return Task.FromResult($"'{imported.Name}' · 파일 없음 1곡 · 플레이리스트 {before}→{main.playlists.Playlists.Count}");
        }

        /// <summary>Choosing, deleting, undo/redo, copy/paste, duplicating, moving and grouping slides
        /// all show in the grid — on a throwaway Song that is deleted afterwards.</summary>
        internal Task<string> SlideEditing()
        {
            // Throws instead of reporting, since nothing below can run without a library.
            if (main.library == null) throw new InvalidOperationException("라이브러리 없음");
            string? previous = main.live.Song?.Path;
            // Blank lines split the text into five slides, 가 to 마; the first check expects three
            // under 1절 and two under 후렴.
            string path = main.library.NewSong(new NewSongRequest("정리 시험", "1절\r\n가\r\n\r\n나\r\n\r\n다\r\n\r\n후렴\r\n라\r\n\r\n마", null, 2, true, "Pretendard-Bold", null, true, false));
            try
            {
                main.Open(path);
                Expect(SlideText() == "가나다라마", "처음 " + SlideText());

                // Slides 1 and 3 are 나 and 라, so deleting them leaves 가다마 with groups 1절:2 and
                // 후렴:1.
                main.ChooseSlides([1, 3]);
                Expect(main.SelectionBar.Visibility == Visibility.Visible && main.SelectionText.Text == "2장 선택됨", "둘을 고르면 선택 막대");
                main.DeleteChosen();
                Expect(SlideText() == "가다마" && GroupCounts() == "1절:2,후렴:1" && main.chosen.Count == 0, "삭제 " + SlideText() + " " + GroupCounts());
                Expect(main.UndoButton.IsEnabled && !main.RedoButton.IsEnabled, "삭제 뒤 편집 취소가 켜짐");

                // false steps back through history and true steps forward; the last undo returns
                // to all five slides.
                main.StepHistory(false);
                Expect(SlideText() == "가나다라마" && main.RedoButton.IsEnabled, "편집 취소 " + SlideText());
                main.StepHistory(true);
                Expect(SlideText() == "가다마", "다시 실행 " + SlideText());
                main.StepHistory(false);

                main.ChooseSlides([0]);
                main.CopyChosen();
                main.PasteSlides();
                // The copy of 가 is pasted, giving six slides, 1절:4 and 후렴:2.
                Expect(SlideText() == "가가나다라마" && GroupCounts() == "1절:4,후렴:2", "복사·붙여넣기 " + SlideText() + " " + GroupCounts());

                main.ChooseSlides([0]);
                main.DuplicateChosen();
                Expect(SlideText() == "가가가나다라마", "복제 " + SlideText());

                // Arranged records the library edit so undo can revert it; the first two slides
                // end up after 후렴, which grows from 2 to 4 while 1절 drops from 5 to 3.
                main.Arranged(() => main.library.MoveSlides(path, [0, 1], 1, 2), null);
                Expect(SlideText() == "가나다라마가가" && GroupCounts() == "1절:3,후렴:4", "그룹으로 이동 " + SlideText() + " " + GroupCounts());

                // The new group starts at slide 1, splitting 1절:3 into 1절:1 and two slides under
                // the new name.
                main.Arranged(() => main.library.AddGroup(path, 1, "프리코러스", GroupKinds.Standard[4].Color.ToArray()), null);
                Expect(GroupCounts() == "1절:1,프리코러스:2,후렴:4", "그룹 추가 " + GroupCounts());
                // Three groups mean exactly three slides carry a part name, one where each group
                // starts.
                Expect(main.slides.Count(s => s.PartName != null) == 3, "파트 이름표는 파트가 시작하는 장마다");

                main.StepHistory(false);
                Expect(GroupCounts() == "1절:3,후렴:4", "그룹 추가를 취소 " + GroupCounts());
                return Task.FromResult("선택·삭제·편집 취소·복사/붙여넣기·복제·이동·그룹 추가 모두 격자에 반영 (" + SlideText() + ")");
            }
            finally
            {
                // The previous song is reopened before the temporary file is deleted, then the
                // library and list refresh so it disappears.
                if (previous != null) main.Open(previous);
                File.Delete(path);
                main.library.Refresh();
                main.ShowSongs();
            }
        }

        /// <summary>The open Song's slides as one run of text.</summary>
        internal string SlideText() => string.Join("", main.slides.Select(s => s.Text.Trim()));

        /// <summary>The open Song's groups as name:count pairs.</summary>
        internal string GroupCounts() => string.Join(",", main.live.Song.Groups.Select(g => $"{g.Name}:{g.Count}"));

        /// <summary>The slide grid as text, with | for each Song divider.</summary>
        internal string GridText() => string.Join("", main.gridItems.Select(g => g switch
        {
            SongDivider => "|",
            SlideItem slide => slide.Text.Trim(),
            _ => "?",
        }));

        /// <summary>Runs after what the window is doing now.</summary>
        internal void Later(Action run)
        {
            // Queues the action on the window's dispatcher and returns at once.
            main.Dispatcher.BeginInvoke(run);
        }

        /// <summary>The content shelf loads its catalog, or says why it could not.</summary>
        internal async Task<string> ContentShelves()
        {
            // Checking the shelf starts loading the catalog.
            main.ShelfContent.IsChecked = true;
            // Polls every 100 ms, at most 150 times (about 15 seconds), until a catalog arrives or
            // the problem notice shows.
            for (int waited = 0; waited < 150 && main.contentCatalog == null && main.ContentProblem.Visibility != Visibility.Visible; waited++)
                await Task.Delay(100);
            // A further 1.5 seconds before the catalog is read.
            await Task.Delay(1500);
            ContentCatalog? catalog = main.contentCatalog;
            // A null catalog after waiting is reported as a failed load.
            if (catalog == null) return "목록을 못 받음(인터넷 없음) — 안내와 다시 시도";
            // Shelves are worked out for today's Seoul date, and each mark follows its name in
            // parentheses.
            return $"배경 {catalog.Items.Count}개 · 분류 {string.Join(", ", catalog.Shelves(ContentCatalog.SeoulToday()).Select(s => s.Mark == null ? s.Name : s.Name + "(" + s.Mark + ")"))}";
        }

        /// <summary>Whether the control's right edge stays inside the Song header.</summary>
        internal bool FitsInHeader(FrameworkElement control) =>
            control.TranslatePoint(new Point(control.ActualWidth, 0), main.SongHeader).X <= main.SongHeader.ActualWidth + 1;
    }
}
