namespace Fenneza;

/// <summary>A feature, with where it is found, the words it goes by, and optionally what opens it.</summary>
public sealed record Feature(string Title, string Place, string[] Keywords, Action? Run = null);
