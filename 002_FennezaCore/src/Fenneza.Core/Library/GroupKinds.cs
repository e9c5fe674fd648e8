using Fenneza.Engine;
using Fenneza.Playlists;

namespace Fenneza.Library;

/// <summary>A 그룹 종류 with its colour — the name is what a 그룹 사용법 line is written with. -- 그룹 종류 하나 — 그룹 사용법 줄에 쓰는 이름과 색.</summary>
public sealed record GroupKind(string Name, GroupColor Color);

/// <summary>한 그룹의 색, 빨강·초록·파랑·투명도. -- A group's colour, red · green · blue · opacity.</summary>
public sealed record GroupColor(double Red, double Green, double Blue, double Alpha = 1)
{
    /// <summary>빨강·초록·파랑·투명도 순서.</summary>
    public double[] ToArray() => [Red, Green, Blue, Alpha];

    /// <summary>0–255 values, turned into fractions. -- 0–255 값을 0–1로.</summary>
    public static GroupColor Rgb(int red, int green, int blue) => new(red / 255.0, green / 255.0, blue / 255.0);
}

/// <summary>
/// The editable set of 그룹 종류. -- 편집할 수 있는 그룹 종류 목록.
/// </summary>
public sealed class GroupKinds : IDisposable
{
    private readonly SafeList<GroupKind> stored;

    public GroupKinds(string path)
    {
        stored = new SafeList<GroupKind>(path, "list");
        var loaded = stored.Load();
        // An empty or unread store falls back to a copy of Standard, so later edits never touch
        // the shared list.
        Kinds = loaded.Count > 0 ? loaded : [.. Standard];
    }

    public List<GroupKind> Kinds { get; private set; }

    public string? Problem => stored.Health("그룹 종류");
    /// <summary>
    /// Read and Nothing are the only states in which Save writes back.
    /// </summary>
    public bool Readable => stored.State is Stored.Read or Stored.Nothing;

    /// <summary>표준 목록과 같은지.</summary>
    public bool IsStandard => Kinds.SequenceEqual(Standard);

    /// <summary>
    /// Names clash ignoring case under the current culture. "except" skips the entry being renamed,
    /// so it may keep its own name or change only its case.
    /// </summary>
    private bool Taken(string name, int? except = null) =>
        Kinds.Where((_, i) => i != except).Any(k => string.Equals(k.Name, name, StringComparison.CurrentCultureIgnoreCase));

    /// <summary>겹치지 않는 새 이름과, 아직 쓰이지 않은 팔레트 색으로 새 종류를 더한다.</summary>
    public GroupKind AddNew()
    {
        var name = "새 그룹";
        // Tries "새 그룹", then numbers from 2 upward until a name is free.
        for (int n = 2; Taken(name); n++) name = $"새 그룹 {n}";
        // Takes the first palette colour no kind uses. Once all fourteen are taken, it reuses the
        // first.
        var color = Palette.Select(p => p.Color).FirstOrDefault(c => Kinds.All(k => k.Color != c)) ?? Palette[0].Color;
        var kind = new GroupKind(name, color);
        Kinds.Add(kind);
        Save();
        return kind;
    }

    /// <summary>No message, when the name's fine. -- 검사를 통과하면 null.</summary>
    public string? Rename(int index, string name)
    {
        string trimmed = name.Trim();
        // An index out of range returns null, the same answer as success.
        if (index < 0 || index >= Kinds.Count) return null;
        if (trimmed.Length == 0) return "이름을 입력하세요";
        if (Taken(trimmed, index)) return "같은 이름의 그룹 종류가 이미 있습니다";
        // Only a real change is saved. Surrounding spaces are trimmed before comparing.
        if (trimmed != Kinds[index].Name) { Kinds[index] = Kinds[index] with { Name = trimmed }; Save(); }
        return null;
    }

    public void Recolor(int index, GroupColor color)
    {
        if (index >= 0 && index < Kinds.Count && Kinds[index].Color != color)
        { Kinds[index] = Kinds[index] with { Color = color }; Save(); }
    }

    /// <summary>At least one stays. -- 그룹 종류는 하나 이상 남는다.</summary>
    public string? Remove(int index)
    {
        if (index < 0 || index >= Kinds.Count) return null;
        // The last remaining kind cannot be removed.
        if (Kinds.Count <= 1) return "그룹 종류는 하나 이상 있어야 합니다";
        Kinds.RemoveAt(index);
        Save();
        return null;
    }

    public void Move(int index, int by)
    {
        // "by" is an offset. A move whose source or target falls outside the list does nothing,
        // and otherwise the two entries swap.
        int to = index + by;
        if (index < 0 || index >= Kinds.Count || to < 0 || to >= Kinds.Count) return;
        (Kinds[index], Kinds[to]) = (Kinds[to], Kinds[index]);
        Save();
    }

    public void Reset() { Kinds = [.. Standard]; Save(); }

    private void Save()
    {
        // In any other store state nothing is written, so the stored file stays as it was.
        if (stored.State is not (Stored.Read or Stored.Nothing)) return;
        // A failed write leaves the in-memory list as edited.
        try { stored.Save(Kinds); } catch (EngineException) { /* 저장에 실패해도 목록은 그대로 남는다. */ }
    }

    public void Dispose() => stored.Dispose();

    /// <summary>The colours a group can take, with their names. -- 그룹이 가질 수 있는 색과 그 이름.</summary>
    /// <remarks>새 종류는 기존 종류가 쓰지 않는 첫 번째 팔레트 색으로 시작한다.</remarks>
    public static readonly IReadOnlyList<(string Name, GroupColor Color)> Palette =
    [
        ("파랑", GroupColor.Rgb(0, 0, 254)), ("하늘", GroupColor.Rgb(56, 182, 255)), ("청록", GroupColor.Rgb(0, 128, 128)),
        ("초록", GroupColor.Rgb(34, 255, 6)), ("노랑", GroupColor.Rgb(255, 212, 0)), ("주황", GroupColor.Rgb(252, 127, 8)),
        ("빨강", GroupColor.Rgb(251, 0, 6)), ("분홍", GroupColor.Rgb(255, 79, 163)), ("보라", GroupColor.Rgb(138, 92, 255)),
        ("자주", GroupColor.Rgb(106, 0, 108)), ("갈색", GroupColor.Rgb(139, 90, 43)), ("회색", GroupColor.Rgb(67, 67, 67)),
        ("검정", GroupColor.Rgb(0, 0, 0)), ("흰색", GroupColor.Rgb(255, 255, 255))
    ];

    /// <summary>The standard kinds, used when no list has been saved. -- 저장된 목록이 없을 때 쓰는 표준 11종.</summary>
    public static readonly IReadOnlyList<GroupKind> Standard =
    [
        new("Verse 1", GroupColor.Rgb(0, 0, 254)), new("Verse 2", GroupColor.Rgb(34, 255, 6)), new("Verse 3", GroupColor.Rgb(0, 128, 128)),
        new("Verse 4", GroupColor.Rgb(255, 212, 0)), new("Pre-Cho", GroupColor.Rgb(252, 127, 8)), new("Chorus 1", GroupColor.Rgb(251, 0, 6)),
        new("Chorus 2", GroupColor.Rgb(106, 0, 108)), new("Bridge 1", GroupColor.Rgb(255, 255, 255)), new("Tag", GroupColor.Rgb(0, 0, 0)),
        new("Ending", GroupColor.Rgb(139, 90, 43)), new("Group", GroupColor.Rgb(67, 67, 67)),
    ];
}
