using System.Windows.Media;
using System.Windows.Media.Imaging;
using Docnet.Core.Converters;
using Docnet.Core.Exceptions;

namespace Fenneza;

/// <summary>A PDF's pages as pictures, drawn by PDFium (Docnet.Core), in the shape <see cref="PowerPointExport"/> gives a deck.</summary>
static partial class PdfExport
{
    public static bool IsPdf(string path) => Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>Every error reading or drawing a PDF raises.</summary>
    public static bool IsItsError(Exception error) => error is
        DocnetException or IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException;

    /// <summary>The pages as PNG files in <paramref name="folder"/>, 1920 wide; a PDF has no notes, so each page's is empty.</summary>
    public static Task<PowerPointExport.Exported> Run(string pdf, string folder, Action<int, int>? progress = null) =>
        Task.Run(() => Export(pdf, folder, progress));

    static PowerPointExport.Exported Export(string pdf, string folder, Action<int, int>? progress)
    {
        using var reader = Pages(pdf, out var width, out var height);
        Directory.CreateDirectory(folder);
        var total = reader.GetPageCount();
        var pages = new List<string>();
        for (var number = 1; number <= total; number++)
        {
            using var page = reader.GetPageReader(number - 1);
            int w = page.GetPageWidth(), h = page.GetPageHeight();
            var bitmap = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null,
                page.GetImage(new NaiveTransparencyRemover(255, 255, 255)), w * 4);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            var file = Path.Combine(folder, $"page-{number:000}.png");
            using (var stream = File.Create(file)) encoder.Save(stream);
            pages.Add(file);
            progress?.Invoke(number, total);
        }
        return new(pages, pages.Select(_ => "").ToList(), width, height);
    }
}
