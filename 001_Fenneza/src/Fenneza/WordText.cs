/*
 * Gets the text of .doc files by driving an installed Word through late-bound COM on its own STA
 * thread. Read copies the file list, starts that thread and returns a task that ReadAll's list
 * completes. Word is started once for the whole batch, each file is opened read-only and closed
 * unsaved, and Word is quit at the end. Every file comes back with either text or an error
 * message.
 */
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;
using Fenneza.Library;

namespace Fenneza;

/// <summary>The text of old Word (.doc) files, read through Word itself.</summary>
static class WordText
{
    const int DoNotSave = 0;            // wdDoNotSaveChanges

    public static bool Installed => Type.GetTypeFromProgID("Word.Application") != null;

    /// <summary>A Word 97–2003 document.</summary>
    public static bool IsOldWord(string path) => Path.GetExtension(path).Equals(".doc", StringComparison.OrdinalIgnoreCase);

    /// <summary>Each file's text, or why there is none, on a thread of its own: Word is a single-threaded apartment server.</summary>
    public static Task<IReadOnlyList<(string File, string? Text, string? Error)>> Read(IEnumerable<string> files)
    {
        var list = files.ToList();
        // Continuations run asynchronously, so awaiting code does not resume on the Word thread
        // inside SetResult.
        var done = new TaskCompletionSource<IReadOnlyList<(string, string?, string?)>>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            // Exceptions that ReadAll does not handle fault the task instead of escaping the
            // thread.
            try { done.SetResult(ReadAll(list)); }
            catch (Exception error) { done.SetException(error); }
        }) { IsBackground = true, Name = "Word" };
        // The apartment state must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    /// <summary>
    /// Only these count as Word failures; any other exception propagates and faults the task.
    /// </summary>
    static bool IsItsError(Exception error) => error is
        COMException or RuntimeBinderException or InvalidOperationException or InvalidCastException;

    static List<(string, string?, string?)> ReadAll(List<string> files)
    {
        var read = new List<(string, string?, string?)>();
        dynamic? word = null;
        try
        {
            word = Activator.CreateInstance(Type.GetTypeFromProgID("Word.Application")
                ?? throw new InvalidOperationException("워드가 설치되어 있지 않습니다"));
            foreach (var file in files)
            {
                dynamic? document = null;
                try
                {
                    // Read-only, not added to the recent list, no conversion asked.
                    document = word!.Documents.Open(file, false, true, false);
                    read.Add((file, LyricDocuments.FromWord((string)document.Content.Text).Trim(), null));
                }
                catch (Exception error) when (IsItsError(error)) { read.Add((file, null, "워드로 열지 못함 — " + error.Message)); }
                finally
                {
                    // A failing Close is swallowed so it cannot reach the outer handler and mark
                    // the later files failed.
                    try { document?.Close(DoNotSave); }
                    catch (Exception error) when (IsItsError(error)) { }
                }
            }
        }
        catch (Exception error) when (IsItsError(error))
        {
            // Files that already have an entry are skipped by count, since each file adds exactly
            // one entry in order; if Word cannot start, every file gets this message.
            read.AddRange(files.Skip(read.Count).Select(f => (f, (string?)null, (string?)("워드를 열지 못함 — " + error.Message))));
        }
        finally
        {
            if (word != null)
            {
                try { word.Quit(DoNotSave); }
                catch (Exception error) when (IsItsError(error)) { }
                // The COM reference is released even when Quit fails.
                Marshal.FinalReleaseComObject(word);
            }
        }
        return read;
    }
}
