/*
 * Turns each slide of a .pptx into the engine's slide elements. Slides opens the package, lists
 * the slide parts in deck order and hands each to Slide. Slide walks the top shapes, places each
 * with Frame, and either builds a text element with Text or copies a picture out of the package.
 * Positions and sizes are EMU from the XML times one scale, canvas width over slide width, so
 * height keeps the slide's proportions. The helpers at the end read the package through
 * PowerPointParts.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Fenneza.Library;

public static partial class PowerPointObjects
{
    static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>
    /// Each slide's text boxes and pictures as slide elements on a canvas <paramref name="width"/> wide, one entry
    /// a page: null for a page with none, or past the deck's slides. Pictures are copied into
    /// <paramref name="folder"/>; <paramref name="styledFace"/> turns a typeface's name into the face the engine has.
    /// </summary>
    public static List<Converted?> Slides(string pptx, int pages, string folder, Func<string, string> styledFace, int width)
    {
        using var zip = ZipFile.OpenRead(pptx);
        var presentation = Xml(zip, "ppt/presentation.xml")!;
        var size = presentation.Root!.Element(P + "sldSz");
        var slideWidth = Number(size?.Attribute("cx")) ?? 12192000;
        // Canvas units per EMU. For a 1920 canvas and the 12192000 fallback, 1920 / 12192000 ≈
        // 0.000157, so an offset of 6096000 lands at 960.
        var scale = width / slideWidth;
        var rels = Relations(zip, "ppt/presentation.xml");
        // Slide parts follow sldIdLst order, not part names. An id with no relationship leaves a
        // null entry, which becomes a null page.
        var slides = presentation.Root.Element(P + "sldIdLst")?.Elements(P + "sldId")
            .Select(s => rels.GetValueOrDefault((string?)s.Attribute(R + "id") ?? "")).ToList() ?? [];
        var result = new List<Converted?>();
        // There is one entry per requested page, so indexes stay aligned with the page pictures;
        // pages past the deck's slides are null.
        for (var page = 0; page < pages; page++)
            result.Add(page < slides.Count && slides[page] is { } part
                ? Slide(zip, part, page, folder, styledFace, scale) : null);
        return result;
    }

    static Converted? Slide(ZipArchive zip, string part, int page, string folder, Func<string, string> styledFace, double scale)
    {
        var slide = Xml(zip, part);
        if (slide?.Root is not { } root) return null;
        var rels = Relations(zip, part);
        // The layout is reached through the slide's relationship into slideLayouts/, and the
        // master through the layout's relationship into slideMasters/. The layout is listed first,
        // so Frame prefers its placeholder over the master's.
        var layout = rels.Values.FirstOrDefault(t => t.Contains("slideLayouts/"));
        var master = layout is null ? null : Relations(zip, layout).Values.FirstOrDefault(t => t.Contains("slideMasters/"));
        var inherited = new[] { layout, master }.OfType<string>().Select(p => Xml(zip, p)).OfType<XDocument>().ToList();
        var elements = new JsonArray();
        var pictures = 0;
        // Only the first shape tree's direct children are walked. A group shape matches neither
        // branch below, so shapes inside it are not converted.
        foreach (var shape in root.Descendants(P + "spTree").Take(1).Elements())
        {
            var frame = Frame(shape, inherited, scale);
            if (frame is null) continue;
            if (shape.Name == P + "sp" && Text(shape, styledFace, scale) is { } text)
            {
                text["frame"] = frame;
                elements.Add(text);
            }
            else if (shape.Name == P + "pic"
                     && shape.Descendants(A + "blip").FirstOrDefault()?.Attribute(R + "embed")?.Value is { } id
                     && rels.GetValueOrDefault(id) is { } media && zip.GetEntry(media) is { } entry)
            {
                Directory.CreateDirectory(folder);
                // Files are named by one-based page and a per-slide picture count: the second PNG
                // of page 0 becomes page-001-picture2.png. Overwrite lets a rerun replace them.
                var file = Path.Combine(folder, $"page-{page + 1:000}-picture{++pictures}{Path.GetExtension(media)}");
                entry.ExtractToFile(file, overwrite: true);
                elements.Add(new JsonObject
                {
                    ["uuid"] = Guid.NewGuid().ToString().ToUpperInvariant(),
                    ["kind"] = "image", ["frame"] = frame, ["path"] = file, ["fit"] = "fill",
                });
            }
        }
        if (elements.Count == 0) return null;
        // Only an explicit srgbClr in the slide's own background is read; anything else falls back
        // to white.
        var fill = root.Element(P + "cSld")?.Element(P + "bg")?.Descendants(A + "srgbClr").FirstOrDefault()?.Attribute("val")?.Value;
        return new Converted(elements, Rgb(fill) ?? new Colour(255, 255, 255));
    }

    /// <summary>The shape's frame in canvas points, its own or its placeholder's on the layout or master.</summary>
    static JsonObject? Frame(XElement shape, List<XDocument> inherited, double scale)
    {
        var xfrm = shape.Descendants(A + "xfrm").FirstOrDefault();
        // A shape with no xfrm of its own takes one from a placeholder on the layout or master.
        // The match is by idx when the slide's placeholder has one, else by type.
        if (xfrm is null && shape.Descendants(P + "ph").FirstOrDefault() is { } ph)
        {
            string? type = (string?)ph.Attribute("type"), idx = (string?)ph.Attribute("idx");
            xfrm = inherited.SelectMany(d => d.Descendants(P + "sp"))
                .Where(s => s.Descendants(P + "ph").FirstOrDefault() is { } other
                            && (idx is not null ? (string?)other.Attribute("idx") == idx : (string?)other.Attribute("type") == type))
                .Select(s => s.Descendants(A + "xfrm").FirstOrDefault()).FirstOrDefault(x => x is not null);
        }
        // Both the offset and the extent must be present. A coordinate missing inside them counts
        // as 0.
        if (xfrm?.Element(A + "off") is not { } off || xfrm.Element(A + "ext") is not { } ext) return null;
        return new JsonObject
        {
            ["x"] = Math.Round((Number(off.Attribute("x")) ?? 0) * scale, 2),
            ["y"] = Math.Round((Number(off.Attribute("y")) ?? 0) * scale, 2),
            ["width"] = Math.Round((Number(ext.Attribute("cx")) ?? 0) * scale, 2),
            ["height"] = Math.Round((Number(ext.Attribute("cy")) ?? 0) * scale, 2),
        };
    }

    /// <summary>A text element of the shape's paragraphs, styled as its first run; null when it holds no words.</summary>
    static JsonObject? Text(XElement shape, Func<string, string> styledFace, double scale)
    {
        if (shape.Element(P + "txBody") is not { } body) return null;
        // Each paragraph becomes one line. An a:br adds a line break, runs and fields give their
        // a:t text, and other children give nothing.
        var lines = body.Elements(A + "p").Select(p => string.Concat(p.Elements().Select(e =>
            e.Name == A + "br" ? "\n" : e.Name == A + "r" || e.Name == A + "fld" ? (string?)e.Element(A + "t") ?? "" : ""))).ToList();
        // Trailing empty paragraphs are cut: the lines "A", "", "" join to "A\n\n", which trims to
        // "A".
        var text = string.Join("\n", lines).TrimEnd('\n');
        if (text.Trim().Length == 0) return null;
        // The first rPr styles the whole element, and its east Asian typeface is preferred to the
        // latin one.
        var run = body.Descendants(A + "rPr").FirstOrDefault();
        var face = (string?)run?.Element(A + "ea")?.Attribute("typeface") ?? (string?)run?.Element(A + "latin")?.Attribute("typeface");
        // sz is in hundredths of a point, 1800 when absent. Going through EMU makes the size scale
        // with the frame: 18 pt on a 1920 canvas of the fallback slide width gives 36.
        var points = (Number(run?.Attribute("sz")) ?? 1800) / 100;
        var element = new JsonObject
        {
            ["uuid"] = Guid.NewGuid().ToString().ToUpperInvariant(),
            ["kind"] = "text", ["text"] = text,
            // A point is 12700 EMU.
            ["pointSize"] = Math.Round(points * 12700 * scale, 1),
            ["alignment"] = (string?)body.Element(A + "p")?.Element(A + "pPr")?.Attribute("algn") switch
            {
                "ctr" => 1, "r" => 2, "just" => 3, _ => 0,
            },
        };
        // Typefaces starting with + name the theme's fonts rather than a face, so no fontName is
        // set for them.
        if (face is { Length: > 0 } && !face.StartsWith('+')) element["fontName"] = styledFace(face);
        if (Rgb((string?)run?.Element(A + "solidFill")?.Element(A + "srgbClr")?.Attribute("val")) is { } c)
            element["color"] = new JsonObject { ["red"] = c.R / 255.0, ["green"] = c.G / 255.0, ["blue"] = c.B / 255.0, ["alpha"] = 1.0 };
        return element;
    }

    /// <summary>
    /// Exactly six hex digits are read, high byte red: FF8000 gives 255, 128, 0. Any other form
    /// gives null.
    /// </summary>
    static Colour? Rgb(string? hex) =>
        hex is { Length: 6 } && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)
            ? new Colour((byte)(v >> 16), (byte)(v >> 8), (byte)v) : null;

    /// <summary>
    /// These forward to PowerPointParts, so both partial files parse numbers, parts and
    /// relationships the same way.
    /// </summary>
    static double? Number(XAttribute? value) => PowerPointParts.Number(value);
    static XDocument? Xml(ZipArchive zip, string part) => PowerPointParts.Xml(zip, part);
    static Dictionary<string, string> Relations(ZipArchive zip, string part) => PowerPointParts.Relations(zip, part);
}
