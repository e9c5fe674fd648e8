namespace Fenneza.Core.Tests;

/// <summary>J10: a PDF deck's pages drawn as the app's import draws them (PdfExport's PDFium side).</summary>
public sealed class PdfTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("fenneza-pdf-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// A 16:9 page, wider than high, is drawn 1920 wide in its own shape.
    [Fact]
    public void ALandscapePageIsDrawnFullWidth()
    {
        var pdf = Path.Combine(folder, "주일 광고.pdf");
        // A one-page PDF whose MediaBox is 800 × 450 points.
        File.WriteAllText(pdf, "%PDF-1.4\n1 0 obj <</Type/Catalog/Pages 2 0 R>> endobj\n2 0 obj <</Type/Pages/Kids[3 0 R]/Count 1>> endobj\n"
            + "3 0 obj <</Type/Page/Parent 2 0 R/MediaBox[0 0 800 450]>> endobj\ntrailer <</Root 1 0 R>>\n%%EOF\n");

        // width and height are the page's own size in points.
        using var reader = PdfExport.Pages(pdf, out var width, out var height);
        using var page = reader.GetPageReader(0);

        Assert.Equal((800, 450), (width, height));
        // Drawn 1920 wide, so the height is 1920 × 450 / 800 = 1080.
        Assert.Equal((1920, 1080), (page.GetPageWidth(), page.GetPageHeight()));
        // Four bytes per pixel.
        Assert.Equal(1920 * 1080 * 4, page.GetImage().Length);
    }
}
