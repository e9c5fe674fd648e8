/*
 * Reads a .pptx package for the videos on its slides. Read walks the slides in sldIdLst order,
 * finds each picture's embedded or linked media through the slide's relationships, and keeps only
 * those whose entry exists in the package, each with the share of the slide it covers. An instance
 * holds just the file path and that list; Extract reopens the package later to copy a video out.
 * Number, Xml and Relations are also the package readers PowerPointObjects uses.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

namespace Fenneza.Library;

/// <summary>The parts of a .pptx that the page pictures leave out: the videos on each slide.</summary>
public sealed class PowerPointParts
{
    static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>A video on a slide: its entry in the package, and how much of the slide it covers (0-1).</summary>
    public sealed record Video(string Entry, double Coverage);

    /// <summary>One slide's videos.</summary>
    public sealed record Slide(IReadOnlyList<Video> Videos);

    readonly string pptx;
    readonly List<Slide> slides;

    /// <summary>
    /// Private, so instances come only from Read once the whole scan has succeeded.
    /// </summary>
    PowerPointParts(string pptx, List<Slide> slides) => (this.pptx, this.slides) = (pptx, slides);

    /// <summary>The deck's slides, or none when the file can't be read as a .pptx.</summary>
    public static PowerPointParts? Read(string pptx)
    {
        // Unreadable files, non-zip data, denied access and malformed XML all give null instead of
        // throwing.
        try
        {
            using var zip = ZipFile.OpenRead(pptx);
            var presentation = Xml(zip, "ppt/presentation.xml");
            if (presentation?.Root is not { } root) return null;
            var size = root.Element(P + "sldSz");
            // This is the slide area in EMU², with 12192000 × 6858000 used when sldSz is absent.
            // Each video's extent is measured against it.
            var area = (Number(size?.Attribute("cx")) ?? 12192000) * (Number(size?.Attribute("cy")) ?? 6858000);
            var rels = Relations(zip, "ppt/presentation.xml");
            var slides = new List<Slide>();
            foreach (var id in root.Element(P + "sldIdLst")?.Elements(P + "sldId") ?? [])
            {
                var part = rels.GetValueOrDefault((string?)id.Attribute(R + "id") ?? "");
                var slide = part is null ? null : Xml(zip, part);
                var own = part is null ? [] : Relations(zip, part);
                var videos = new List<Video>();
                foreach (var pic in slide?.Descendants(P + "pic") ?? [])
                {
                    var link = pic.Descendants(A + "videoFile").FirstOrDefault()?.Attribute(R + "link")?.Value;
                    // The embed is found on any element named media, whatever its namespace, and
                    // is tried before the a:videoFile link.
                    var embed = pic.Descendants().FirstOrDefault(e => e.Name.LocalName == "media")?.Attribute(R + "embed")?.Value;
                    var entry = new[] { embed, link }.OfType<string>().Select(own.GetValueOrDefault)
                        .FirstOrDefault(e => e is not null && zip.GetEntry(e) is not null);
                    if (entry is null) continue;
                    var ext = pic.Descendants(A + "xfrm").FirstOrDefault()?.Element(A + "ext");
                    var covered = (Number(ext?.Attribute("cx")) ?? 0) * (Number(ext?.Attribute("cy")) ?? 0);
                    // Coverage is extent area over slide area, clamped to 0-1: a 6096000 × 3429000
                    // video on the fallback slide covers 0.25.
                    videos.Add(new Video(entry, Math.Clamp(covered / area, 0, 1)));
                }
                // Every slide adds an entry, even one with no videos or no resolvable part, so the
                // list lines up with the deck's slides.
                slides.Add(new Slide(videos));
            }
            return new PowerPointParts(pptx, slides);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException
                                      or System.Xml.XmlException)
        {
            return null;
        }
    }

    /// <summary>The slides, one a page, or none when the deck's slides don't match the pages exported.</summary>
    public IReadOnlyList<Slide>? SlidesForPages(int pages) => slides.Count == pages ? slides : null;

    /// <summary>Copies an entry of the package to a file.</summary>
    public void Extract(string entry, string file)
    {
        // The package is opened again on each call. An entry missing from it throws
        // InvalidDataException naming the entry.
        using var zip = ZipFile.OpenRead(pptx);
        (zip.GetEntry(entry) ?? throw new InvalidDataException(entry + " 없음")).ExtractToFile(file, overwrite: true);
    }

    /// <summary>
    /// Uses invariant culture, so EMU values read the same under any locale. A missing or
    /// unparseable value gives null.
    /// </summary>
    internal static double? Number(XAttribute? value) =>
        double.TryParse(value?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : null;

    internal static XDocument? Xml(ZipArchive zip, string part)
    {
        // Gives null for a missing part. Malformed XML throws XmlException out of Load.
        if (zip.GetEntry(part) is not { } entry) return null;
        using var stream = entry.Open();
        return XDocument.Load(stream);
    }

    /// <summary>A part's relationships, by id, as full part names.</summary>
    internal static Dictionary<string, string> Relations(ZipArchive zip, string part)
    {
        // The relationships file sits in _rels beside the part: ppt/slides/slide1.xml reads
        // ppt/slides/_rels/slide1.xml.rels. Backslashes from GetDirectoryName are turned into
        // slashes.
        var folder = Path.GetDirectoryName(part)!.Replace('\\', '/');
        var rels = Xml(zip, $"{folder}/_rels/{Path.GetFileName(part)}.rels");
        return rels?.Root?.Elements(Rel + "Relationship")
            .Where(r => (string?)r.Attribute("TargetMode") != "External")
            .ToDictionary(r => (string)r.Attribute("Id")!, r => Resolve(folder, (string)r.Attribute("Target")!)) ?? [];
    }

    static string Resolve(string folder, string target)
    {
        // A target starting with / is taken from the package root. Others resolve against the
        // part's folder: ppt/slides with ../media/image1.png gives ppt/media/image1.png. A .. past
        // the root is ignored.
        if (target.StartsWith('/')) return target.TrimStart('/');
        var parts = folder.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
        foreach (var step in target.Split('/'))
        {
            if (step == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
            else if (step != ".") parts.Add(step);
        }
        return string.Join('/', parts);
    }
}
