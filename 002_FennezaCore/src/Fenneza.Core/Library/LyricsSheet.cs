namespace Fenneza.Library;

/// <summary>What a song's lyrics come out as in a document — a semantic line list the editor's
/// sheet renders. KIND NOT TEXT: a list line and a title line can hold the same words but are
/// different things, and <see cref="Text"/> is the one place that decides what the file gets.</summary>
public static class LyricsSheet
{
    /// <summary>One line of the sheet: what kind of line it is and its words.</summary>
    public sealed record Line(Kind Kind, string Text = "");
    public enum Kind { Title, Credit, Note, Part, Words, Gap }

    /// <summary>A song's lyric slides as lines in deck order: its title, its copyright line, then
    /// per section the section's name and its slides' words. Slides without words take no lines;
    /// a section without words takes none either.</summary>
    public static IReadOnlyList<Line> Lines(SongDetail song, string? title = null)
    {
        // The title always sits at index 0. The playlist sheet relies on that when it inserts an
        // item's note at index 1.
        var lines = new List<Line> { new(Kind.Title, title ?? song.Title ?? song.StoredTitle) };
        if (song.Copyright?.Line() is { } credit) lines.Add(new(Kind.Credit, credit));
        for (var g = 0; g < song.Groups.Count; g++)
        {
            // Groups and slides meet by index: a slide belongs to group g when its Group equals g.
            // Slides that are only whitespace drop out here.
            var words = song.Slides.Where(s => s.Group == g)
                            .Select(s => s.Text.Trim()).Where(t => t.Length > 0).ToList();
            if (words.Count == 0) continue; // picture slides don't sing
            // Every section opens with a gap, the first one included, so a blank line always
            // follows the title or credit.
            lines.Add(new(Kind.Gap));
            if (song.Groups[g].Name.Length > 0) lines.Add(new(Kind.Part, song.Groups[g].Name));
            lines.AddRange(words.Select(w => new Line(Kind.Words, w)));
        }
        return lines;
    }

    /// <summary>A playlist as one sheet — its own title and memo, then each item in order: a
    /// song laid out as <see cref="Lines(SongDetail, string?)"/> under its numbered title with
    /// the item's own note, anything else a name with what it is and no words. A song whose file
    /// can't be read gets a note saying so instead of vanishing; <paramref name="load"/> is how
    /// the caller reads one.</summary>
    public static IReadOnlyList<Line> Lines(Playlists.Playlist playlist, Func<string, SongDetail?> load)
    {
        var lines = new List<Line> { new(Kind.Title, playlist.Name) };
        if (!string.IsNullOrWhiteSpace(playlist.Memo)) lines.Add(new(Kind.Note, playlist.Memo.Trim()));
        for (var i = 0; i < playlist.Items.Count; i++)
        {
            var item = playlist.Items[i];
            var title = $"{i + 1}. {item.Title}";
            lines.Add(new(Kind.Gap));
            // Only the exact, case-sensitive kind "song" is loaded. Anything else is listed as a
            // title with a fixed note.
            if (item.Kind != "song")
            {
                lines.AddRange([new(Kind.Title, title), new(Kind.Note, "영상·이미지")]);
                continue;
            }
            if (load(item.Path) is not { } song) { lines.AddRange([new(Kind.Title, title), new(Kind.Note, "파일 없음")]); continue; }
            var song_lines = Lines(song, title).ToList();
            // Heading, note, then the song's own — a note is for whoever is holding the sheet, so
            // it goes where it's seen, not under the words that are already there.
            if (!string.IsNullOrWhiteSpace(item.Note)) song_lines.Insert(1, new(Kind.Note, item.Note));
            lines.AddRange(song_lines);
        }
        return lines;
    }

    /// <summary>What a document gets, and only here: a part's name in [brackets], one line per
    /// slide followed by a blank line, and a blank line for every gap.</summary>
    public static string Text(IReadOnlyList<Line> lines)
    {
        var body = new List<string>();
        foreach (var line in lines)
        {
            body.Add(line.Kind switch
            {
                Kind.Part => $"[{line.Text}]",
                Kind.Gap => "",
                _ => line.Text, // title, credit, note, words
            });
            // Between two sections, this blank line and the gap's line make two blank lines.
            if (line.Kind == Kind.Words) body.Add("");
        }
        // Example: Title "A", Gap, Part "V", Words "x" give "A", "", "[V]", "x", "". That joins to
        // "A\n\n[V]\nx\n\n", and the trim plus one newline makes it "A\n\n[V]\nx\n".
        return string.Join("\n", body).Trim() + "\n";
    }
}
