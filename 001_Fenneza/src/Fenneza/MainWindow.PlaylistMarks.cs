namespace Fenneza;

public partial class MainWindow
{
    /// <summary>Marks the playlist's rows: the song open in the grid (its first row, as the remote
    /// reads it), and what is on air — that song while a slide of it is live, or a media row showing.</summary>
    void ShowPlaylistMarks()
    {
        if (PlaylistItems.ItemsSource is not IEnumerable<PlaylistRow> rows) return;
        var open = live?.Song?.Path;
        var found = false;
        foreach (var row in rows)
        {
            var path = row.Item.Path;
            var isOpen = !found && open is not null && row.Item.Kind == "song"
                && string.Equals(path, open, StringComparison.OrdinalIgnoreCase);
            found |= isOpen;
            row.IsOpen = isOpen;
            row.IsLive = isOpen ? live?.LivePosition is not null
                : row.Item.Kind == "media" && (string.Equals(live?.Background?.Path, path, StringComparison.OrdinalIgnoreCase)
                                               || string.Equals(live?.Foreground?.Path, path, StringComparison.OrdinalIgnoreCase));
        }
    }
}
