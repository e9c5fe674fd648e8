using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;
using Fenneza.Library;

namespace Fenneza;

/// <summary>Export a PowerPoint deck's pages and notes.</summary>
///
/// <remarks>The automation object is dynamic, because the shape is <c>Activator.CreateInstance(Type.GetTypeFromProgID(...))</c>:
/// the object the vendor's class factory hands back is what the call returns, whatever the signature says it should
/// hand back.</remarks>
static class PowerPointExport
{
    const int MsoTrue = -1;
    const int MsoFalse = 0;
    const int Placeholder = 14;        // msoPlaceholder
    const int AlertsNone = 1;          // ppAlertsNone

    const int Body = 2;                // ppPlaceholderBody

    public static bool Installed => Type.GetTypeFromProgID("PowerPoint.Application") != null;

    /// <summary>Every error the automation boundary raises.</summary>
    public static bool IsItsError(Exception error) => error is
            COMException or RuntimeBinderException or InvalidOperationException or InvalidCastException;

    /// <summary>The deck exported at its own size.</summary>
    public sealed record Exported(
            IReadOnlyList<string> Pages,
            IReadOnlyList<string> Notes,
            double Width,
            double Height);

    /// <summary>
    /// Export on a thread of its own, because PowerPoint is a single-threaded apartment server.
    /// </summary>
    public static Task<Exported> Run(
            string deck,
            string folder,
            Action<int, int>? progress = null)
    {
        var done = new TaskCompletionSource<Exported>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { done.SetResult(Export(deck, folder, progress)); }
            catch (Exception error) { done.SetException(error); }
        }) { IsBackground = true, Name = "PowerPoint" };

        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        return done.Task;
    }

    /// <summary>
    /// Whether the deck is password-protected: an encrypted deck of the zip-based formats is stored as an OLE
    /// compound file instead of a zip.
    /// </summary>
    public static bool IsLocked(string deck)
    {
        if (Path.GetExtension(deck).ToLowerInvariant() is not (".pptx" or ".ppsx" or ".pptm" or ".potx"))
            return false;

        try
        {
            using var stream = File.OpenRead(deck);
            Span<byte> ole = stackalloc byte[8];

            return stream.Read(ole) == 8 && ole.SequenceEqual(new byte[]
            {
                0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1,
            });
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }

    static Exported Export(string deck, string folder, Action<int, int>? progress)
    {
        dynamic application = Activator.CreateInstance(Type.GetTypeFromProgID("PowerPoint.Application")
                ?? throw new InvalidOperationException("파워포인트가 설치되어 있지 않습니다"))
                ?? throw new InvalidOperationException("파워포인트를 열지 못했습니다");

        var owned = (int)application.Visible == 0;
        var open = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var count = (int)application.Presentations.Count;

        for (var i = 1; i <= count; i++)
            open.Add((string)application.Presentations[i].FullName);

        var alerts = (int)application.DisplayAlerts;
        dynamic? presentation = null;
        var raw = Path.Combine(Path.GetTempPath(), $"fenneza-deck-{Guid.NewGuid():N}{Path.GetExtension(deck)}");

        try
        {
            application.DisplayAlerts = AlertsNone;
            Directory.CreateDirectory(folder);

            // A copy, opened read-only and without a window.
            File.Copy(deck, raw);

            presentation = application.Presentations.Open(raw, MsoTrue, MsoFalse, MsoFalse);

            double width = presentation.PageSetup.SlideWidth;
            double height = presentation.PageSetup.SlideHeight;

            var (pixelWidth, pixelHeight) = DeckImport.PageSize(width, height);
            var total = (int)presentation.Slides.Count;
            var pages = new List<string>();
            var notes = new List<string>();

            for (var number = 1; number <= total; number++)
            {
                dynamic slide = presentation.Slides[number];
                var page = Path.Combine(folder, $"page-{number:000}.png");

                slide.Export(page, "PNG", pixelWidth, pixelHeight);
                pages.Add(page);
                notes.Add(NotesOf(slide));

                progress?.Invoke(number, total);
            }

            return new(pages, notes, width, height);
        }
        finally
        {
            try
            {
                if (presentation != null)
                {
                    var path = (string)presentation.FullName;

                    if (!open.Contains(path))
                        presentation.Close();
                }
            }
            catch (Exception error) when (IsItsError(error)) { }

            try
            {
                application.DisplayAlerts = alerts;

                if (owned && (int)application.Presentations.Count == 0)
                    application.Quit();
            }
            catch (Exception error) when (IsItsError(error)) { }

            Marshal.FinalReleaseComObject(application);

            try { File.Delete(raw); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The body placeholder of the notes page — the one the operator writes the comment into. Empty is an answer,
    /// not a failure: most slides have no comment.
    /// </summary>
    static string NotesOf(dynamic page)
    {
        try
        {
            dynamic notes = page.NotesPage.Shapes;
            var count = (int)notes.Count;

            for (var shape = 1; shape <= count; shape++)
            {
                dynamic placeholder = notes[shape];

                if ((int)placeholder.Type != Placeholder)
                    continue;

                if ((int)placeholder.PlaceholderFormat.Type != Body)
                    continue;

                if ((int)placeholder.HasTextFrame != MsoTrue)
                    continue;

                return ((string)placeholder.TextFrame.TextRange.Text).Replace("\r\n", "\n").Replace('\r', '\n').Trim();
            }
        }
        catch (Exception error) when (IsItsError(error)) { }

        return "";
    }
}
