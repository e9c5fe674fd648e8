using System.Text.Json.Nodes;

namespace Fenneza.Engine;

/// <summary>What happens on screen: a song showing its lyrics, and always AutoFit on —
/// a line that cannot fit the frame gets smaller.</summary>
public static class Scenes
{
    /// <summary>White Pretendard on a 1920 × 1080 slide, in a frame centred left to right,
    /// dissolved in over 0.3 seconds.</summary>
    public static JsonObject Lyrics(string text, string fontFolder) => new()
    {
        ["slide"] = new JsonObject
        {
            ["size"] = new JsonArray(1920, 1080),
            ["boxes"] = new JsonArray(new JsonObject
            {
                ["frame"] = new JsonArray(160, 240, 1600, 600),
                ["text"] = text,
                ["runs"] = new JsonArray(new JsonObject
                {
                    ["start"] = 0,
                    ["length"] = text.Length,
                    ["font"] = new JsonObject
                    {
                        ["postScript"] = "Pretendard-Bold",
                        ["file"] = Path.Combine(fontFolder, "Pretendard-Bold.otf"),
                        ["size"] = 110,
                    },
                    ["color"] = new JsonArray(1, 1, 1, 1),
                }),
                ["autoFit"] = true,
            }),
        },
        ["transition"] = "dissolve",
        ["duration"] = 0.3,
    };
}
