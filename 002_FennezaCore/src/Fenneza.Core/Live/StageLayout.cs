using System.Text.Json.Nodes;

namespace Fenneza.Live;

/// <summary>무대 화면 위젯의 격자 위치·크기. 셀 단위.</summary>
public sealed record GridSpot(int Column, int Row, int Width, int Height)
{
    /// <summary>다른 격자와 겹치는지. 맞닿기만 한 칸은 겹치지 않는다.</summary>
    public bool Overlaps(GridSpot other) =>
        Column < other.Column + other.Width && other.Column < Column + Width &&
        Row < other.Row + other.Height && other.Row < Row + Height;
}

/// <summary>무대 화면에서 보여 줄 위젯</summary>
/// <param name="Id">만든 쪽이 정하는 이름 — 'clock', 'current-lyric'처럼. 칸마다 같은 종류를 둘 수도 있다.</param>
/// <param name="Kind">보기 컴포넌트의 종류 이름</param>
public sealed record StageWidget(string Id, string Kind, GridSpot Frame);

/// <summary>무대 화면 배치안</summary>
public sealed record StageLayoutDef(string Id, string Name, List<StageWidget> Widgets)
{
    /// <summary>칸이 겹치는 위젯의 Id들.</summary>
    public HashSet<string> Overlapping
    {
        get
        {
            var set = new HashSet<string>();
            for (var i = 0; i < Widgets.Count; i++)
                for (var j = i + 1; j < Widgets.Count; j++)
                    if (Widgets[i].Frame.Overlaps(Widgets[j].Frame))
                    {
                        set.Add(Widgets[i].Id);
                        set.Add(Widgets[j].Id);
                    }
            return set;
        }
    }

    /// <summary>엔진에 넘길 무대 장면 JSON으로.</summary>
    public JsonObject ToScene() => new()
    {
        ["name"] = Name,
        ["widgets"] = new JsonArray(Widgets.Select(w => (JsonNode)new JsonObject
        {
            ["kind"] = w.Kind,
            ["frame"] = new JsonObject
            {
                ["column"] = w.Frame.Column,
                ["row"] = w.Frame.Row,
                ["width"] = w.Frame.Width,
                ["height"] = w.Frame.Height
            }
        }).ToArray())
    };
}
