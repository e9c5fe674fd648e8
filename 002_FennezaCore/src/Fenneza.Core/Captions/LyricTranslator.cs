using System.Runtime.CompilerServices;
using Fenneza.Engine;
using Fenneza.Library;

namespace Fenneza.Captions;

/// <summary>Where one song's translation stands.</summary>
public abstract record LyricTranslationState
{
  /// <summary>Not started yet.</summary>
  public sealed record Waiting : LyricTranslationState;

  /// <summary>Translating · <paramref name="Finished"/> of <paramref name="Of"/> lines done.</summary>
  public sealed record Working (int Finished, int Of) : LyricTranslationState;

  /// <summary>Done · <paramref name="Slides"/> slides now show the translation.</summary>
  public sealed record Done (int Slides) : LyricTranslationState;

  /// <summary>The translator had nothing usable for this song.</summary>
  public sealed record Nothing : LyricTranslationState;

  /// <summary>Could not translate or write this song · <paramref name="Why"/> says why.</summary>
  public sealed record Failed (string Why) : LyricTranslationState;
}

/// <summary>
/// Translates the lines of a batch of songs, several lines at a time. One
/// job says what is waiting, what is under way, and what is finished.
/// </summary>
public sealed class LyricTranslationJob
{
  /// <summary>Lines sent to the translator together.</summary>
  public const int Width = 4;

  /// <summary>How long to wait for one line before it counts as failed.</summary>
  public static readonly TimeSpan Limit = TimeSpan.FromSeconds (20);

  readonly SongLibrary library;
  readonly string backupFolder;
  readonly HashSet<string> backedUp;

  public LyricTranslationJob (SongLibrary library, IReadOnlyList<string> paths, string backupFolder)
  {
    this.library = library;
    this.backupFolder = backupFolder;
    Paths = paths;
    // There is one state per path, at the same index as Paths.
    States = [.. paths.Select (_ => (LyricTranslationState) new LyricTranslationState.Waiting ())];
    Written = [];
    backedUp = new HashSet<string> (StringComparer.OrdinalIgnoreCase);
  }

  /// <summary>The songs, in the order the sheet lists them.</summary>
  public IReadOnlyList<string> Paths { get; }

  /// <summary>Where each song stands · one entry for each file.</summary>
  public LyricTranslationState [] States { get; }

  /// <summary>How many slides have a translation now.</summary>
  public int TranslatedSlides { get; private set; }

  /// <summary>The files whose text changed · the caller tells a reopened studio.</summary>
  public List<string> Written { get; }

  /// <summary>Runs after a song's state changes, with the song's index.</summary>
  public event Action<int>? Changed;

  /// <summary>
  /// Translates every song in turn. A song with nothing to translate says
  /// <see cref="LyricTranslationState.Nothing"/> and the rest carry on · one
  /// song failing does not stop the others. Cancelling leaves every song that
  /// finished translated.
  /// </summary>
  public async Task Run (ISermonTranslator translator, TranslationLanguage language, CancellationToken cancel)
  {
    // Cancelling stops the loop before the next song, and songs never reached stay Waiting.
    for (var index = 0; index < Paths.Count && !cancel.IsCancellationRequested; index += 1)
      await Translate (index, translator, language, cancel);
  }

  /// <summary>Records a song's state and says it changed.</summary>
  void Set (int index, LyricTranslationState state)
  {
    States [index] = state;
    Changed? .Invoke (index);
  }

  async Task Translate (int index, ISermonTranslator translator, TranslationLanguage language, CancellationToken cancel)
  {
    var path = Paths [index];

    IReadOnlyList<(string, string)> sources;
    try
    {
      sources = library.TranslationSources (path);
    }
    catch (EngineException problem)
    {
      Set (index, new LyricTranslationState.Failed (problem.Message));
      return;
    }

    if (sources.Count == 0)
    {
      Set (index, new LyricTranslationState.Nothing ());
      return;
    }

    var made = new Dictionary<string, string> ();
    Set (index, new LyricTranslationState.Working (0, sources.Count));

    try
    {
      // Cancellation is checked only between batches of Width lines. A song cancelled partway goes
      // back to Waiting, and nothing is written for it.
      for (var next = 0; next < sources.Count; next += Width)
      {
        if (cancel.IsCancellationRequested)
        {
          Set (index, new LyricTranslationState.Waiting ());
          return;
        }

        // All lines of a batch run at once and a failure in any one of them fails the whole song.
        // The lines already made are dropped and the file is left untouched.
        foreach (var (key, text) in await Task.WhenAll (
          sources.Skip (next).Take (Width).ToList ().Select (async source =>
          {
            var (key, korean) = source;
            var translated = await Timed (translator, korean, language, cancel).ConfigureAwait (false);
            return (key, translated);
          })))
        {
          var one = OneLine (text);
          // A translation that comes back empty after joining is left out, so its slide keeps
          // whatever text it had.
          if (one is not null && one.Length > 0) made [key] = one;
        }

        // The count is capped at the line total. With 10 lines, the batch starting at 8 reports 10
        // rather than 12.
        Set (index, new LyricTranslationState.Working (Math.Min (next + Width, sources.Count), sources.Count));
      }
    }
    catch (OperationCanceledException) when (cancel.IsCancellationRequested)
    {
      Set (index, new LyricTranslationState.Waiting ());
      return;
    }
    catch (TranslationFailure failure)
    {
      Set (index, new LyricTranslationState.Failed (failure.Message));
      return;
    }
    catch (Exception problem) when (problem is not OperationCanceledException)
    {
      // The log keeps the exception's type and message, while the presenter sees only the general
      // unreadable message.
      Diagnostics.AppLog.Note ("captions", $"가사 번역 실패 · {Path.GetFileName (path)} · {problem.GetType ().Name} · {problem.Message}");
      Set (index, new LyricTranslationState.Failed (TranslationFailure.Unreadable.Message));
      return;
    }

    // When no line produced text, nothing is backed up or written.
    if (made.Count == 0)
    {
      Set (index, new LyricTranslationState.Nothing ());
      return;
    }

    try
    {
      // The backup comes first, so if copying fails the file is never changed.
      BackUp (path);
      library.SetSlideTexts (path, "translation", made);
    }
    catch (Exception problem) when (problem is EngineException || problem is IOException || problem is UnauthorizedAccessException)
    {
      Set (index, new LyricTranslationState.Failed (problem.Message));
      return;
    }

    // Counts grow only after the write succeeds, so Summary reports only what reached the file.
    TranslatedSlides += made.Count;
    Written.Add (path);
    Set (index, new LyricTranslationState.Done (made.Count));
  }

  /// <summary>
  /// Translates one line, giving up on it when it takes longer than
  /// <see cref="Limit"/>. A cancellation of the whole job passes
  /// through; a line's own deadline becomes <see cref="TranslationFailure.TimedOut"/>.
  /// </summary>
  static async Task<string> Timed (ISermonTranslator translator, string korean, TranslationLanguage language, CancellationToken cancel)
  {
    // The linked source stops the line either when the job is cancelled or when Limit runs out.
    // The filter below tells these apart by whether the job's own token was cancelled.
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource (cancel);
    timeout.CancelAfter (Limit);
    try
    {
      return await translator.Translate (korean, language, timeout.Token).ConfigureAwait (false);
    }
    catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
    {
      throw TranslationFailure.TimedOut;
    }
  }

  /// <summary>
  /// Copies the file aside the first time it is about to change, so a bad write
  /// can be recovered · every later change keeps the copy from that first moment.
  /// </summary>
  void BackUp (string path)
  {
    // The set ignores case, so two paths that differ only in letter case are backed up once.
    if (!backedUp.Add (path)) return;
    Directory.CreateDirectory (backupFolder);
    var stem = Path.GetFileNameWithoutExtension (path);
    var ext = Path.GetExtension (path);
    var copy = Path.Combine (backupFolder, $"{stem}{ext}");
    // A name already taken in the folder moves on: "Song.txt", then "Song (2).txt", "Song (3).txt"
    // and so on.
    for (var avoid = 2; File.Exists (copy); avoid += 1)
      copy = Path.Combine (backupFolder, $"{stem} ({avoid}){ext}");
    File.Copy (path, copy);
  }

  /// <summary>
  /// Makes the translation one line by joining its own lines with " / " ·
  /// empty lines go.
  /// </summary>
  public static string OneLine (string translated)
  {
    // Splitting on '\r' and '\n' separately leaves an empty entry for each CRLF, which is then
    // removed. For example "a\r\n\r\n b " becomes "a / b".
    return string.Join (" / ", translated
      .Split (['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
      .Select (l => l.Trim ())
      .Where (l => l.Length > 0));
  }

  /// <summary>What to tell the presenter when all songs have returned.</summary>
  public string Summary (bool turnedOnLine)
  {
    var songs = Written.Count;
    var head = TranslatedSlides == 0
      ? "새로 넣은 번역이 없습니다."
      : $"{songs}곡 {TranslatedSlides}장에 번역 줄을 넣었습니다.";
    return turnedOnLine ? head + " 보이도록 '번역 줄 보이기'를 켰습니다." : head;
  }
}
