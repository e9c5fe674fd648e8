namespace Fenneza.Playlists;

#region Song files

/// <summary>Whether a playlist on disk still matches what is open.</summary>
public enum Stored { Nothing, Read, Newer, Unreadable, Unavailable }

#endregion
