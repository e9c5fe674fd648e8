namespace Fenneza.Updates;

/// <summary>One published build: its version, where to download it, its hash, size, notes and optional signature.</summary>
public sealed record Release(string Version, string FeatureDate, string Url, string Sha256, long Size, string Notes, string? Signature = null);

/// <summary>The list of published builds.</summary>
public sealed record Feed(IReadOnlyList<Release> Releases);
