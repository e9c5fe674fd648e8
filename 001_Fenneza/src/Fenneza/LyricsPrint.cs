/*
 * Prints a lyrics sheet, given as a list of typed lines, or saves it as a text file. Print makes
 * one paragraph per line, with font size, weight, colour and spacing chosen by the line's kind,
 * and lets a FlowDocument paginate it to the printer's printable area. Save cleans the suggested
 * file name and writes the sheet's text. Each method returns quietly if its dialog is cancelled
 * and shows a warning box for the expected failures.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Fenneza.Library;
using Fenneza.Text;

namespace Fenneza;

internal static class LyricsPrint
{
    public static void Print(Window owner, IReadOnlyList<LyricsSheet.Line> lines, string jobTitle)
    {
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) return;

        // FlowDocument이 여러 쪽으로 나눕니다.
        var document = new FlowDocument
        {
            PagePadding = new Thickness(56, 48, 56, 48),
            PageWidth = dialog.PrintableAreaWidth,
            PageHeight = dialog.PrintableAreaHeight,
            ColumnWidth = double.PositiveInfinity,
            FontFamily = new FontFamily("Malgun Gothic, Segoe UI"),
            Foreground = Brushes.Black,
        };

        foreach (var line in lines)
        {
            var (size, weight, brush, space) = line.Kind switch
            {
                LyricsSheet.Kind.Title => (17.0, FontWeights.Bold, Brushes.Black, 2.0),
                LyricsSheet.Kind.Credit => (9.0, FontWeights.Normal, Brushes.DimGray, 4.0),
                LyricsSheet.Kind.Note => (10.0, FontWeights.Normal, Brushes.DimGray, 4.0),
                LyricsSheet.Kind.Part => (10.0, FontWeights.SemiBold, Brushes.Gray, 2.0),
                LyricsSheet.Kind.Words => (12.0, FontWeights.Normal, Brushes.Black, 8.0),
                _ => (6.0, FontWeights.Normal, Brushes.Black, 0.0),
            };
            var paragraph = new Paragraph
            {
                FontSize = size,
                FontWeight = weight,
                Foreground = brush,
                Margin = new Thickness(0, 0, 0, space),
            };
            // Embedded newlines become LineBreaks inside one paragraph. For example, "A\nB" gives
            // Run "A", LineBreak, Run "B".
            var rows = KoreanText.KeepAll(line.Text).Split('\n');
            for (var i = 0; i < rows.Length; i++)
            {
                if (i > 0) paragraph.Inlines.Add(new LineBreak());
                paragraph.Inlines.Add(new Run(rows[i]));
            }
            document.Blocks.Add(paragraph);
        }

        try
        {
            dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, jobTitle);
        }
        catch (Exception error) when (error is System.InvalidOperationException
                                          or System.Printing.PrintQueueException)
        {
            MessageBox.Show(owner, error.Message, "인쇄하지 못했습니다",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>텍스트 파일로 저장합니다.</summary>
    public static void Save(Window owner, IReadOnlyList<LyricsSheet.Line> lines, string suggestedName)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = string.Join("-", suggestedName.Split(Path.GetInvalidFileNameChars())) + ".txt",
            Filter = "텍스트|*.txt",
        };
        if (dialog.ShowDialog(owner) != true) return;
        try
        {
            // Newlines are converted to the platform's line ending, and the file is written as
            // UTF-8 without a byte order mark.
            File.WriteAllText(dialog.FileName, LyricsSheet.Text(lines).Replace("\n", Environment.NewLine),
                new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(owner, error.Message, "저장하지 못했습니다",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
