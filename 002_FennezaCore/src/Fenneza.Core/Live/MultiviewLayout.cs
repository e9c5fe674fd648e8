namespace Fenneza.Live;

/// <summary>
/// 멀티뷰 창 하나. 열 12칸×행 8칸 격자 좌표.
/// 종류가 고정이라([MultiviewLayout.Kinds]) 한 종류에 상자 하나다.
/// </summary>
public sealed record MultiviewTile(string Kind, int X, int Y, int W, int H)
{
    /// 이 칸이 (column, row) 위에 있는가. 격자 크기는 [MultiviewLayout.Columns]·[MultiviewLayout.Rows] 한 곳에 둔다.
    public bool Covers(int column, int row) =>
        column >= X && column < X + W && row >= Y && row < Y + H;
}

/// <summary>
/// 멀티뷰 배치. 격자·창 종류·겹침 판정을 한 모델이 쥔다(Core 원칙: Shell에 규칙을 두지 않는다).
/// <see cref="Tiles"/>의 창은 모두 격자 안에 있고 서로 겹치지 않는다.
/// </summary>
public sealed class MultiviewLayout
{
    /// 기본 배치. 배치를 넘기지 않거나 넘긴 배치가 모두 깨졌으면 이 배치다.
    public static IReadOnlyList<MultiviewTile> Standard { get; } =
    [
        new("preview",   0, 0, 6, 5),
        new("program",   6, 0, 6, 5),
        new("stage",     0, 5, 3, 3),
        new("broadcast", 3, 5, 3, 3),
        new("youtube",   6, 5, 3, 3),
    ];

    /// 격자 열·행.
    public const int Columns = 12;
    public const int Rows = 8;

    /// 만들어지는 종류와 표시 이름. 개수는 고정 곧 배치표의 개수다.
    public static readonly IReadOnlyList<(string Kind, string Name)> Kinds =
    [
        ("preview", "프리뷰"), ("program", "프로그램"), ("stage", "스테이지"),
        ("broadcast", "방송 자막"), ("youtube", "유튜브 라이브"),
    ];

    /// 차림 파일이 못 읽혀도 창이 사라지지 않게 깨진 배치는 표준으로 되돌린다.
    public MultiviewLayout(IEnumerable<MultiviewTile>? tiles = null)
    {
        Tiles = [];
        var sent = tiles?.ToList();
        foreach (var tile in sent ?? [])
        {
            // 알려진 종류이고 다른 창과 겹치지 않는 것만 든다. 끼울 자리는 [Fits]가 확인한다.
            if (tile is not null && Kinds.Any(k => k.Kind == tile.Kind) &&
                Tiles.All(t => t.Kind != tile.Kind) && Fits(tile.X, tile.Y, tile.W, tile.H))
                Tiles.Add(tile);
        }
        // 받은 배치가 없거나 전부 깨졌을 때만 표준으로 되돌린다. 일부러 비운 배치는 그대로 둔다.
        if (sent is null || (sent.Count > 0 && Tiles.Count == 0)) Tiles.AddRange(Standard);
    }

    public List<MultiviewTile> Tiles { get; }

    /// 창 종류의 표시 이름. 옛 설정의 종류처럼 없으면 종류 그대로 보인다.
    public static string NameOf(string kind) => Kinds.FirstOrDefault(k => k.Kind == kind).Name ?? kind;

    /// 칸을 건 자리. 격자를 넘으면 거부. <paramref name="ignoring"/>은 옮길 때 제 칸과는 겹치지 않게 둔다.
    public bool Fits(int x, int y, int w, int h, string? ignoring = null)
    {
        if (x < 0 || y < 0 || w < 1 || h < 1 || x + w > Columns || y + h > Rows) return false;
        return Tiles.Where(t => t.Kind != ignoring).All(t =>
            x >= t.X + t.W || t.X >= x + w || y >= t.Y + t.H || t.Y >= y + h);
    }

    /// 이 칸이 비어 있는가. 화면이 빈 자리에 끼우기를 걸러낸다.
    public bool IsFree(int column, int row) => Tiles.All(t => !t.Covers(column, row));

    /// 빠진 종류. 화면이 만들기 목록을 내밀 때 쓴다(배치가 모델이라 판정도 모델이다).
    public IReadOnlyList<string> Missing => Kinds.Select(k => k.Kind).Where(k => Tiles.All(t => t.Kind != k)).ToList();

    /// 놓인 종류의 상자를 옮기거나 크기를 바꾼다. 제 칸과는 겹쳐도 된다.
    public bool Commit(MultiviewTile proposal)
    {
        int i = Tiles.FindIndex(t => t.Kind == proposal.Kind);
        if (i < 0 || Tiles[i] == proposal || !Fits(proposal.X, proposal.Y, proposal.W, proposal.H, proposal.Kind)) return false;
        Tiles[i] = proposal;
        return true;
    }

    /// 종류의 상자를 접는다(목록으로 되돌린다).
    public bool Remove(string kind) => Tiles.RemoveAll(t => t.Kind == kind) > 0;

    /// 빠진 종류를 (column, row)에 끼운다. 들어가는 가장 큰 크기부터 시도한다.
    public bool Place(string kind, int column, int row)
    {
        if (!Missing.Contains(kind)) return false;
        foreach (var (w, h) in new[] { (3, 3), (3, 2), (2, 2), (2, 1), (1, 1) })
            if (Fits(column, row, w, h)) { Tiles.Add(new(kind, column, row, w, h)); return true; }
        return false;
    }
}
