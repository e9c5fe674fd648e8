/*
 * Finds groups of likely duplicate songs on a worker thread, shows each group as a card, and lets
 * the user open, delete or dismiss songs and groups. Search takes a copy of the ignored pairs,
 * runs Find off the UI thread and shows the result only if no newer search has started. Find opens
 * its own library from the separate factory and disposes it when done. Dismissing and deleting
 * edit the card list in place and then refresh the count.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Fenneza.Engine;
using Fenneza.Library;

namespace Fenneza;

/// Groups of songs that look like copies of each other. Each song can be opened or deleted, and a
/// group can be marked as not being duplicates.
public partial class DuplicatesWindow : Window
{
    private readonly ObservableCollection<DuplicateCard> cards = [];
    private readonly Func<SongLibrary> separate;
    private readonly WindowsSettings settings;
    private readonly Action<string> open;
    private readonly Func<string, bool> delete;
    /// <summary>
    /// Numbers each search, so a result that comes back after a newer search began is dropped.
    /// </summary>
    private int searches;

    public DuplicatesWindow(
        Func<SongLibrary> separate,
        WindowsSettings settings,
        Action<string> open,
        Func<string, bool> delete)
    {
        InitializeComponent();
        this.separate = separate;
        this.settings = settings;
        this.open = open;
        this.delete = delete;
        Groups.ItemsSource = cards;
        Search();
    }

    private async void Search()
    {
        var asked = ++searches;
        cards.Clear();
        Nothing.Visibility = Visibility.Collapsed;
        Count.Text = "찾는 중…";
        // A copy, so the worker thread never reads the settings list while the UI thread changes
        // it.
        var ignored = settings.DuplicatesIgnored.ToList();

        var (found, failure) = await Task.Run(() => Find(separate, ignored));
        if (asked != searches)
        {
            return;
        }
        if (failure is not null)
        {
            Count.Text = failure;
            return;
        }
        foreach (var card in found)
        {
            cards.Add(card);
        }
        ShowCount();
    }

    private static (List<DuplicateCard> Cards, string? Failure) Find(Func<SongLibrary> separate, List<string> ignored)
    {
        try
        {
            // A library made only for this search, disposed when the try block ends.
            using var library = separate();
            var groups = library.Duplicates(ignored);
            // Keyed by path, so a group path with no matching entry is left out of its card.
            var entries = library.Songs("", null).Songs.ToDictionary(s => s.Path);
            var found = new List<DuplicateCard>();
            foreach (var group in groups)
            {
                var songs = group.Paths.Where(entries.ContainsKey)
                    .Select(path => Column(library, entries[path])).ToList();
                // A group left with fewer than two known songs is not worth showing.
                if (songs.Count > 1)
                {
                    found.Add(new DuplicateCard(group, group.Reason, songs));
                }
            }
            return (found, null);
        }
        catch (EngineException e)
        {
            return (new(), e.Message);
        }
    }

    private void ShowCount()
    {
        Count.Text = $"{cards.Count}묶음";
        Nothing.Visibility = cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static DuplicateSong Column(SongLibrary library, SongEntry entry)
    {
        // Modified counts seconds, so 1.5 becomes 1500 milliseconds before it is turned into local
        // time.
        var modified = entry.Modified is { } time
            ? DateTimeOffset.FromUnixTimeMilliseconds((long)(time * 1000)).ToLocalTime().ToString("yyyy. M. d.")
            : null;
        // Null parts are dropped, so a song with no modified time shows only two facts.
        var facts = string.Join(" · ", new[] { entry.Category ?? "분류 없음", $"{entry.Slides}장", modified }
            .Where(t => t is not null));
        string lyrics;
        try
        {
            lyrics = string.Join("\n\n",
                library.Song(entry.Path).Slides.Select(s => s.Text.Trim()).Where(t => t.Length > 0));
        }
        catch (EngineException e)
        {
            lyrics = e.Message;
        }
        return new(entry.Path, entry.Title, facts, lyrics.Length == 0 ? "가사 없음" : lyrics);
    }

    private void OnSearchAgain(object sender, RoutedEventArgs e) => Search();

    /// Saved, so the pair stops resurfacing.
    private void OnNotDuplicate(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: DuplicateCard card })
        {
            return;
        }
        // Adds each pair of the group once, and saves before the card is removed.
        foreach (var pair in card.Group.Pairs())
        {
            if (!settings.DuplicatesIgnored.Contains(pair))
            {
                settings.DuplicatesIgnored.Add(pair);
            }
        }
        settings.Save();
        cards.Remove(card);
        ShowCount();
    }

    /// Opens the song and closes this page.
    private void OnOpen(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: DuplicateSong song })
        {
            open(song.Path);
            Close();
        }
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        // Nothing changes when the delete callback reports failure.
        if (sender is not FrameworkElement { DataContext: DuplicateSong song } || !delete(song.Path))
        {
            return;
        }
        // Iterates a copy because cards is changed inside the loop.
        foreach (var card in cards.ToList())
        {
            if (card.Songs.All(s => s.Path != song.Path))
            {
                continue;
            }
            var rest = card.Songs.Where(s => s.Path != song.Path).ToList();
            var at = cards.IndexOf(card);
            cards.RemoveAt(at);
            // A card of three songs keeps its place with two, while a card of two is removed
            // because one song is left.
            if (rest.Count > 1)
            {
                cards.Insert(at, card with
                {
                    Group = card.Group with { Paths = rest.Select(s => s.Path).ToList() },
                    Songs = rest,
                });
            }
        }
        ShowCount();
    }
}
