using System.Text.Json.Nodes;

namespace Fenneza.Engine;

/// <summary>
/// 프레임을 엔진에 넘긴다. “이 벽에 이 이미지를 첨부한다”는 마지막 다리다.
/// </summary>
public static class FrameSources
{
    /// <summary><see cref="AttachLink.Url"/> 등에 쓰는 식별자 앞에 붙는 표식</summary>
    public const string Prefix = "frames:";

    /// <summary>
    /// For example, id "left" becomes "frames:left".
    /// </summary>
    public static string PathOf(string id) => Prefix + id;

    /// <summary>프레임 하나를 넘긴다(BGRA 복사본, 엔진이 최신 하나만 쥔다)</summary>
    public static void Push(string id, int width, int height, ReadOnlySpan<byte> bgra, int stride)
    {
        // The buffer must cover every row at the given stride. For example, stride 7680 over 1080
        // rows needs at least 8,294,400 bytes.
        if (bgra.Length < stride * height) throw new ArgumentException("frame smaller than its size");
        unsafe
        {
            // Pinned only for the call, so the engine reads from a fixed address while FramesPush
            // runs.
            fixed (byte* p = bgra)
            {
                // Width, height and stride go to the engine unsigned, so negative values are not
                // meaningful here.
                if (Native.FramesPush(id, (uint)width, (uint)height, p, (nuint)stride) != Native.Ok)
                    throw new EngineException(Native.LastError() ?? "프레임을 넘기지 못했습니다");
            }
        }
    }

    public static void Close(string id) => Native.FramesClose(id);

    /// <summary>
    /// 자동 촬영을 맡긴다.
    /// kind: 0=모니터, 1=창.
    /// </summary>
    public static void CaptureStart(string id, int kind, long handle)
    {
        if (Native.CaptureStart(id, kind, handle) != Native.Ok)
            throw new EngineException(Native.LastError() ?? "화면을 가져오지 못했습니다");
    }

    public static void CaptureStop(string id) => Native.CaptureStop(id);

    /// <summary>
    /// 이 액자의 새 프레임 보단을 맡긴다.
    /// </summary>
    public static void Hold(string id, bool held) => Native.FramesHold(id, held ? 1 : 0);

    /// <summary>자동 촬영의 상태(프레임 번호·살아 있나·중단 이유). 자동이 아니면 null</summary>
    public static (long Frames, bool Gone, string? Failure)? CaptureStatus(string id)
    {
        var json = Native.CaptureStatus(id);
        // Null means this id is not under automatic capture.
        if (json == null) return null;
        var o = JsonNode.Parse(json)!;
        return (o["frames"]!.GetValue<long>(), o["gone"]!.GetValue<bool>(),
                o["failure"]?.GetValue<string>());
    }
}
