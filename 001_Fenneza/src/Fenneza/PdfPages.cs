using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using Fenneza.Library;

namespace Fenneza;

/// <summary>The PDFium side of <see cref="PdfExport"/>, apart from WPF's pictures.</summary>
static partial class PdfExport
{
    /// <summary>A reader that draws every page 1920 wide in the first page's shape; <paramref name="width"/> and
    /// <paramref name="height"/> are that page's size in points.</summary>
    internal static IDocReader Pages(string pdf, out double width, out double height)
    {
        using (var natural = DocLib.Instance.GetDocReader(pdf, new PageDimensions(1.0)))
        {
            if (natural.GetPageCount() == 0) throw new IOException("쪽이 없는 PDF입니다");
            using var first = natural.GetPageReader(0);
            (width, height) = (first.GetPageWidth(), first.GetPageHeight());
        }

        var (pixelWidth, pixelHeight) = DeckImport.PageSize(width, height);
        // Docnet takes the smaller side first, whichever way the page lies
        return DocLib.Instance.GetDocReader(pdf, new PageDimensions(Math.Min(pixelWidth, pixelHeight), Math.Max(pixelWidth, pixelHeight)));
    }
}
