using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fenneza.Captions;

/// <summary>
/// Finds Bible passages a speaker names — in the part the engine transcribed, which is what
/// the speaker said even when he said it wrong.
///
/// The references don't come out of this file: the engine reads them — its reference code,
/// its books, its ways of writing one — and hands each one back with the slide it names. This only
/// takes the list apart.
/// </summary>
public static class SpokenPassages
{
    /// <summary>The labels of every reference the text names, each once, in the order they are said.</summary>
    public static List<string> In(string text)
    {
        var json = Engine.Native.Take(Engine.Native.BibleSpoken(text));
        try
        {
            // A null result, a missing references array, or entries without a string label give
            // fewer or no labels rather than an error. Repeated labels are kept once.
            return json is not null
                && JsonNode.Parse(json)?["references"] is JsonArray found
                   ? [.. found.Select(r => r?["label"] is JsonValue label && label.TryGetValue<string>(out var at) ? at : null).OfType<string>().Distinct()]
                   : [];
        }
        catch (JsonException)
        {
            // Malformed JSON from the engine means no passages rather than an exception for the
            // caller.
            return [];
        }
    }
}
