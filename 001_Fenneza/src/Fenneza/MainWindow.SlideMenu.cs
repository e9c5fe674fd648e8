/*
 * Builds the slide grid's right-click menu and the small editors it opens. Most actions end in a
 * library call keyed by the live song's path and the slide's index, run inside Arranged. The
 * quick-edit loupe is a window placed over the clicked cell. The design dialog refreshes the live
 * song, the grid and the output when it reports back. Everything depends on library, live.Song and
 * settings being set. Any of these missing turns the entry point into a no-op.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fenneza.Library;

namespace Fenneza;

public partial class MainWindow
{
    /// <summary>한 장의 글을 그 자리에서 고치는 돋보기 — Enter로 저장, Alt+Enter로 커서에서 나누기.</summary>
    private QuickEditWindow? BeginQuickEdit(SlideItem item, FrameworkElement cell)
    {
        // Returns null when there is no library, no live song, or the slide is not quick-editable,
        // so the caller gets no window.
        if (library is null || live?.Song is not { } song || !item.QuickEdit) { return null; }
        // Path, index and shown text are copied into locals now, so the save and split callbacks
        // act on the slide as it looked when the loupe opened, even if item changes later.
        var path = song.Path;
        var index = item.Index;
        var shown = item.Text;
        // Normalises line endings so the comparison and the stored text use only '\n': "a\r\nb\rc"
        // becomes "a\nb\nc".
        static string Plain(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n');
        var editor = new QuickEditWindow(shown,
            text => { if (Plain(text) != shown) { Arranged(() => library.SetLyric(path, index, shown, Plain(text))); } },
            (before, after) => Arranged(() => library.SplitSlide(path, index, shown, Plain(before), Plain(after))),
            LoupeFor(item, cell))
        { Owner = this, WindowStartupLocation = WindowStartupLocation.Manual };
        // 돋보기는 칸 위에, 칸의 왼쪽 위에서 조금 비켜 선다.
        var toScreen = PresentationSource.FromVisual(cell)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        // The cell's corner comes in device pixels and is converted to WPF units. At 150% scaling,
        // device (300,150) becomes (200,100). The identity matrix is used when the cell has no
        // presentation source.
        var corner = toScreen.Transform(cell.PointToScreen(new Point(0, 0)));
        // The offset is subtracted, so the loupe sits up and to the left of the cell's corner.
        editor.Left = corner.X - QuickEditWindow.LoupeOffset.X;
        editor.Top = corner.Y - QuickEditWindow.LoupeOffset.Y;
        editor.Show();
        return editor;
    }

    /// <summary>슬라이드 격자 위 '디자인' — 고른 장(없으면 첫 장)부터 슬라이드 디자인 창으로.</summary>
    private void OnSlideEdit(object sender, RoutedEventArgs e) => OpenSlideEditor(chosen.Count > 0 ? chosen.Min() : 0);

    private void OpenSlideEditor(int index)
    {
        // A song with no slides has nothing to design, so the editor never opens on an empty song.
        if (library is null || engine is null || live?.Song is not { } song || song.Slides.Count == 0) { return; }
        new SlideEditorWindow(library, engine, song.Path, index, song.Slides.Count, _ =>
        {
            // The dialog's result callback reflows, rebuilds and also sends to the output.
            // Rearranged only reflows and rebuilds the grid.
            live.Reflowed();
            BuildGrid();
            Send();
        })
        { Owner = this, Settings = settings, Rearranged = () => { live.Reflowed(); BuildGrid(); } }.ShowDialog();
    }

    /// <summary>라이브러리 ⋯ → 글꼴 — 글꼴 받기·지우기 창.</summary>
    private void OnFonts(object sender, RoutedEventArgs e) => OpenFonts(this);

    /// <summary>한 장의 이름표·단축키·전환·소리·음악·배경을 바꾼다 — 준 것만.</summary>
    private void SetSlide(SlideItem item, string? label, string? hotKey, string? transition,
        bool clearBackground, string? audio, string? musicAction, string? background)
    {
        // In SetSlide, a null argument leaves that setting as it is. The fit is worked out only
        // when a new background is given.
        if (library is null || live?.Song is not { } song) { return; }
        var fit = background is null ? null : BackgroundFitOf(background);
        Arranged(() => library.SetSlide(song.Path, item.Index, label, hotKey, transition, clearBackground,
            audio, musicAction, background, fit));
    }

    /// <summary>슬라이드 오른쪽 클릭 — 그 장의 설정과 나누기·합치기·줄 수·템플릿, 그리고 순서·그룹 일.</summary>
    private void OnSlideMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: SlideItem item } element || library is null
            || live?.Song is not { } song || item.Index >= song.Slides.Count || Elsewhere(item))
        {
            // Marking the event handled stops the menu from opening on a stale or unusable cell.
            e.Handled = true;
            return;
        }
        // The slide is read once, so every checkmark shows its state at the moment the menu
        // opened.
        var slide = song.Slides[item.Index];
        var menu = new ContextMenu();
        menu.Items.Add(Entry("빠른 편집", item.QuickEdit, () => BeginQuickEdit(item, element)));
        menu.Items.Add(Entry("디자인…", true, () => OpenSlideEditor(item.Index)));
        menu.Items.Add(new Separator());

        menu.Items.Add(Entry("이름표…", true, () =>
        {
            if (PromptWindow.Ask(this, "이름표", "이 슬라이드의 이름표 — 비우면 지웁니다", slide.Label) is { } typed)
                SetSlide(item, typed.Trim(), null, null, false, null, null, null);
        }));
        menu.Items.Add(Entry("단축키…", true, () =>
        {
            // The key is trimmed and upper-cased, so " a" is stored as "A".
            if (PromptWindow.Ask(this, "단축키", "누르면 이 슬라이드가 나가는 글자 하나 — 비우면 지웁니다", slide.HotKey) is { } typed)
                SetSlide(item, null, typed.Trim().ToUpperInvariant(), null, false, null, null, null);
        }));

        var transition = new MenuItem { Header = "전환" };
        foreach (var (value, label) in new[] { ("", "곡 설정대로"), ("dissolve", "디졸브"), ("rise", "올라오기"), ("push", "밀기"), ("zoom", "확대") })
        {
            var entry = Entry(label, true, () => SetSlide(item, null, null, value, false, null, null, null));
            // A null transition counts as "", so "곡 설정대로" is checked when the slide has none of
            // its own.
            entry.IsChecked = (slide.Transition ?? "") == value;
            transition.Items.Add(entry);
        }
        menu.Items.Add(transition);

        var sound = new MenuItem { Header = "소리" };
        sound.Items.Add(Entry("소리 고르기…", true, () => PickSlideSound(item)));
        // Passes "" rather than null, because null would mean "leave the sound unchanged".
        sound.Items.Add(Entry("소리 빼기", !string.IsNullOrEmpty(slide.Audio), () => SetSlide(item, null, null, null, false, "", null, null)));
        sound.Items.Add(new Separator());
        foreach (var action in new[] { "", "duck", "unduck", "fadeOut", "next" })
        {
            var entry = Entry("음악: " + (SlideInfo.MusicActionLabel(action) ?? "그대로"), true,
                () => SetSlide(item, null, null, null, false, null, action, null));
            entry.IsChecked = (slide.MusicAction ?? "") == action;
            sound.Items.Add(entry);
        }
        menu.Items.Add(sound);

        var backing = new MenuItem { Header = "배경" };
        backing.Items.Add(Entry("배경 고르기…", true, () => PickSlideBackground(item)));
        // Clearing uses the clearBackground flag, since a null background means "unchanged".
        backing.Items.Add(Entry("배경 지우기", slide.Background is not null, () => SetSlide(item, null, null, null, true, null, null, null)));
        menu.Items.Add(backing);
        menu.Items.Add(new Separator());

        // JoinEarlier may return null. Its null-ness is the flag for each join entry, and .Value
        // is read only inside those entries' actions.
        var next = JoinEarlier(item, next: true);
        var before = JoinEarlier(item, next: false);
        menu.Items.Add(Entry("다음 장과 합치기", next is not null, () => Arranged(() => library.JoinSlides(song.Path, next!.Value))));
        menu.Items.Add(Entry("앞 장과 합치기", before is not null, () => Arranged(() => library.JoinSlides(song.Path, before!.Value))));
        var lines = new MenuItem { Header = "줄 수", IsEnabled = slide.QuickEdit };
        for (var n = 1; n <= 6; n++)
        {
            // The loop variable is copied on each pass. All lambdas share one for-variable, so
            // without the copy every entry would call Reline with 7.
            var count = n;
            lines.Items.Add(Entry($"{count}줄씩", true, () => Arranged(() => library.Reline(song.Path, item.Index, count))));
        }
        menu.Items.Add(lines);

        var bake = new MenuItem { Header = "템플릿 입히기" };
        foreach (var template in library.Templates())
            bake.Items.Add(Entry(template.Name, true, () => BakePicked(song.Path, template.Id, Selection)));
        // The submenu is disabled when the library lists no templates.
        bake.IsEnabled = bake.Items.Count > 0;
        menu.Items.Add(bake);

        AddArrangeEntries(menu, item, song);
        // The menu is rebuilt on every opening and assigned during the event, so it always
        // reflects the current slide.
        element.ContextMenu = menu;
    }
}
