namespace Fenneza;

/// <summary>One line of the music card's queue: where it stands, the file, whether it is the
/// current track and whether the player is playing.</summary>
public sealed record QueueRow(int Index, string Path, bool Current, bool Playing);
