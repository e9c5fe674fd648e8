using System.Text.Json.Nodes;
using Fenneza.Engine;
using Fenneza.Playlists;

namespace Fenneza.Live;

/// <summary>
/// The operator's stage-layout library (§16a), persisted one JSON file per operator. The default
/// layout and its five named presets are authored once in Rust (`fenneza.streaming.layout`) and
/// read here at runtime, so no preset geometry is written in C# (UBIQUITOUS_LANGUAGE §15: no
/// hardcoding).
///
/// A default layout is a first-run seed only: once a catalogued layout exists it is trusted as-is,
/// so deleting or restacking "유튜브 기본" sticks.
/// </summary>
public sealed class StageLayouts : IDisposable
{
    /// <summary>Grid columns and rows (UBIQUITOUS_LANGUAGE §16a.2).</summary>
    public const int Columns = 12, Rows = 8;

    /// <summary>The cell-kind catalogue: names and display labels.</summary>
    public static IReadOnlyList<(string Name, string Label)> Kinds => Catalogue().Kinds;

    /// <summary>The display label for a cell kind (§16a), or 알 수 없음 when the kind is unknown.</summary>
    public static string Label(string kind) =>
        Kinds.FirstOrDefault(k => k.Name == kind).Label ?? "알 수 없음";

    static (IReadOnlyList<(string, string)> Kinds, IReadOnlyList<(string Key, StageLayoutDef Layout)> Presets) catalogue;

    /// <summary>
    /// The cell-kind catalogue and the built-in presets (UBIQUITOUS_LANGUAGE §16a) — wording and
    /// frame defaults authored once in Rust (<c>fenneza.streaming.layout</c>).
    /// </summary>
    static (IReadOnlyList<(string, string)> Kinds, IReadOnlyList<(string Key, StageLayoutDef Layout)> Presets) Catalogue()
    {
        if (catalogue.Kinds is not null) return catalogue;
        var json = Native.Take(Native.StageLayouts())
                   ?? throw new EngineException(Native.LastError() ?? "스테이지 레이아웃을 읽지 못했습니다");
        var doc = JsonNode.Parse(json)!;

        var kinds = doc["kinds"]!.AsArray()
            .Select(k => (Name: k!["name"]!.GetValue<string>(), Label: k["label"]!.GetValue<string>()))
            .ToList();

        var presets = doc["presets"]!.AsArray().Select(p => (p!["key"]!.GetValue<string>(), new StageLayoutDef("",
                p["name"]!.GetValue<string>(),
                [.. p["widgets"]!.AsArray().Select(w => new StageWidget("",
                    w!["kind"]!.GetValue<string>(),
                    new GridSpot(w["frame"]!["column"]!.GetValue<int>(), w["frame"]!["row"]!.GetValue<int>(),
                        w["frame"]!["width"]!.GetValue<int>(), w["frame"]!["height"]!.GetValue<int>())))])))
            .ToList();

        return catalogue = (kinds, presets);
    }

    /// <summary>"유튜브 기본" — always the first preset (UBIQUITOUS_LANGUAGE §16a.3).</summary>
    public static List<StageLayoutDef> Presets() =>
        [.. Catalogue().Presets.Select(p => p.Layout with
        {
            Id = NewId(),
            Widgets = [.. p.Layout.Widgets.Select(w => w with { Id = NewId() })],
        })];

    /// <summary>
    /// A preset's name by key — names live in Rust, so callers ask here rather than keeping a
    /// second copy. Null when the key is unknown.
    /// </summary>
    public static string? PresetName(string key) => Catalogue().Presets.FirstOrDefault(p => p.Key == key).Layout?.Name;

    readonly SafeList<StageLayoutDef> stored;

    public StageLayouts(string path)
    {
        stored = new(path, "list");

        var loaded = stored.Load();
        // A readable catalogue with nothing in it is seeded as the defaults; a file the schema
        // gate refused is not overwritten with them (§14).
        Layouts = loaded.Count > 0 ? loaded : Presets();
        if (loaded.Count == 0) Save();
    }

    /// <summary>Every stored layout, in operator order ("유튜브 기본" first unless reordered).</summary>
    public List<StageLayoutDef> Layouts { get; private set; }

    public string? Problem => stored.Health("스테이지 레이아웃");

    /// <summary>Whether the stored list is readable (<see cref="Stored.Nothing"/> counts as readable).</summary>
    public bool Readable => stored.State is Stored.Read or Stored.Nothing;

    public static string NewId() => Guid.NewGuid().ToString().ToUpperInvariant();

    /// <summary>The layout with this id, or null. Unknown ids are the caller's error (§15).</summary>
    public StageLayoutDef? Find(string id) => Layouts.FirstOrDefault(l => l.Id == id);

    /// <summary>Replace a stored layout with its edited counterpart (same id).</summary>
    public void Update(StageLayoutDef layout)
    {
        var index = Layouts.FindIndex(l => l.Id == layout.Id);
        if (index < 0) return;
        Layouts[index] = layout;
        Save();
    }

    /// <summary>
    /// Duplicate a layout under a fresh id and name (§16a.3). <c>name</c> is an operator label, stored
    /// verbatim (§15).
    /// </summary>
    public StageLayoutDef Duplicate(StageLayoutDef layout, string name)
    {
        var copy = layout with
        {
            Id = NewId(), Name = name,
            Widgets = [.. layout.Widgets.Select(w => w with { Id = NewId() })],
        };
        Layouts.Add(copy);
        Save();
        return copy;
    }

    /// <summary>
    /// Delete a stored layout. The library keeps at least one — the live layout has to come from
    /// somewhere (§16a.2). False when it is the last one or the id is unknown.
    /// </summary>
    public bool Delete(string id)
    {
        if (Layouts.Count < 2 || Layouts.RemoveAll(l => l.Id == id) == 0) return false;
        Save();
        return true;
    }

    /// <summary>「기본값으로 되돌리기」 — replaces the library with the built-in presets.</summary>
    public void ResetToPresets()
    {
        Layouts = Presets();
        Save();
    }

    /// <summary>The first free 4×2 window for a newly added widget (§16a.3), or the top-left when none is free.</summary>
    public static StageWidget Placed(StageLayoutDef layout, string kind)
    {
        for (var row = 0; row + 2 <= Rows; row++)
        {
            for (var column = 0; column + 4 <= Columns; column++)
            {
                var spot = new GridSpot(column, row, 4, 2);

                if (layout.Widgets.All(w => !w.Frame.Overlaps(spot)))
                    return new(NewId(), kind, spot);
            }
        }

        return new(NewId(), kind, new(0, 0, 4, 2));
    }

    void Save()
    {
        if (stored.State is Stored.Read or Stored.Nothing)
        {
            try { stored.Save(Layouts); }
            catch (EngineException) { /* the disk write is best-effort */ }
        }
    }

    public void Dispose() => stored.Dispose();
}
