using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Fenneza.Remote;

/// <summary>
/// The desk a remote drives, without knowing there is a desk. Reads build the
/// Present screen's state, writes answer its buttons.
/// </summary>
public interface IRemoteHost
{
    Task<JsonObject> State();

    /// <summary>
    /// The status comes back beside an optional body, so a press can report a refusal as well as a
    /// result; index and item stay null when an action needs neither.
    /// </summary>
    Task<(int Status, JsonObject? Body)> Press(
        string action, int? index = null, int? item = null);

    Task<JsonObject?> Song(int item);

    Task<JsonObject> Stage();

    Task<JsonArray> EditorPlaylists();

    /// <summary>Writes a song through the desk's own editor.</summary>
    Task<(int Status, JsonObject? Body)> EditorSong(string title, string lyrics, string playlist);

    /// <summary>A lane picture as its JPEG bytes and revision, or none for a bad name.</summary>
    Task<(byte[] Jpeg, string Revision)?> Picture(string name);
}
