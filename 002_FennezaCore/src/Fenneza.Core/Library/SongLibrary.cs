using System.Text.Json;
using System.Text.Json.Nodes;
using Fenneza.Engine;

namespace Fenneza.Library;

/// <summary>
/// The song archive: a tree of songs and .pro6 presentations, and every operation
/// on it. All the filing intelligence lives in the engine; this class turns each
/// request into JSON and reads the engine's answer back.
/// </summary>
public sealed class SongLibrary : IDisposable
{
    /// <summary>
    /// Web defaults match property names case-insensitively and camel-case them, so the engine's
    /// camelCase keys fill the PascalCase records that Read returns.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Zero means closed. Every call goes through Live, which throws ObjectDisposedException once
    /// this is zero.
    /// </summary>
    private nint library;

    /// <summary>
    /// Songs and presentations that could not be read at the last refresh, so
    /// the archive can say what is not there.
    /// </summary>
    public IReadOnlyList<string> Unreadable { get; private set; } = [];

    /// <summary>
    /// Open the archive the settings describe.
    /// </summary>
    public SongLibrary(LibrarySettings settings)
    {
        var request = new JsonObject
        {
            ["songs"] = settings.Songs,
            ["media"] = settings.Media,
            ["fonts"] = new JsonArray(settings.Fonts.Select(f => JsonValue.Create(f)!).ToArray()),
            ["templates"] = settings.Templates,
            ["defaultTemplate"] = settings.DefaultTemplate,
            ["starters"] = settings.Starters,
            ["downloadedFonts"] = settings.DownloadedFonts,
        };

        // A zero handle means the open failed. The engine's own message is preferred, and the
        // fixed text is used only when it has none.
        library = Native.LibraryOpen(request.ToJsonString());
        if (library == nint.Zero)
            throw new EngineException(Native.LastError() ?? "곡 라이브러리를 열지 못했습니다");
    }

    public LibraryStatus Status() => Read<LibraryStatus>(Native.LibraryStatus(Live));

    /// <summary>
    /// Rescan for files changed outside Fenneza.
    /// </summary>
    /// <remarks>True when something changed since the last scan.</remarks>
    public bool Refresh()
    {
        // The answer must carry "changed"; "unreadable" may be absent.
        var result = Node(Native.LibraryRefresh(Live));
        // Replaced on every refresh, never merged, so names from an earlier scan do not linger. A
        // missing list resets it to empty.
        Unreadable = result["unreadable"] is JsonArray list
            ? list.Select(n => n!.GetValue<string>()).ToList()
            : [];
        return result["changed"]!.GetValue<bool>();
    }

    /// <summary>
    /// The songs and presentations in the archive, filtered the way the song
    /// list filters them.
    /// </summary>
    /// <param name="query">Words narrowing the list to what they mention.</param>
    /// <param name="category">Only songs in this category, when there is one.</param>
    public SongList Songs(string query = "", string? category = null)
    {
        var request = new JsonObject
        {
            ["query"] = query,
            ["category"] = category,
        };
        return Read<SongList>(Native.LibrarySongs(Live, request.ToJsonString()));
    }

    /// <summary>One song, full: every slide, its look, timeline, copyright and countdown.</summary>
    public SongDetail Song(string path) => Read<SongDetail>(Native.LibrarySong(Live, path));

    /// <summary>The scene a slide would show, for the preview and the stage.</summary>
    public (JsonObject Scene, IReadOnlyList<string> Problems) Scene(string path, int slide)
    {
        // The cast does not check the sign, so the slide index must not be negative.
        var answer = Node(Native.LibraryScene(Live, path, (uint)slide));
        // Missing "problems" means none, but "scene" must always come back.
        var problems = answer["problems"]?.AsArray().Select(p => p!.GetValue<string>()).ToList() ?? [];
        return (answer["scene"]!.AsObject(), problems);
    }

    /// <summary>Change a lyric slide's text, returning whether anything changed.</summary>
    /// <param name="shown">
    /// The text this field shows, to find its spot in the lyrics.
    /// </param>
    public bool SetLyric(string path, int slide, string shown, string text)
    {
        var request = new JsonObject
        {
            ["path"] = path, ["slide"] = slide, ["shown"] = shown, ["text"] = text,
        };

        return Node(Native.LibrarySetLyric(Live, request.ToJsonString()))["changed"]!.GetValue<bool>();
    }

    /// <summary>Lay a template over a song's words.</summary>
    public bool SetTemplate(string path, string? templateId)
    {
        var request = new JsonObject { ["path"] = path, ["template"] = templateId };

        return Node(Native.LibrarySetTemplate(Live, request.ToJsonString()))["changed"]!.GetValue<bool>();
    }

    /// <summary>
    /// Place <paramref name="templateId"/> on each listed slide, sent in order.
    /// </summary>
    public bool BakeSlides(string path, string? templateId, IEnumerable<int> slides)
    {
        var request = new JsonObject
        {
            ["path"] = path,
            ["template"] = templateId,
            ["slides"] = new JsonArray(slides.Order().Select(s => (JsonNode?)s).ToArray()),
        };

        return Node(Native.LibraryBakeSlides(Live, request.ToJsonString()))["changed"]!.GetValue<bool>();
    }

    /// <summary>
    /// File every listed song under <paramref name="category"/>. Songs that
    /// cannot be filed come back by name.
    /// </summary>
    /// <remarks>How many were filed.</remarks>
    public (int Changed, IReadOnlyList<string> Failed) SetCategory(
        IEnumerable<string> paths, string? category)
    {
        var request = new JsonObject
        {
            ["paths"] = new JsonArray(paths.Select(p => (JsonNode?)p).ToArray()),
            ["category"] = category,
        };

        var answer = Node(Native.LibrarySetCategory(Live, request.ToJsonString()));
        var changed = answer["changed"]!.GetValue<int>();
        // A missing "failed" list means every song was filed.
        var failed = answer["failed"]?.AsArray().Select(f => f!.GetValue<string>()).ToList() ?? [];

        return (changed, failed);
    }

    /// <summary>
    /// Give a song one background for all its slides, or none.
    /// </summary>
    /// <remarks>How many slides changed.</remarks>
    public int SetSongBackground(string path, string? background, string? fit = null)
    {
        var request = new JsonObject
        {
            ["path"] = path, ["background"] = background, ["backgroundFit"] = fit,
        };

        // Here "changed" is a count of slides, not a flag.
        return Node(Native.LibrarySetSongBackground(Live, request.ToJsonString()))["changed"]!.GetValue<int>();
    }

    /// <summary>
    /// The folder pictures and videos resolve against.
    /// </summary>
    public void SetMediaRoot(string media)
    {
        // The answer is parsed only so that a failed call surfaces as an EngineException.
        Node(Native.LibrarySetMediaRoot(Live, new JsonObject { ["media"] = media }.ToJsonString()));
    }

    /// <summary>
    /// Write a new song from its lyrics, filed under its category, and return
    /// the path it was written to.
    /// </summary>
    public string NewSong(NewSongRequest song)
    {
        var request = new JsonObject
        {
            ["title"] = song.Title,
            ["lyrics"] = song.Lyrics.Replace("\r\n", "\n"),
            ["category"] = song.Category,
            ["lines"] = song.Lines,
            ["splitsLong"] = song.SplitsLong,
            ["font"] = song.Font,
            ["template"] = song.Template,
            ["bakesDefault"] = song.BakesDefault,
            ["blank"] = song.Blank,
        };

        var answer = Node(Native.LibraryNewSong(Live, request.ToJsonString()));
        return answer["path"]!.GetValue<string>();
    }

    /// <summary>
    /// Build a presentation of pictures, one slide a page, filed under its
    /// category, and return its path.
    /// </summary>
    /// <param name="pictures">The pictures, one a page.</param>
    /// <param name="notes">One entry a page.</param>
    /// <param name="fit">How each slide's background is fitted.</param>
    /// <param name="objects">
    /// One <see cref="PowerPointObjects.Converted"/> a page for a deck they
    /// came out of, parallel to <paramref name="pictures"/>; a null entry
    /// skips that page's objects.
    /// </param>
    public string NewDeck(
        string title,
        IReadOnlyList<string> pictures,
        IReadOnlyList<string> notes,
        string fit = "fill",
        string? category = null,
        IReadOnlyList<IReadOnlyList<(string Path, double Coverage)>>? videos = null,
        IReadOnlyList<PowerPointObjects.Converted>? objects = null)
    {
        // The caller's element nodes are deep-cloned because a JsonNode can belong to only one
        // parent. Attaching them directly would fail or tie them to this request.
        var request = new JsonObject
        {
            ["title"] = title,
            ["pictures"] = new JsonArray(pictures.Select(p => (JsonNode?)p).ToArray()),
            ["notes"] = new JsonArray(notes.Select(n => (JsonNode?)n.Replace("\r\n", "\n").Replace('\r', '\n')).ToArray()),
            ["fit"] = fit,
            ["category"] = category,
            ["videos"] = new JsonArray((videos ?? []).Select(page => (JsonNode?)new JsonArray(
                page.Select(v => (JsonNode?)new JsonObject { ["path"] = v.Path, ["coverage"] = v.Coverage }).ToArray())).ToArray()),
            // An entry a page, none a blank one: a deck read without its
            // objects travels with an empty array.
            ["objects"] = new JsonArray((objects ?? []).Select(page => (JsonNode?)(page is null ? null : new JsonObject
            {
                ["elements"] = page.Elements.DeepClone(),
                ["backgroundColor"] = page.BackgroundColor.Json(),
            })).ToArray()),
        };

        var answer = Node(Native.LibraryNewDeck(Live, request.ToJsonString()));
        return answer["path"]!.GetValue<string>();
    }

    /// <summary>
    /// Carry a .pro or .pro6 into the pro6 form the archive keeps, and return
    /// the converted path.
    /// </summary>
    public string ImportPresentation(string path)
    {
        var answer = Node(Native.LibraryImportPresentation(Live, new JsonObject { ["path"] = path }.ToJsonString()));
        return answer["path"]!.GetValue<string>();
    }

    /// <summary>Whether a path is a .pro6 or .pro presentation.</summary>
    public static bool IsPresentation(string path) =>
        path.EndsWith(".pro6", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".pro", StringComparison.OrdinalIgnoreCase);

    /// <summary>The groups of songs that <em>read</em> like the same song.</summary>
    /// <param name="ignored">Title pairs the user has marked as not a match.</param>
    public IReadOnlyList<DuplicateGroup> Duplicates(IEnumerable<string>? ignored = null)
    {
        // Null is sent as an empty list, never as JSON null.
        var request = new JsonObject
        {
            ["ignored"] = new JsonArray((ignored ?? []).Select(p => (JsonNode?)p).ToArray()),
        };

        return Read<DuplicateAnswer>(Native.LibraryDuplicates(Live, request.ToJsonString())).Groups;
    }

    /// <summary>
    /// Mirrors the answer's shape {"groups": [...]} so the list can be unwrapped.
    /// </summary>
    private sealed record DuplicateAnswer(List<DuplicateGroup> Groups);

    public IReadOnlyList<TemplateInfo> Templates() =>
        Read<List<TemplateInfo>>(Native.LibraryTemplates(Live));

    /// <summary>Change how one slide is shown. Only the fields given are changed.</summary>
    public bool SetSlide(
        string path, int slide,
        string? label = null, string? hotKey = null, string? transition = null,
        bool clearBackground = false,
        string? audio = null, string? musicAction = null,
        string? background = null, string? backgroundFit = null)
    {
        // clearBackground is always sent. Every other field goes only when non-null, so null means
        // "leave as is", never "clear".
        var request = new JsonObject
        {
            ["path"] = path,
            ["slide"] = slide,
            ["clearBackground"] = clearBackground,
        };

        // A background travels only when given, together with its fit.
        if (background != null) { request["background"] = background; request["backgroundFit"] = backgroundFit; }

        // Absent fields are left as they are.
        if (audio != null) request["audio"] = audio;
        if (musicAction != null) request["musicAction"] = musicAction;
        if (label != null) request["label"] = label;
        if (hotKey != null) request["hotKey"] = hotKey;
        if (transition != null) request["transition"] = transition;

        return Node(Native.LibrarySetSlide(Live, request.ToJsonString()))["changed"]!.GetValue<bool>();
    }

    /// <summary>Split one lyric slide in two at the cut between <paramref name="shown"/>'s parts.</summary>
    public bool SplitSlide(string path, int slide, string shown, string before, string after)
    {
        var request = new JsonObject
        {
            ["path"] = path, ["slide"] = slide, ["shown"] = shown, ["before"] = before, ["after"] = after,
        };

        return Node(Native.LibrarySplitSlide(Live, request.ToJsonString()))["changed"]!.GetValue<bool>();
    }

    /// <summary>Join two neighbouring slides, the earlier one given.</summary>
    public bool JoinSlides(string path, int earlier)
    {
        var request = new JsonObject { ["path"] = path, ["earlier"] = earlier };

        return Node(Native.LibraryJoinSlides(Live, request.ToJsonString()))["changed"]!.GetValue<bool>();
    }

    /// <summary>Set how many lines one lyric slide is broken into.</summary>
    public bool Reline(string path, int slide, int lines)
    {
        var request = new JsonObject { ["path"] = path, ["slide"] = slide, ["lines"] = lines };
        return Node(Native.LibraryReline(Live, request.ToJsonString()))["changed"]!.GetValue<bool>();
    }

    /// <summary>
    /// Rebreak the whole song to <paramref name="lines"/> lines a slide under
    /// <paramref name="template"/>. Returns whether it changed and what was skipped.
    /// </summary>
    public (bool Changed, IReadOnlyList<string> Skipped) RelineSong(
        string path, int lines, string? template)
    {
        var request = new JsonObject
        {
            ["path"] = path, ["whole"] = true, ["lines"] = lines, ["template"] = template,
        };

        var answer = Node(Native.LibraryReline(Live, request.ToJsonString()));
        // A missing "skipped" list means nothing was skipped.
        var skipped = answer["skipped"] is JsonArray list ? list.Select(n => n!.GetValue<string>()).ToList() : [];

        return (answer["changed"]!.GetValue<bool>(), skipped);
    }

    /// <summary>
    /// Edit a song's slide list by one of the engine's operations.
    /// <paramref name="fill"/> adds what the operation needs, by the engine's names.
    /// </summary>
    /// <remarks>
    /// Whether anything changed, the undo and redo depths after it, and
    /// <c>Slides</c> for the operations that hand slides back (copy).
    /// </remarks>
    public ArrangeResult Arrange(string path, string op, Action<JsonObject>? fill = null)
    {
        // path and op are set first. fill runs after them, so a key it writes under either name
        // replaces them.
        var request = new JsonObject { ["path"] = path, ["op"] = op };
        fill?.Invoke(request);

        var answer = Node(Native.LibraryArrange(Live, request.ToJsonString()));
        // changed, undo and redo are required in every answer; "slides" is present only for
        // operations that hand slides back.
        return new ArrangeResult(
            answer["changed"]!.GetValue<bool>(),
            answer["undo"]!.GetValue<int>(),
            answer["redo"]!.GetValue<int>(),
            answer["slides"] as JsonArray);
    }

    public sealed record ArrangeResult(bool Changed, int Undo, int Redo, JsonArray? Slides = null);

    /// <summary>
    /// Keeps the caller's order and any duplicates, unlike BakeSlides, which sorts.
    /// </summary>
    private static JsonArray Indices(IEnumerable<int> slides) =>
        new(slides.Select(i => (JsonNode?)JsonValue.Create(i)).ToArray());

    public bool DeleteSlides(string path, IEnumerable<int> slides) =>
        Arrange(path, "delete", r => r["slides"] = Indices(slides)).Changed;

    public bool MoveSlides(string path, IEnumerable<int> slides, int group, int at) =>
        Arrange(path, "move", r =>
        {
            r["slides"] = Indices(slides);
            r["group"] = group;
            r["at"] = at;
        }).Changed;

    /// <summary>Move slides to the end of a group.</summary>
    public bool MoveToGroup(string path, IEnumerable<int> slides, int group) =>
        MoveSlides(path, slides, group, Song(path).Groups[group].Count);

    public bool DuplicateSlides(string path, IEnumerable<int> slides) =>
        Arrange(path, "duplicate", r => r["slides"] = Indices(slides)).Changed;

    public bool AddSlideAfter(string path, int slide) =>
        Arrange(path, "add_after", r => r["slide"] = slide).Changed;

    public bool RefitBackgrounds(string path, IEnumerable<int> slides, string fit) =>
        Arrange(path, "refit", r =>
        {
            r["slides"] = Indices(slides);
            r["fit"] = fit;
        }).Changed;

    /// <summary>The listed slides as the engine copies them, empty when none come back.</summary>
    public JsonArray CopySlides(string path, IEnumerable<int> slides) =>
        Arrange(path, "copy", r => r["slides"] = Indices(slides)).Slides ?? new JsonArray();

    public bool PasteSlides(string path, JsonArray slides, int group, int at) =>
        Arrange(path, "paste", r =>
        {
            // A copy, so the caller's array keeps its own parent.
            r["pasted"] = JsonNode.Parse(slides.ToJsonString());
            // group and at name the insertion point for the pasted slides.
            r["group"] = group;
            r["at"] = at;
        }).Changed;

    public bool AddGroup(string path, int slide, string name, double[]? color = null) =>
        Arrange(path, "group_add", r =>
        {
            r["slide"] = slide;
            r["name"] = name;
            // With no colour the key is left out entirely rather than sent as null.
            if (color != null) r["color"] = new JsonArray(color.Select(c => (JsonNode?)JsonValue.Create(c)).ToArray());
        }).Changed;

    public bool MoveToNewGroup(string path, IEnumerable<int> slides, string name, double[]? color = null) =>
        Arrange(path, "group_new", r =>
        {
            r["slides"] = Indices(slides);
            r["name"] = name;
            if (color != null) r["color"] = new JsonArray(color.Select(c => (JsonNode?)JsonValue.Create(c)).ToArray());
        }).Changed;

    public bool RenameGroup(string path, int group, string name) =>
        Arrange(path, "group_rename", r =>
        {
            r["group"] = group;
            r["name"] = name;
        }).Changed;

    public bool RecolorGroup(string path, int group, double[] color) =>
        Arrange(path, "group_color", r =>
        {
            r["group"] = group;
            r["color"] = new JsonArray(color.Select(c => (JsonNode?)JsonValue.Create(c)).ToArray());
        }).Changed;

    public bool DeleteGroup(string path, int group) =>
        Arrange(path, "group_delete", r => r["group"] = group).Changed;

    public bool MoveGroup(string path, int from, int to) =>
        Arrange(path, "group_move", r =>
        {
            // The engine names the source "group" and the target "to".
            r["group"] = from;
            r["to"] = to;
        }).Changed;

    /// <summary>Resize the song's slides; <paramref name="fill"/> names slides sent along with it.</summary>
    public bool Resize(string path, double width, double height, IEnumerable<int>? fill = null) =>
        Arrange(path, "resize", r =>
        {
            r["width"] = width;
            r["height"] = height;
            // Without fill the "slides" key is absent. An empty sequence still sends an empty
            // array.
            if (fill != null) r["slides"] = Indices(fill);
        }).Changed;

    public SongLibrary.ArrangeResult Undo(string path) => Arrange(path, "undo");

    public SongLibrary.ArrangeResult Redo(string path) => Arrange(path, "redo");

    /// <summary>
    /// History sends no further fields. Its result carries the current undo and redo depths like
    /// any other operation.
    /// </summary>
    public SongLibrary.ArrangeResult History(string path) => Arrange(path, "history");

    public bool SetSlideTexts(string path, string field, IReadOnlyDictionary<string, string> texts)
    {
        var list = new JsonObject();
        // Keys are the shown texts, so each shown text maps to exactly one replacement.
        foreach (var (shown, text) in texts) list[shown] = text;

        var request = new JsonObject
        {
            ["path"] = path, ["field"] = field, ["texts"] = list,
        };

        return Node(Native.LibrarySetSlideTexts(Live, request.ToJsonString()))["changed"]!.GetValue<bool>();
    }

    /// <summary>Replace a song's audio cues and arrangement; null clears the timeline.</summary>
    public bool SetTimeline(string path, SongTimeline? timeline)
    {
        // A null timeline is sent as JSON null, which clears it.
        var request = new JsonObject
        {
            ["path"] = path,
            ["timeline"] = timeline is null ? null : new JsonObject
            {
                ["cues"] = new JsonArray([.. timeline.Cues.Select(c => (JsonNode)new JsonObject
                {
                    ["at"] = c.At,
                    ["index"] = c.Index,
                })]),
                ["arrangementID"] = timeline.ArrangementId,
                ["audioPath"] = timeline.AudioPath,
            },
        };

        return Node(Native.LibrarySetTimeline(Live, request.ToJsonString()))["changed"]!.GetValue<bool>();
    }

    /// <summary>
    /// Every slide's stable id and text, leaving out slides without an id or
    /// without any text.
    /// </summary>
    public IReadOnlyList<(string Id, string Text)> TranslationSources(string path)
    {
        var request = new JsonObject { ["path"] = path };
        // A missing id or text reads as "", and such slides are dropped. Whitespace-only text like
        // "  \n" is dropped too.
        return Node(Native.LibraryTranslationSources(Live, request.ToJsonString()))["slides"]?.AsArray()
            .Select(s => (Id: s?["id"]?.GetValue<string>() ?? "", Text: s?["text"]?.GetValue<string>() ?? ""))
            .Where(s => s.Id.Length > 0 && s.Text.Trim().Length > 0)
            .ToList() ?? [];
    }

    /// <summary>Set a song's transition style and length.</summary>
    public bool SetTransition(string path, string? style, double? seconds)
    {
        // Null style or seconds are sent as JSON null.
        var request = new JsonObject { ["path"] = path, ["style"] = style, ["seconds"] = seconds };
        return Node(Native.LibrarySetTransition(Live, request.ToJsonString()))["changed"]!.GetValue<bool>();
    }

    /// <summary>Set a song's copyright credits.</summary>
    public bool SetCopyright(string path, Copyright copyright)
    {
        var request = new JsonObject
        {
            ["path"] = path,
            ["author"] = copyright.Author,
            ["copyrightYear"] = copyright.CopyrightYear,
            ["publisher"] = copyright.Publisher,
            ["songNumber"] = copyright.SongNumber,
        };

        return Node(Native.LibrarySetCopyright(Live, request.ToJsonString()))["changed"]!.GetValue<bool>();
    }

    /// <summary>A song's full text, for copying out.</summary>
    public string SongText(string path)
    {
        // The path goes as a plain string, not wrapped in JSON.
        var answer = Node(Native.LibrarySongText(Live, path));
        return answer["text"]!.GetValue<string>();
    }

    /// <summary>Change a song's text, found by what it shows.</summary>
    public bool SetSongText(string path, string shown, string text)
    {
        // CRLF is normalised to LF, as for new songs.
        var request = new JsonObject { ["path"] = path, ["shown"] = shown, ["text"] = text.Replace("\r\n", "\n") };
        return Node(Native.LibrarySetSongText(Live, request.ToJsonString()))["changed"]!.GetValue<bool>();
    }

    /// <summary>
    /// One look, ready for the owner to edit.
    /// </summary>
    public JsonObject Template(string id) => Node(Native.LibraryTemplate(Live, id)).AsObject();

    /// <summary>
    /// The stage look one song currently shows.
    /// </summary>
    public JsonObject BroadcastTemplate(string id) =>
        Node(Native.LibraryBroadcastTemplate(Live, id)).AsObject();

    /// <summary>Save a look. Returns the updated cards.</summary>
    public IReadOnlyList<TemplateInfo> SaveTemplate(JsonObject template) =>
        Read<List<TemplateInfo>>(Native.LibrarySaveTemplate(Live, template.ToJsonString()));

    /// <summary>
    /// Delete a look. Every remaining look comes back (possibly none), so the
    /// album can clear its selection.
    /// </summary>
    public IReadOnlyList<TemplateInfo> DeleteTemplate(string id) =>
        Read<List<TemplateInfo>>(Native.LibraryDeleteTemplate(Live, id));

    /// <summary>
    /// The scene one unsaved look would give a song's slide — not stored.
    /// </summary>
    public (JsonObject Scene, IReadOnlyList<string> Problems) TemplatePreview(string path, JsonObject template)
    {
        // Cloned so the caller's template keeps no parent and can be sent again for the next
        // preview.
        var request = new JsonObject { ["path"] = path, ["template"] = template.DeepClone() };
        var answer = Node(Native.LibraryTemplatePreview(Live, request.ToJsonString()));
        var problems = answer["problems"]?.AsArray().Select(p => p!.GetValue<string>()).ToList() ?? [];
        return (answer["scene"]!.AsObject(), problems);
    }

    /// <summary>
    /// A slide's graphics for the editor.
    /// </summary>
    public SlideLayout SlideElements(string path, int index)
    {
        var request = new JsonObject { ["path"] = path, ["index"] = index };
        return Read<SlideLayout>(Native.LibrarySlideElements(Live, request.ToJsonString()));
    }

    /// <summary>
    /// Apply a slide editor's edits. The returned node carries the slide as it
    /// was before them — the node to hand back to <see cref="RestoreSlide"/> —
    /// and the version left behind.
    /// </summary>
    /// <remarks>The slide as it was before them, and the version left behind once they land.</remarks>
    public (JsonNode Before, string Version) EditSlide(string path, int index, string version, JsonArray edits)
    {
        // edits is attached without a copy, so it must have no parent. After this call it belongs
        // to this request.
        var request = new JsonObject { ["path"] = path, ["index"] = index, ["version"] = version, ["edits"] = edits };
        var answer = Node(Native.LibraryEditSlide(Live, request.ToJsonString()));
        // Cloned out of the parsed answer so the caller gets a parentless node. RestoreSlide can
        // take it as it is.
        return (answer["before"]!.DeepClone(), answer["version"]!.GetValue<string>());
    }

    /// <summary>
    /// Put a slide back as <paramref name="slide"/> holds it, undoing an edit.
    /// </summary>
    /// <remarks>The slide as it stood before, and the version it left behind.</remarks>
    public (JsonNode Before, string Version) RestoreSlide(string path, int index, string version, JsonNode slide)
    {
        // Cloned so the caller can keep the same node for another restore.
        var request = new JsonObject
        {
            ["path"] = path, ["index"] = index, ["version"] = version, ["slide"] = slide.DeepClone(),
        };

        var answer = Node(Native.LibraryRestoreSlide(Live, request.ToJsonString()));
        return (answer["before"]!.DeepClone(), answer["version"]!.GetValue<string>());
    }

    /// <summary>
    /// Tell the engine that a font folder arrived or went.
    /// </summary>
    public void FontFolder(string folder, bool present)
    {
        var request = new JsonObject { ["folder"] = folder, ["present"] = present };
        // Parsed only to surface a failure.
        Node(Native.LibraryFontFolder(Live, request.ToJsonString()));
    }

    /// <summary>
    /// The styled face the engine would pick for a face name, a weight and a slant.
    /// </summary>
    public string StyledFace(string name, bool bold, bool italic = false)
    {
        var request = new JsonObject { ["name"] = name, ["bold"] = bold, ["italic"] = italic };
        return Node(Native.LibraryStyledFace(Live, request.ToJsonString()))["name"]!.GetValue<string>();
    }

    /// <summary>
    /// Both font lists: the preferred faces and the others.
    /// </summary>
    public (IReadOnlyList<string> Preferred, IReadOnlyList<string> Others) Fonts()
    {
        var answer = Node(Native.LibraryFonts(Live));
        // Either list missing reads as empty.
        return (StringList(answer["preferred"]), StringList(answer["others"]));
    }

    internal static List<string> StringList(JsonNode? list) =>
        list?.AsArray().Select(n => n!.GetValue<string>()).ToList() ?? [];

    /// <summary>Choose the look new and re-broken songs are baked with.</summary>
    public string? SetDefaultTemplate(string id)
    {
        var answer = Node(Native.LibrarySetDefaultTemplate(Live, new JsonObject { ["id"] = id }.ToJsonString()));
        // Null when the answer names no default.
        return answer["default"]?.GetValue<string>();
    }

    public string Rename(string path, string title)
    {
        var request = new JsonObject { ["path"] = path, ["title"] = title };
        var answer = Node(Native.LibraryRename(Live, request.ToJsonString()));
        // The title can change the file's path. The returned path replaces the old one for later
        // calls.
        return answer["path"]!.GetValue<string>();
    }

    public void Forget(string path)
    {
        // The answer is only checked for failure, never parsed.
        Text(Native.LibraryForget(Live, path));
    }

    public void Dispose()
    {
        // Zeroing makes a second Dispose a no-op and makes later calls throw
        // ObjectDisposedException.
        if (library != nint.Zero)
        {
            Native.LibraryFree(library);
            library = nint.Zero;
        }
    }

    private nint Live =>
        library != nint.Zero ? library : throw new ObjectDisposedException(nameof(SongLibrary));

    /// <summary>
    /// The archive handle, for the rest of the engine's entry points that take one.
    /// </summary>
    internal nint Handle => Live;

    private static string Text(nint answer)
    {
        // A null from Take counts as failure. The engine's last error is used when it has one,
        // otherwise a fixed message.
        return Native.Take(answer) ?? throw new EngineException(Native.LastError() ?? "엔진 오류");
    }

    private static JsonNode Node(nint answer) => JsonNode.Parse(Text(answer))!;

    private static T Read<T>(nint answer) =>
        JsonSerializer.Deserialize<T>(Text(answer), Json)!;
}
