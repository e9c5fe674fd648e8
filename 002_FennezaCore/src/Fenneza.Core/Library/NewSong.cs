namespace Fenneza.Library;

/// <summary>
/// A template a song can be set in. <see cref="Id"/> is the template's id;
/// <see cref="Default"/> marks the library's default template.
/// </summary>
public sealed record TemplateInfo(string Id, string Name, bool Default = false)
{
    /// <summary>
    /// The no-template choice labelled with what <em>default</em> is — the one default
    /// template if there is one, <em>the original</em> otherwise.
    /// </summary>
    public static string DefaultChoice(IEnumerable<TemplateInfo> templates)
    {
        TemplateInfo? d = templates.FirstOrDefault(t => t.Default);
        return d == null ? "기본 (원본)" : $"기본 ({d.Name})";
    }

    /// <summary>The template choices as a host lists them: the default at position 0,
    /// the no-template — when a default exists, labelled <em>the original</em> — after
    /// it, then the library's templates.</summary>
    public static IReadOnlyList<(string Name, string? Id)> Choices(
        IReadOnlyList<TemplateInfo> templates)
    {
        List<(string, string?)> list = [(DefaultChoice(templates), null)];
        if (templates.Any(t => t.Default))
            list.Add(("원본", "00000000-0000-0000-0000-000000000001"));
        list.AddRange(templates.Select(t => ((string, string?))(t.Name, t.Id)));
        return list;
    }

    /// <summary>The position of <paramref name="id"/> among these choices: <b>0</b> the
    /// default, a template's its ordinal, <b>the default</b> when no choice carries the
    /// id — a host's record of a template since removed lands on the default, not an
    /// ArgumentOutOfRange.</summary>
    public static int ChoiceOf(IReadOnlyList<(string Name, string? Id)> choices, string? id)
    {
        if (id == null) return 0;
        for (int i = 1; i < choices.Count; i++)
            if (string.Equals(choices[i].Id, id, StringComparison.OrdinalIgnoreCase))
                return i;
        return 0;
    }
}

/// <summary>
/// A library's reading: its folder, the song count, the template count, the problems
/// found, and the files that could not be read.
/// </summary>
public sealed record LibraryStatus(
    string Folder, int Songs, int Templates,
    IReadOnlyList<string> Problems, IReadOnlyList<string>? Unreadable = null);

/// <summary>
/// A song to set in a host's library — the host's form. <see cref="SplitsLong"/> is
/// whether what outgrows <see cref="Lines"/> is split, <see cref="Font"/> the head
/// family, <see cref="Template"/> the chosen template, while <see cref="Blank"/> asks
/// for no slide at all.
/// </summary>
public sealed record NewSongRequest(
    string Title, string Lyrics, string? Category = null, int Lines = 2,
    bool SplitsLong = true, string Font = "Pretendard-Bold",
    string? Template = null, bool BakesDefault = true, bool Blank = false);

/// <summary>
/// A library's settings: the songs, media and templates folders, the fonts folders,
/// the default template, whether starters are included, and the downloaded fonts folder.
/// </summary>
public sealed record LibrarySettings(
    string Songs, string Media, IReadOnlyList<string> Fonts, string Templates,
    string? DefaultTemplate = null, bool Starters = false, string? DownloadedFonts = null);

/// <summary>
/// Songs that duplicate one another, by path, and why they are held to.
/// </summary>
public sealed record DuplicateGroup(IReadOnlyList<string> Paths, string Reason)
{
    /// <summary>Every pair of the group's paths, each as <c>first|second</c> in ordinal
    /// order.</summary>
    public IEnumerable<string> Pairs()
        => Paths.SelectMany((a, k) => Paths.Skip(k + 1)
            .Select(b => string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a));
}
