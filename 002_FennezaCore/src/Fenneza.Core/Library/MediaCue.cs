/*
 * Holds one slide media file's settings, used for both clip and background.
 */
namespace Fenneza.Library;

public sealed record MediaCue(
    string Path,
    bool Exists,
    string Kind,
    bool Muted,
    double Volume,
    string End,
    string Fit);
