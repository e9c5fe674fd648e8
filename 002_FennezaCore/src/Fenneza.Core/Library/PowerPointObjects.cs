using System.Text.Json.Nodes;

namespace Fenneza.Library;

/// <summary>
/// The text and picture objects of a .pptx deck's slides, carried over as
/// slide elements beside the page pictures.
/// </summary>
public static partial class PowerPointObjects
{
    /// <summary>One slide's objects: its elements and its background colour.</summary>
    public sealed record Converted(JsonNode Elements, Colour BackgroundColor);

    /// <summary>An RGB colour as the engine's element JSON writes it.</summary>
    public sealed record Colour(byte R, byte G, byte B)
    {
        /// <summary>
        /// Bytes 0-255 under "r", "g", "b", unlike the 0-1 fractions used for text colour.
        /// </summary>
        public JsonNode Json() => new JsonObject { ["r"] = R, ["g"] = G, ["b"] = B };
    }
}
