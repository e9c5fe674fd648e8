using Fenneza.Engine;

namespace Fenneza.Text;

/// QR 코드. 만들기는 엔진이 하고, 여기서는 칸의 어둡고 밝음만 담는다.
public sealed record QrCode(int Size, bool[] Dark)
{
    /// <summary>
    /// Cells are stored row by row, so cell (2, 3) in a 21-cell code is Dark[45].
    /// </summary>
    public bool this[int row, int column] => Dark[(row * Size) + column];

    /// 엔진에 글을 넘겨 코드를 받는다.
    public static QrCode For(string text)
    {
        string? json = Native.Take(Native.Qr(text))
            ?? throw new EngineException(Native.LastError() ?? "QR 코드를 만들지 못했습니다");
        var root = System.Text.Json.Nodes.JsonNode.Parse(json)!;
        int size = root["size"]!.GetValue<int>();
        bool[] dark = root["dark"]!.GetValue<string>().Select(c => c == '1').ToArray();
        return new QrCode(size, dark);
    }
}
