using Fenneza.Library;

namespace Fenneza;

/// One group of songs that look like copies, as the duplicates page shows it.
public sealed record DuplicateCard(DuplicateGroup Group, string Reason, IReadOnlyList<DuplicateSong> Songs);

/// One song of a group: its title, what is known of it, and its words.
public sealed record DuplicateSong(string Path, string Title, string Facts, string Lyrics);
