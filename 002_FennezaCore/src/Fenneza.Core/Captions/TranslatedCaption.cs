using System.Text.Json.Nodes;
using Fenneza.Engine;

namespace Fenneza.Captions;

/// <summary>The caption as the congregation reads it: the Korean, its translation, or both.</summary>
public static class TranslatedCaption
{
    /// <summary>
    /// The words for <paramref name="display"/>. The translation is wrapped by the engine to
    /// <paramref name="charactersPerLine"/> and keeps its last <paramref name="lines"/> lines, so it
    /// follows the speaker as the Korean does.
    /// </summary>
    public static string Text(string korean, string translation, CaptionDisplay display, int charactersPerLine, int lines)
    {
        string away = Wrapped(translation, charactersPerLine, lines);
        return display switch
        {
            CaptionDisplay.Korean => korean,
            CaptionDisplay.TranslationOnly => away,
            _ => string.Join("\n", new[] { korean, away }.Where(part => part.Length > 0)),
        };
    }

    /// <summary>Through <c>fenneza_caption_wrap</c>: one entry per paragraph, its lines as a list or joined by line breaks.</summary>
    static string Wrapped(string text, int width, int lines)
    {
        if (text.Trim().Length == 0) return "";
        string request = new JsonObject { ["text"] = text, ["width"] = width }.ToJsonString();
        string json = Native.Take(Native.CaptionWrap(request))
            ?? throw new EngineException(Native.LastError() ?? "번역 자막을 나누지 못했습니다");
        var all = JsonNode.Parse(json)?.AsArray() ?? [];
        return string.Join("\n", all.SelectMany(paragraph => paragraph is JsonArray broken
            ? broken.Select(line => line?.GetValue<string>() ?? "")
            : (paragraph?.GetValue<string>() ?? "").Split('\n')).TakeLast(lines));
    }
}
