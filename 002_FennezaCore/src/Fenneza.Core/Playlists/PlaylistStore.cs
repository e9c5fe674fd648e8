using System.Text.Json;
using System.Text.Json.Serialization;
using Fenneza.Engine;

namespace Fenneza.Playlists;

/// One item in a playlist: a song or a gap.
public sealed class PlaylistItem
{
    /// Leave this as null until a gap is being written; Rust
    /// writes the gap time into the playlist and must remain
    /// able to be read by this editor.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Minutes { get; set; }
    /// <summary>
    /// Unknown fields read from the file are written back unchanged.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Other { get; set; }
    /// <summary>
    /// Each new item gets its own id; Add relies on it to find the item again after Insert.
    /// </summary>
    public string Id { get; set; } = PlaylistStore.NewId();
    public string Kind { get; set; } = "song";
    public string Path { get; set; } = "";
    public string Title { get; set; } = "";
    public string Note { get; set; } = "";
}

public sealed class Playlist
{
    /// <summary>
    /// The file uses "cuebookServiceID", which differs from the web naming default.
    /// </summary>
    [JsonPropertyName("cuebookServiceID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CuebookServiceId { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Memo { get; set; }
    /// A field the app does not know stays in the file the way it is
    /// read; a version written later with such a field is not lost to
    /// an older version.
    [JsonExtensionData] public Dictionary<string, JsonElement>? Other { get; set; }
    public string Id { get; set; } = PlaylistStore.NewId();
    public string Name { get; set; } = "";
    public List<PlaylistItem> Items { get; set; } = new();
}

/// The editor's list, loaded from and written to the playlist file
/// through the same Rust code. Every change is handed to Rust just
/// as it is done, and what the editor shows afterwards is read back
/// from Rust: a request can be refused there, which is the reason the
/// editor asks before replacing a selected playlist or removing an
/// item it is showing.
public sealed class PlaylistStore : IDisposable
{
    private readonly SafeList<Playlist> stored;
    private readonly EnginePlaylists engine = new();

    /// The library folder that was given when the editor opened.
    private readonly string songsFolder;

    /// <summary>
    /// Apply writes this field directly, so adopting Rust's selection never sends a select back.
    /// </summary>
    private string? selectedId;

    /// The items handed to the last request, kept by id. Rust returns
    /// each item the way it stored it, which drops anything this build
    /// does not know; what the user still has on screen is kept from
    /// this set instead.
    private readonly Dictionary<string, PlaylistItem> handed = new();

    public List<Playlist> Playlists
    {
        get;
    } = new();

    public string? SelectedId
    {
        get => selectedId;
        set
        {
            // The select request's answer is not applied; only the local id changes.
            selectedId = value;
            engine.Send(new { select = value });
        }
    }

    /// <summary>
    /// Null when the id is not in the current list.
    /// </summary>
    public Playlist? Selected =>
        Playlists.FirstOrDefault(p => p.Id == SelectedId);

    /// The file exists but cannot be read; the list shown is the kept
    /// copy Rust set aside, and nothing written this session is read
    /// again.
    public bool IsUnreadable => stored.State == Stored.Unreadable;

    /// Whether the kept copy is still there to be set aside; it is
    /// removed once it has been set aside once.
    public bool CanStartOver => IsUnreadable
        && stored.KeptAside is { } kept && File.Exists(kept);

    /// The file could not be reached on this occasion, so the list
    /// shown is what this session last read.
    public bool IsUnavailable => stored.State == Stored.Unavailable;

    public bool FromBackup => stored.FromBackup;
    public int Skipped => stored.Skipped;

    /// The file is newer than the build.
    public bool IsNewer => stored.State == Stored.Newer;

    /// The message the editor shows about the file.
    public string? Problem { get; private set; }

    public PlaylistStore(string path, string songsFolder)
    {
        // Throws if the store cannot be opened, before anything is loaded.
        stored = new SafeList<Playlist>(path, "playlists");
        this.songsFolder = songsFolder;
        Load();
    }

    /// <summary>
    /// Upper-case GUID text, the same form for playlists and items.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString().ToUpperInvariant();

    public void Load()
    {
        Playlists.Clear();
        Playlists.AddRange(stored.Load());
        // save: false means reading the file never writes it back by itself.
        Apply(engine.Send(new { list = new { playlists = Playlists, select = selectedId } }), save: false);

        // The playlist items that no longer point at their own file
        // follow the moved files in the library.
        Repair();
    }

    /// Matches the playlist items that no longer point at their own
    /// file with anything now in the library: a moved, renamed, or
    /// restored file under its old name. The items that still point at
    /// their file stay unchanged.
    private void Repair()
    {
        // Gaps are skipped, and each missing path is asked about once however many items use it.
        var missing = Playlists.SelectMany(p => p.Items)
            .Where(i => i.Kind == "song" && !File.Exists(i.Path))
            .Select(i => i.Path).Distinct().ToList();
        // Without missing songs or a library folder, Rust is not asked at all.
        if (missing.Count == 0 || !Directory.Exists(songsFolder))
        {
            return;
        }

        // Only the folder's top level is listed. Names are put in NFC so a composed and a
        // decomposed spelling of the same name compare equal.
        var names = Directory.EnumerateFiles(songsFolder, "*.fenneza")
            .Select(f => Path.GetFileName(f).Normalize(System.Text.NormalizationForm.FormC)).ToList();
        var answer = engine.Send(new { repair = new { missing, library = names, directory = songsFolder } });
        // Repairs are written only when something changed and the file is one this build may
        // write.
        Apply(answer, save: answer.Changed && !IsUnreadable && !IsNewer);
    }

    private void Apply(EnginePlaylists.Answer answer, bool save = true)
    {
        // What was on screen is still there after Rust has answered,
        // and every cached view the editor holds refers to it. Rust
        // still decides what the list is, the order of the items, and
        // the selection; an item already on screen keeps its own
        // instance and has its fields set to what Rust returned.
        var current = Playlists.ToDictionary(p => p.Id);
        var playlists = new List<Playlist>();
        foreach (var entry in answer.Playlists)
        {
            // id, name and items must be present in Rust's answer; memo and the service id may be
            // absent.
            var id = entry["id"]!.GetValue<string>();
            var playlist = current.TryGetValue(id, out var held)
                ? held
                : new Playlist { Id = id };
            playlist.Name = entry["name"]!.GetValue<string>();
            playlist.Memo = entry["memo"]?.GetValue<string>();
            playlist.CuebookServiceId = entry["cuebookServiceID"]?.GetValue<string>();

            // An instance shown before the request stays the row Rust
            // kept.
            var heldItems = new Dictionary<string, PlaylistItem>();
            foreach (var item in playlist.Items)
            {
                // With duplicate item ids, the first instance is the one kept.
                heldItems.TryAdd(item.Id, item);
            }
            var items = new List<PlaylistItem>();
            foreach (var entryItem in entry["items"]!.AsArray())
            {
                var itemId = entryItem!["id"]!.GetValue<string>();
                PlaylistItem item;
                // Precedence is the instance just handed over, then the one already shown, then a
                // new one. Removal means an instance is used at most once per answer.
                if (handed.Remove(itemId, out var given))
                {
                    item = given;
                }
                else if (heldItems.Remove(itemId, out var kept))
                {
                    item = kept;
                }
                else
                {
                    item = new PlaylistItem { Id = itemId };
                }
                item.Kind = entryItem["kind"]!.GetValue<string>();
                item.Path = entryItem["path"]!.GetValue<string>();
                item.Title = entryItem["title"]!.GetValue<string>();
                // A missing note becomes "". A missing minutes value becomes null, which keeps it
                // out of the written file.
                item.Note = entryItem["note"]?.GetValue<string>() ?? "";
                item.Minutes = entryItem["minutes"]?.GetValue<int>();
                items.Add(item);
            }
            playlist.Items = items;
            playlists.Add(playlist);
        }
        // Handed items Rust did not return are dropped here so they cannot be reused by a later
        // answer.
        handed.Clear();
        Playlists.Clear();
        Playlists.AddRange(playlists);
        // Set without the setter, so Rust's selection is not echoed back to it.
        selectedId = answer.Selected;
        if (save && answer.Changed)
        {
            Save();
        }
    }

    private Playlist? Find(string id) => Playlists.FirstOrDefault(p => p.Id == id);

    private void Hand(IEnumerable<PlaylistItem> items)
    {
        foreach (var item in items)
        {
            // A later item with the same id replaces an earlier one.
            handed[item.Id] = item;
        }
    }

    /// Whether an item's file is gone from the library.
    public static bool IsMissing(PlaylistItem item) => !File.Exists(item.Path);

    /// Writes the list; a failure is kept as the problem to show.
    private void Save(List<Playlist>? playlists = null)
    {
        // Only EngineException is turned into Problem; a successful write clears it.
        try
        {
            stored.Save(playlists ?? this.Playlists);
            Problem = null;
        }
        catch (EngineException error)
        {
            Problem = error.Message;
        }
    }

    /// Sets the list that could not be read aside and starts with
    /// none.
    public bool StartOver()
    {
        if (!CanStartOver || !stored.StartOver())
        {
            return false;
        }
        Playlists.Clear();
        // Starts from an empty list with nothing selected; nothing is saved here.
        Apply(engine.Send(new { list = new { playlists = Playlists, select = (string?)null } }), save: false);
        Problem = null;
        return true;
    }

    /// Goes back to the file once it can be read again.
    public void TryAgain()
    {
        // Unavailable reloads the file. Otherwise a save that failed earlier is retried only when
        // the file is writable.
        if (IsUnavailable)
        {
            // What this session last read is not by itself more
            // recent: another process can have written the file in
            // between, and that is what the return to the file is
            // for. The selection is kept when the playlist still
            // exists there.
            var chosen = SelectedId;
            // Load adopts the selection from Rust's answer, so the earlier choice is put back
            // afterwards.
            Load();
            if (Playlists.Any(p => p.Id == chosen))
            {
                SelectedId = chosen;
            }
        }
        else if (Problem is not null && !IsUnreadable && !IsNewer)
        {
            Save();
        }
    }

    // Returns the playlist this session shows afterwards, for a
    // caller that opens what it has just written.
    public Playlist? UpsertCuebook(string serviceId, string name, List<PlaylistItem> items)
    {
        // Handed before sending, so the answer reuses the caller's instances.
        Hand(items);
        var answer = engine.Send(new { upsertCuebook = new { serviceID = serviceId, name, items, id = NewId() } });
        Apply(answer);
        return Find(answer.Id);
    }

    public Playlist Create(string name, bool select = true)
    {
        var answer = engine.Send(new { create = new { id = NewId(), name, select } });
        Apply(answer);
        // Throws when Rust's answer names no playlist that is in the list.
        return Find(answer.Id ?? "") ?? throw new EngineException("플레이리스트를 만들지 못했습니다");
    }

    public void Rename(string id, string name) => Apply(engine.Send(new { rename = new { id, name } }));

    public void Delete(string id) => Apply(engine.Send(new { delete = id }));

    public void SetMemo(string id, string memo) => Apply(engine.Send(new { memo = new { id, memo } }));

    /// The new songs are the playlist's own instances: they belong to
    /// the list from here on, and it is their tick boxes and editing
    /// that the screen then shows.
    public void Insert(string id, IEnumerable<PlaylistItem> items, int? gap = null)
    {
        // This local list shadows the field of the same name.
        var handed = items.ToList();
        Hand(handed);
        Apply(engine.Send(new { insert = new { id, items = handed, gap } }));
    }

    /// A song put at the end of the playlist with this name, which is
    /// made (and not selected) when there is none: what the web editor
    /// saves into. Returns the item as the list keeps it.
    public PlaylistItem? Add(string name, string path)
    {
        // Exact name match; the first playlist with that name wins.
        var playlist = Playlists.FirstOrDefault(p => p.Name == name) ?? Create(name, select: false);
        // Title is the file name without extension, so "/songs/Hymn.fenneza" gives "Hymn". Kind
        // stays "song".
        var item = new PlaylistItem { Path = path, Title = Path.GetFileNameWithoutExtension(path) };
        Insert(playlist.Id, [item]);
        // Null when Rust refused the insert or the playlist is gone.
        return Find(playlist.Id)?.Items.FirstOrDefault(i => i.Id == item.Id);
    }

    public void Remove(string id, string itemId) => Apply(engine.Send(new { remove = new { id, item = itemId } }));

    /// Whether the move changed anything; the editor can stop its
    /// keyboard repeat when it did not.
    public bool Move(string id, string itemId, int gap)
    {
        var answer = engine.Send(new { move = new { id, item = itemId, gap } });
        Apply(answer);
        return answer.Changed;
    }

    public void SetNote(string id, string itemId, string note) => Apply(engine.Send(new { note = new { id, item = itemId, note } }));

    public void SetMinutes(string id, string itemId, int? minutes) => Apply(engine.Send(new { minutes = new { id, item = itemId, minutes } }));

    /// A library song moved under the same id, and playlist entries
    /// that pointed to its old path follow it; matching entries are
    /// refreshed from the file's current title.
    public void Repoint(string from, string to, string title) => Apply(engine.Send(new { repoint = new { from, to, title } }));

    /// A file moved to another folder of the library, and playlist
    /// entries that played it follow it to its place under its own
    /// name; nothing outside the library is changed.
    public void RepointMedia(string from, string to) => Apply(engine.Send(new { repointMedia = new { from, to } }));

    public void Dispose()
    {
        // The engine is released before the store.
        engine.Dispose();
        stored.Dispose();
    }
}
