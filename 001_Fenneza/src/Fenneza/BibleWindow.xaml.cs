/*
 * A dialog for choosing a Bible passage by typed reference, by book and chapter lists, by clicking
 * verses, or by full-text search, with a live slide preview. Every edit of the Typed box goes
 * through OnTyped, which tries to read the text as a reference and otherwise starts a delayed
 * search. Book, chapter and verse clicks never set state directly: they write a reference into the
 * box through Type, so they take the same path as typing. Refresh then rebuilds the book
 * selection, chapter buttons, verse list and status from passage, browsing and found, and ends
 * with ShowPicture. Finish turns the text into a song and closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Fenneza.Engine;
using Fenneza.Library;
using Fenneza.Text;

namespace Fenneza;

/// <summary>
/// Picks a Bible passage — by book and chapter, by typed reference, or by searching the text —
/// and previews the slides it makes before turning it into a song or putting it up at once.
/// </summary>
public partial class BibleWindow : Window
{
    /// <summary>
    /// Hint on verse rows while browsing; search hits get PickFound instead, because a Shift range
    /// is not built from search results.
    /// </summary>
    private const string Pick = "클릭: 이 절 · Shift-클릭: 여기까지 범위";
    private const string PickFound = "클릭: 이 절 고르기";

    private readonly BibleText bible;
    private readonly SongLibrary library;
    private readonly EngineSession engine;
    private readonly List<BookRow> books;
    private readonly IReadOnlyList<TemplateInfo> templates;
    /// <summary>
    /// Each keystroke restarts this timer, so a search runs only after 150 ms without typing.
    /// </summary>
    private readonly DispatcherTimer searchDelay = new() { Interval = TimeSpan.FromMilliseconds(150) };

    /// <summary>
    /// Result of reading the typed text as a reference: null when it does not parse, and it may
    /// hold zero verses when it parses but names no existing verse.
    /// </summary>
    private Passage? passage;
    /// <summary>
    /// Chapter 1 of browsingBook, used to fill the verse list when nothing typed parses.
    /// </summary>
    private Passage? browsing;
    /// <summary>
    /// The query is kept with its hits so Status can tell whether they belong to the current text.
    /// </summary>
    private (string Query, BibleSearch Hits)? found;
    /// <summary>
    /// Incremented by each search run; Search compares against it to drop answers from older runs.
    /// </summary>
    private int searches;
    /// <summary>
    /// Requested preview page; ShowPicture replaces it with the page the preview reports.
    /// </summary>
    private int page;
    private string? error;
    /// <summary>
    /// First chosen verse the list was last centred on; Refresh recentres only when this changes.
    /// </summary>
    private (int Chapter, int Verse)? centred;
    private WriteableBitmap? picture;
    /// <summary>
    /// True while Refresh selects a book itself, so OnBookChosen ignores that change.
    /// </summary>
    private bool following;
    private int browsingBook = 42;
    /// <summary>
    /// Keeps the last attribution seen, so the footnote is not blanked when nothing parses.
    /// </summary>
    private string attribution = "";

    /// <summary>The song that was made, and whether it goes up at once.</summary>
    public (string, bool)? Made { get; private set; }

    public BibleWindow(BibleText bible, SongLibrary library, EngineSession engine)
    {
        InitializeComponent();
        this.bible = bible;
        this.library = library;
        this.engine = engine;

        // Index i is the position in bible.Books(); passage.Book and verse.Book index into this
        // list, so the two must agree. The first 39 books get one group label, the rest the other.
        books = bible.Books()
            .Select((b, i) => new BookRow(i, b.Name, b.Abbreviation, b.Chapters, i < 39 ? "구약" : "신약"))
            .ToList();
        // Grouping on Covenant gives the book list two headed groups.
        var covenants = new ListCollectionView(books);
        covenants.GroupDescriptions.Add(new PropertyGroupDescription("Covenant"));
        BookList.ItemsSource = covenants;

        templates = library.Templates();
        // Entry 0 is the default choice; ChosenTemplate maps any later index i to templates[i -
        // 1].
        StyleChoice.ItemsSource = new[] { TemplateInfo.DefaultChoice(templates) }
            .Concat(templates.Select(t => t.Name))
            .ToList();
        StyleChoice.SelectedIndex = 0;

        searchDelay.Tick += (_, _) =>
        {
            // Stopped first so the tick fires once per pause rather than every 150 ms.
            searchDelay.Stop();
            Search();
        };
        Loaded += (_, _) =>
        {
            Refresh();
            Typed.Focus();
        };
    }

    /// <summary>Typing that is not a reference is searched for once it has two letters.</summary>
    private bool IsSearching => passage == null && Typed.Text.Count(c => !char.IsWhiteSpace(c)) >= 2;

    private bool CanMake => passage?.Verses is { Count: > 0 };

    private string? ChosenTemplate =>
        StyleChoice.SelectedIndex <= 0 ? null : templates[StyleChoice.SelectedIndex - 1].Id;

    // ── Typing and choosing ──────────────────────────────────────────────────

    private void OnTyped(object sender, TextChangedEventArgs e)
    {
        // Each edit resets the page and error. A lookup that throws EngineException leaves passage
        // null, which is what lets the text count as a search.
        page = 0;
        error = null;
        passage = null;
        if (!string.IsNullOrWhiteSpace(Typed.Text))
        {
            try
            {
                passage = bible.Lookup(Typed.Text);
            }
            catch (EngineException)
            {
            }
        }
        // When the text is not a search, old hits are dropped so they cannot reappear later with
        // the wrong text.
        searchDelay.Stop();
        if (IsSearching)
            searchDelay.Start();
        else
            found = null;
        Refresh();
    }

    /// <summary>Searches off the UI thread; an answer to anything but the latest typing is dropped.</summary>
    private async void Search()
    {
        // Query and run number are captured before awaiting, because the text may change while the
        // search runs.
        string query = Typed.Text;
        int run = ++searches;
        BibleSearch hits;
        try
        {
            // Runs off the UI thread and asks for at most 100 hits; Total can be larger, which
            // Status reports.
            hits = await Task.Run(() => bible.Search(query, 100));
        }
        catch (EngineException)
        {
            return;
        }
        // Drops the answer if a newer search started, the text changed or the window is hidden.
        // Typing "ab" then "abc" starts runs 1 and 2; if run 1 ends last, searches is 2, so it is
        // ignored.
        if (run != searches || query != Typed.Text || !IsVisible)
            return;
        found = (query, hits);
        Refresh();
    }

    /// <summary>
    /// Setting Text raises OnTyped, so every click rebuilds state exactly as typing would.
    /// </summary>
    private void Type(string text)
    {
        Typed.Text = text;
        Typed.CaretIndex = text.Length;
        Typed.Focus();
    }

    private void OnBookChosen(object sender, SelectionChangedEventArgs e)
    {
        // Without this, Refresh selecting the book of a typed reference would replace the typed
        // text with that book's chapter 1.
        if (following)
            return;
        if (BookList.SelectedItem is BookRow book)
        {
            browsingBook = book.Index;
            Type(book.Abbreviation + " 1");
        }
    }

    private void OnChapter(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ChapterItem chapter })
        {
            // The chapter belongs to the current passage's book when there is one, otherwise to
            // the browsed book.
            BookRow book = books[passage?.Book ?? browsingBook];
            browsingBook = book.Index;
            Type($"{book.Abbreviation} {chapter.Number}");
        }
    }

    private void OnVerseClicked(object sender, MouseButtonEventArgs e)
    {
        // Maps the click's origin to its row; clicks outside a row are ignored.
        if (ItemsControl.ContainerFromElement(Verses, e.OriginalSource as DependencyObject) is not ListBoxItem item
            || item.DataContext is not VerseRow row)
            return;
        VerseInfo verse = row.Verse;
        // In search mode a click picks that single verse and moves browsing to its book; no range
        // is built.
        if (IsSearching)
        {
            browsingBook = verse.Book;
            Type($"{books[verse.Book].Abbreviation} {verse.Chapter}:{verse.Number}");
            return;
        }
        Type(Stretch(verse));
    }

    /// <summary>
    /// The reference for a clicked verse — with Shift held, the range from the verse already
    /// chosen to this one, whichever way round they lie.
    /// </summary>
    private string Stretch(VerseInfo verse)
    {
        // A range needs an anchor: Shift held and a passage with a start verse. With 3:16 chosen,
        // Shift-clicking 3:18 gives 3:16-18; Shift-clicking 3:12 while 3:16-18 is chosen swaps
        // ends and gives 3:12-18. The end uses LastNumber, since a row may cover more than one
        // verse number.
        string book = books[verse.Book].Abbreviation;
        Passage? from = passage;
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) || from == null || from.Verse is not int anchor)
            return $"{book} {verse.Chapter}:{verse.Number}";

        (int Chapter, int Verse) start = (from.Chapter, anchor);
        (int Chapter, int Verse) end = (verse.Chapter, verse.LastNumber);
        // Tuple comparison orders by chapter first, then verse.
        if (end.CompareTo(start) < 0)
        {
            start = (verse.Chapter, verse.Number);
            end = (from.EndChapter, from.EndVerse ?? anchor);
        }
        // Ranges across chapters name both chapters, as in 3:16-4:2.
        return start.Chapter != end.Chapter
            ? $"{book} {start.Chapter}:{start.Verse}-{end.Chapter}:{end.Verse}"
            : $"{book} {start.Chapter}:{start.Verse}-{end.Verse}";
    }

    // ── Showing ──────────────────────────────────────────────────────────────

    private void Refresh()
    {
        int shown = passage?.Book ?? browsingBook;
        following = true;
        BookList.SelectedItem = books[shown];
        following = false;
        BookList.ScrollIntoView(books[shown]);

        // Browsing is looked up again only when the browsed book changes, not on every refresh.
        if (passage == null && (browsing == null || browsing.Book != browsingBook))
            browsing = Lookup(books[browsingBook].Abbreviation + " 1");

        attribution = (passage ?? browsing)?.Attribution ?? attribution;
        StatusLine.Text = KoreanText.KeepAll(Status());
        // Danger colour marks a reference that parsed but found no verses.
        StatusLine.Foreground = (Brush)FindResource(passage?.Verses is { Count: 0 } ? "Danger" : "SecondaryText");

        bool searching = IsSearching;
        ChapterScroll.Visibility = searching ? Visibility.Collapsed : Visibility.Visible;
        if (searching)
        {
            centred = null;
            // Hits use a short label in a wider column, and none is marked chosen.
            Verses.ItemsSource = found?.Hits.Verses
                .Select(v => new VerseRow(v, v.Short, KoreanText.KeepAll(v.Text), false, PickFound, new GridLength(72)))
                .ToList();
        }
        else
        {
            int? current = passage?.Chapter;
            // At least one chapter button is shown even if the book reports zero chapters.
            Chapters.ItemsSource = Enumerable.Range(1, Math.Max(books[shown].Chapters, 1))
                .Select(n => new ChapterItem(n, n == current))
                .ToList();

            // Highlighting needs a start verse; a whole-chapter reference highlights nothing.
            HashSet<(int Chapter, int Number)> chosen = passage != null && passage.Verse.HasValue
                ? passage.Verses.Select(v => (v.Chapter, v.Number)).ToHashSet()
                : new HashSet<(int Chapter, int Number)>();
            // The list shows at most 400 rows of surrounding context.
            IReadOnlyList<VerseInfo> context = (passage ?? browsing)?.Context ?? Array.Empty<VerseInfo>();
            List<VerseRow> rows = context.Take(400)
                .Select(v => new VerseRow(v, v.Label, KoreanText.KeepAll(v.Text), chosen.Contains((v.Chapter, v.Number)), Pick, new GridLength(52)))
                .ToList();
            Verses.ItemsSource = rows;

            VerseInfo? start = passage?.Verses.FirstOrDefault();
            (int Chapter, int Verse)? first = start == null ? null : (start.Chapter, start.Number);
            // Recentring only on a new first verse keeps the list still during other refreshes;
            // with no verse chosen it centres the first row.
            if (first != centred)
            {
                centred = first;
                Centre(rows.FirstOrDefault(r => first == (r.Verse.Chapter, r.Verse.Number)) ?? rows.FirstOrDefault());
            }
        }

        ShowPicture();
        UpNowButton.IsEnabled = MakeButton.IsEnabled = CanMake;
        // An error takes the footnote's place over the attribution.
        Footnote.Text = error ?? attribution;
        Footnote.Foreground = (Brush)FindResource(error == null ? "SecondaryText" : "Danger");
    }

    /// <summary>
    /// Same as bible.Lookup, but a failure gives null instead of an exception.
    /// </summary>
    private Passage? Lookup(string reference)
    {
        try
        {
            return bible.Lookup(reference);
        }
        catch (EngineException)
        {
            return null;
        }
    }

    /// <summary>
    /// Checks run in order: empty text, search, unparsed text, no verses, then the passage summary.
    /// </summary>
    private string Status()
    {
        string typed = Typed.Text.Trim();
        if (typed.Length == 0)
            return "왼쪽에서 책을 고르거나 구절 입력 · 절 클릭은 선택, Shift-클릭은 범위";
        if (IsSearching)
        {
            // Hits for an earlier text count as still searching.
            if (found is not { } result || result.Query != Typed.Text)
                return "찾는 중…";
            if (result.Hits.Total == 0)
                return "‘" + typed + "’ — 찾은 구절이 없습니다";
            string more = result.Hits.Total > result.Hits.Verses.Count
                ? $" · 앞의 {result.Hits.Verses.Count}개만 표시"
                : "";
            return $"‘{typed}’ — {result.Hits.Total}구절{more} · 클릭해서 고르기";
        }
        if (passage == null)
            return "구절을 알아보지 못했습니다";
        if (passage.Verses.Count == 0)
            return passage.Label + " — 그런 구절이 없습니다";
        return $"개역한글 {passage.Label} · {passage.Verses.Count}절 · 슬라이드 {passage.Slides}장";
    }

    /// <summary>Scrolls the verse list so that the row sits in the middle, once it is laid out.</summary>
    private void Centre(VerseRow? row)
    {
        if (row == null)
            return;
        // Loaded priority defers the work until the list has made and laid out its rows; a row
        // with no container is left alone.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (Verses.ItemContainerGenerator.ContainerFromItem(row) is not FrameworkElement item
                || Scroller(Verses) is not { } scroller)
                return;
            // Row top in content coordinates is its position in the viewport plus the offset. A
            // row at 500 with a 300 viewport and 20 height gives offset 500 - 140 = 360; rows near
            // the top clamp to 0.
            double top = item.TransformToAncestor(scroller).Transform(new Point(0, 0)).Y + scroller.VerticalOffset;
            scroller.ScrollToVerticalOffset(Math.Max(0, top - (scroller.ViewportHeight - item.ActualHeight) / 2));
        }));
    }

    /// <summary>
    /// Depth-first search of the visual tree for the first ScrollViewer inside the control.
    /// </summary>
    private static ScrollViewer? Scroller(DependencyObject inside)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(inside); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(inside, i);
            ScrollViewer? found = child as ScrollViewer ?? Scroller(child);
            if (found != null)
                return found;
        }
        return null;
    }

    // ── The preview ──────────────────────────────────────────────────────────

    private void OnLookChanged(object sender, RoutedEventArgs e)
    {
        // Controls can raise this while the window is being built; nothing is drawn until it is
        // loaded.
        if (IsLoaded)
            ShowPicture();
    }

    private void OnPreviousPage(object sender, RoutedEventArgs e)
    {
        page = Math.Max(page - 1, 0);
        ShowPicture();
    }

    private void OnNextPage(object sender, RoutedEventArgs e)
    {
        // No upper bound here; ShowPicture adopts the page the preview actually returns.
        page++;
        ShowPicture();
    }

    private void ShowPicture()
    {
        PassagePreview? preview = null;
        if (CanMake)
        {
            try
            {
                // The preview is built from the typed text each time, not from the stored passage.
                preview = bible.Preview(library, Typed.Text, ShowsReference.IsChecked == true, ChosenTemplate, page, "Pretendard-Bold");
                // The 480×270 bitmap is made on first use and reused; Lock, AddDirtyRect and
                // Unlock are the WPF pattern for writing its back buffer, and the finally unlocks
                // even if rendering throws.
                picture ??= new WriteableBitmap(480, 270, 96, 96, PixelFormats.Pbgra32, null);
                picture.Lock();
                try
                {
                    engine.RenderStill(preview.Scene, picture.PixelWidth, picture.PixelHeight, picture.BackBuffer, picture.BackBufferStride);
                    picture.AddDirtyRect(new Int32Rect(0, 0, picture.PixelWidth, picture.PixelHeight));
                }
                finally
                {
                    picture.Unlock();
                }
            }
            catch (EngineException failure)
            {
                // The message is stored in error; Refresh puts it in the footnote after calling
                // this method.
                preview = null;
                error = failure.Message;
            }
        }

        Picture.Source = preview == null ? null : picture;
        PictureHint.Visibility = preview == null ? Visibility.Visible : Visibility.Collapsed;
        // Page is zero-based and shown one-based.
        PageCount.Text = preview == null ? "" : $"{preview.Page + 1} / {preview.Count}장";
        Pages.Visibility = preview != null && preview.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        if (preview != null)
        {
            page = preview.Page;
            PreviousPage.IsEnabled = preview.Page > 0;
            NextPage.IsEnabled = preview.Page < preview.Count - 1;
        }
    }

    // ── Keys and finishing ───────────────────────────────────────────────────

    private void OnKey(object sender, KeyEventArgs e)
    {
        // Ctrl+Enter is the same as the up-now button.
        Key key = MainWindow.RealKey(e);
        if (key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            e.Handled = true;
            Finish(true);
            return;
        }
        // Unmodified PageUp and PageDown go to the owning main window's SlideKey; the key counts
        // as handled only when that returns a value, so otherwise the list gets it.
        if ((key is Key.PageUp or Key.PageDown)
            && Keyboard.Modifiers == ModifierKeys.None
            && Owner is MainWindow main
            && main.SlideKey(key, ModifierKeys.None, e.IsRepeat).HasValue)
            e.Handled = true;
    }

    private void OnEscape(object sender, KeyEventArgs e)
    {
        if (MainWindow.RealKey(e) == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
    }

    private void OnMake(object sender, RoutedEventArgs e) => Finish(false);

    private void OnUpNow(object sender, RoutedEventArgs e) => Finish(true);

    /// <summary>
    /// Does nothing unless CanMake. Going up at once passes a folder under AppPaths.Support,
    /// otherwise null. Made is set before DialogResult, which closes the dialog; on failure the
    /// message goes straight to the footnote and the dialog stays open.
    /// </summary>
    private void Finish(bool now)
    {
        if (!CanMake)
            return;
        try
        {
            string? folder = now ? Path.Combine(AppPaths.Support, "성경 바로 송출") : null;
            string song = bible.MakeSong(library, Typed.Text, ShowsReference.IsChecked == true, ChosenTemplate, "Pretendard-Bold", folder);
            Made = (song, now);
            DialogResult = true;
        }
        catch (EngineException failure)
        {
            error = failure.Message;
            Footnote.Text = error;
            Footnote.Foreground = (Brush)FindResource("Danger");
        }
    }

    // ── Rows ─────────────────────────────────────────────────────────────────

    private sealed record BookRow(int Index, string Name, string Abbreviation, int Chapters, string Covenant);

    /// <summary>
    /// Current marks the chapter of the typed passage.
    /// </summary>
    private sealed record ChapterItem(int Number, bool Current);

    /// <summary>
    /// Chosen marks verses in the passage; LabelWidth is 72 for search hits and 52 while browsing.
    /// </summary>
    private sealed record VerseRow(VerseInfo Verse, string Label, string Text, bool Chosen, string Hint, GridLength LabelWidth);
}
