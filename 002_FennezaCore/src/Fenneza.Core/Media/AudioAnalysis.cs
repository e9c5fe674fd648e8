using System.Text.Json.Nodes;
using Fenneza.Engine;

namespace Fenneza.Media;

/// <summary>The recording as one pass found it — the strip’s shape and how loud it sits, so a
/// cue can show a bar and the cards can level out.</summary>
public sealed record AudioAnalysis(IReadOnlyList<float> Peaks, double? Loudness)
{
    /// <summary>Reads <paramref name="path"/> on the spot — meant for a worker thread; the
    /// caller stores the result. Throws when the recording can’t be read.</summary>
    public static unsafe AudioAnalysis Read(string path)
    {
        if (!File.Exists(path))
            throw new EngineException("음악 파일을 찾을 수 없습니다: " + Path.GetFileName(path));
        var result = Native.Take(Native.MusicAnalyse(path));
        if (result is null) throw new EngineException(Native.LastError() ?? "음악을 읽지 못했습니다");
        var node = JsonNode.Parse(result)!;
        return new AudioAnalysis(
            node["peaks"]!.AsArray().Select(p => p!.GetValue<float>()).ToList(),
            node["loudness"]?.GetValue<double>());
    }
}
