using System.Globalization;
using System.Text;

namespace Fenneza.Captions;

/// <summary>
/// Listening to a sermon as it is being preached, and showing what is said on a second screen.
///
/// What is on screen follows the sentence as it is being spoken, a line or two at a time, so it reads
/// the way it is heard. Each finished sentence is kept as a transcript, and the passages it names are
/// noted.
/// </summary>
public sealed class SermonCaptions
{
    readonly CaptionComposer composer = new();

    /// <summary>
    /// Sent whenever what is on screen changes, with the words that should be shown. Empty hides the
    /// strip.
    /// </summary>
    public event Action<string>? CaptionChanged;

    /// <summary>Raised whenever anything shown about the captions changes, on the caller's thread.</summary>
    public event Action? Changed;

    /// <summary>What is on screen for the current moment.</summary>
    public CaptionPhase Phase { get; private set; } = CaptionPhase.Off;

    /// <summary>Why captions stopped, if they did.</summary>
    public string? Problem { get; private set; }

    /// <summary>What appears on screen.</summary>
    public string Caption { get; private set; } = "";

    /// <summary>What is being said at this moment, which may change before it is final.</summary>
    public string Pending { get; private set; } = "";

    /// <summary>Listening volume from the microphone, 0 to 1.</summary>
    public double Level { get; private set; }

    /// <summary>Seconds we are holding the next caption, or null when keeping up.</summary>
    public double? Lagging { get; private set; }

    /// <summary>Every line that has been shown, with its time and its translation.</summary>
    public IReadOnlyList<CaptionLine> Lines => lines;

    readonly List<CaptionLine> lines = [];

    /// <summary>
    /// Where each service's transcript is written while the service is still going. Null while no
    /// folder has been chosen.
    /// </summary>
    public string? TranscriptFolder { get; set; }

    /// <summary>Where the current transcript is being written, or null.</summary>
    public string? TranscriptPath { get; private set; }

    /// <summary>
    /// Roughly how many characters fit on one line, without knowing how wide the display is.
    /// </summary>
    public int CharactersPerLine
    {
        get => composer.MaxCharactersPerLine;
        // Changing the width re-lays out what is on screen straight away. CharactersPerLine is
        // held within the layout limits.
        set { composer.MaxCharactersPerLine = Math.Clamp(value, CaptionLayout.MinCharacters, CaptionLayout.MaxCharacters); Publish(); }
    }

    /// <summary>How many lines may be on screen at once.</summary>
    public int LineCount
    {
        get => composer.MaxLines;
        set { composer.MaxLines = Math.Clamp(value, CaptionLayout.MinLines, CaptionLayout.MaxLines); Publish(); }
    }

    /// <summary>
    /// Seconds of silence that close the current line.
    /// </summary>
    public double SilenceSeconds
    {
        get => composer.SilenceTimeout.TotalSeconds;
        // This only changes when a line closes, so nothing has to be republished here.
        set => composer.SilenceTimeout = TimeSpan.FromSeconds(Math.Clamp(value, CaptionLayout.MinSilence, CaptionLayout.MaxSilence));
    }

    /// <summary>The speech-to-text connection we are listening through.</summary>
    ISermonListener? listener;

    /// <summary>Bumped on start so late microphone updates from an earlier run are ignored.</summary>
    int session;

    /// <summary>For timing transcript lines.</summary>
    DateTimeOffset? startedAt;

    StreamWriter? transcriptFile;

    /// <summary>
    /// Turns what is being heard into a second language. Null until one is chosen; see
    /// <see cref="UseTranslator"/>.
    /// </summary>
    TranslationQueue? queue;

    /// <summary>
    /// What the last translated sentence said, cleared when nothing is on screen.
    /// </summary>
    public string Translation { get; private set; } = "";

    /// <summary>Whether away-language captions are being made.</summary>
    public bool Translates { get; private set; }

    /// <summary>
    /// Chooses the translator for the second language, or none. <paramref name="unavailable"/> says
    /// why there is none when one was asked for.
    /// </summary>
    public void UseTranslator(ISermonTranslator? engine, TranslationLanguage language, TimeSpan timeout, int retries, Action<Action> post, string? unavailable = null)
    {
        // The handlers are attached only once. Later calls only change the engine, language and
        // limits on the same queue.
        if (queue is null)
        {
            queue = new(post);
            queue.Translated += (index, text) =>
            {
                // The index is the line's position when it was submitted. The bound check skips a
                // result whose line no longer exists, since Start clears the lines.
                if (index < lines.Count) lines[index] = lines[index] with { Translation = text };
                Translation = text;
                TranslationStatus = null;
                Publish();
                Changed?.Invoke();
            };
            queue.Failed += failure =>
            {
                TranslationStatus = failure.Message;
                Changed?.Invoke();
            };
        }

        // An unavailable reason still counts as translating, so TranslationStatus can show why the
        // second language is missing.
        Translates = engine is not null || unavailable is not null;
        Language = language;
        queue.Use(engine, language, timeout, retries);
        Translation = "";
        TranslationStatus = engine is null ? unavailable : null;
        Publish();
        Changed?.Invoke();
    }

    /// <summary>Why the second language is not showing, when it is asked for and is not.</summary>
    public string? TranslationStatus { get; private set; }

    /// <summary>Whether a sermon is being listened to right now.</summary>
    public bool IsRunning => Phase is CaptionPhase.Starting or CaptionPhase.Listening;

    /// <summary>Starts listening to the given connection, or leaves captions off.</summary>
    /// <param name="post">Runs a caller on the thread the app's state is owned by.</param>
    /// <param name="now">Asked for the time rather than reading it, so tests can hold it still.</param>
    public async Task Start(ISermonListener made, Action<Action> post, Func<DateTimeOffset> now)
    {
        if (IsRunning) return;

        // Each run takes a new session number, and Stop takes one too. Anything posted back from a
        // listener is dropped unless its run is still the current one, so late words or levels
        // from an earlier connection never reach the screen.
        int mine = ++session;
        Phase = CaptionPhase.Starting;
        Problem = null;
        composer.Reset();
        lines.Clear();
        queue?.Restart();
        heardPassages.Clear();
        Pending = "";
        Translation = "";
        Lagging = null;
        OpenTranscript(now.Invoke());

        listener = made;
        Publish();
        Changed?.Invoke();

        try
        {
            await made.Start(heard => post.Invoke(() =>
            {
                // Words arrive on the listener's thread and are moved onto the owning thread
                // before the session is checked.
                if (session == mine) Handle(heard, now.Invoke());
            }), CancellationToken.None);
        }
        catch (Exception error)
        {
            try
            {
                await made.Stop();
            }
            catch (Exception)
            {
            }
            // A Stop or another Start ran while this connection was opening. That call now owns
            // the state, so this failed run must not overwrite it with Failed.
            if (session != mine) return;

            listener = null;
            Phase = CaptionPhase.Failed;
            // An exception with an empty message still leaves a fixed reason to show.
            Problem = error.Message.Length > 0 ? error.Message : "설교 자막을 시작하지 못했습니다";
            CloseTranscript();
            Changed?.Invoke();
            return;
        }

        if (session != mine)
        {
            // Stopped before the connection opened.
            await made.Stop();
            return;
        }

        // Line times are measured from when the connection opened, not from when Start was called.
        startedAt = now.Invoke();
        Phase = CaptionPhase.Listening;
        Changed?.Invoke();
    }

    /// <summary>Stops listening. Safe to call when nothing is running.</summary>
    public async Task Stop()
    {
        if (!IsRunning && listener is null)
        {
            // Failed leaves IsRunning false and the listener null, so the only work here is
            // clearing the problem back to Off.
            if (Phase == CaptionPhase.Failed) { Phase = CaptionPhase.Off; Changed?.Invoke(); }
            return;
        }

        int mine = ++session;
        Phase = CaptionPhase.Off;
        Level = 0;
        Pending = "";
        composer.Reset();
        Publish();

        var made = listener;
        listener = null;
        Changed?.Invoke();

        if (made is not null)
        {
            try
            {
                await made.Stop();
            }
            catch (Exception)
            {
            }
        }

        // A Start may have begun while the listener was stopping. It will have opened its own
        // transcript, and that one must stay open.
        if (session == mine) CloseTranscript();
    }

    /// <summary>Takes something heard. Called on the UI thread via <see cref="Start"/>'s post.</summary>
    public void Handle(Heard heard, DateTimeOffset now)
    {
        switch (heard)
        {
            case Heard.Words words:
                string text = SermonWords.Clean(words.Text);

                // A finished sentence drops whatever merely repeats the last lines shown.
                if (words.Final && lines.Count > 0)
                    text = SermonWords.WithoutRepeatOf(
                        string.Join(" ", lines.Skip(Math.Max(0, lines.Count - 2)).Select(l => l.Text)), text);

                composer.Receive(text, words.Final, now);

                if (words.Final)
                {
                    Pending = "";
                    if (text.Length > 0) Record(text, words.SpokenAt, now);
                }
                else
                    Pending = text;

                Publish();
                Changed?.Invoke();
                break;

            case Heard.Level level:
                Level = level.Value;
                Changed?.Invoke();
                break;

            case Heard.Slow slow:
                Lagging = slow.Seconds;
                Changed?.Invoke();
                break;

            case Heard.Failed failed:
                // The connection is gone, so captions would otherwise sit frozen on the last line
                // with nobody knowing why nothing more appears.
                Stop();
                Phase = CaptionPhase.Failed;
                Problem = failed.Message;
                Changed?.Invoke();
                break;
        }
    }

    /// <summary>
    /// Settles the current line once the speaker has stopped. Called on a clock so that a pause has to be
    /// waited out rather than discovered the next time someone speaks.
    /// </summary>
    public void Tick(DateTimeOffset now)
    {
        // The composer reports whether a pause settled anything. Most ticks change nothing and
        // raise no events.
        if (composer.Tick(now)) { Publish(); Changed?.Invoke(); }
    }

    /// <summary>Publishes what is on screen to whatever draws it.</summary>
    void Publish()
    {
        string text = composer.Text;

        // The translation is dropped when nothing is on screen, so the next English line is not
        // paired with an old one.
        if (text.Length == 0) Translation = "";

        // The Korean display shows the heard text alone, even when translating.
        string shown = Translates && Display != CaptionDisplay.Korean
            ? TranslatedCaption.Text(text, Translation, Display, Language.CharactersPerLine, TranslationLines)
            : text;

        // CaptionChanged fires only when the shown text actually differs.
        if (shown == Caption) return;

        Caption = shown;
        CaptionChanged?.Invoke(shown);
    }

    readonly List<string> heardPassages = [];

    /// <summary>The passages named lately, the most recently said first, at most five.</summary>
    public IReadOnlyList<string> HeardPassages => heardPassages;

    /// <summary>
    /// What goes with the English: none, the translation, or both.
    /// </summary>
    public CaptionDisplay Display { get; set; } = CaptionDisplay.Both;

    /// <summary>The language the captions are translated into.</summary>
    public TranslationLanguage Language { get; private set; } = TranslationLanguage.English;

    /// <summary>How many lines the away language gets, independently of English.</summary>
    public int TranslationLines { get; set; } = 2;

    /// <summary>The subtitle file these captions would make if the service were saved now.</summary>
    public string Srt(TimeSpan offset = default) => Subtitles.Srt(lines, offset);

    /// <summary>
    /// The away language alone, one cue per line that was translated.
    /// </summary>
    public string TranslatedSrt(TimeSpan offset = default)
        => Subtitles.Srt(lines.Where(l => !string.IsNullOrWhiteSpace(l.Translation)).Select(l => l with { Text = l.Translation! }), offset, Language.CharactersPerLine);

    /// <summary>Whether any line has been translated yet.</summary>
    public bool HasTranslations => lines.Any(l => !string.IsNullOrWhiteSpace(l.Translation));

    /// <summary>Takes a sentence that has just finished. Only called on the UI thread.</summary>
    void Record(string sentence, TimeSpan? spokenAt, DateTimeOffset now)
    {
        // The line ends when its last word arrived, measured from the start of the service. It begins
        // when it was spoken, if that is known and not later than its end; otherwise where the previous
        // line ended, or for the first line an estimate from its length.
        TimeSpan end = startedAt is { } started ? now - started : TimeSpan.Zero;
        // A spoken time later than the end is ignored. For a first line of 30 characters ending at
        // 10s, the start is 10 − 30/6 = 5s. Any sentence gets at least one second, so 3 characters
        // give 9s, not 9.5s.
        TimeSpan start = spokenAt is { } spoken && spoken <= end
            ? spoken
            : lines.Count > 0 ? lines[^1].End : end - TimeSpan.FromSeconds(Math.Max(1, sentence.Length / 6.0));

        // An estimate can run before the service began, for example 30 characters ending at 2s
        // gives −3s. It is held at zero.
        lines.Add(new(start < TimeSpan.Zero ? TimeSpan.Zero : start, end, sentence));

        // Every passage said in the sentence moves to the front of the list, in the order it was said,
        // so the first thing preached comes first rather than the last one mentioned in the same breath.
        foreach (string reference in Enumerable.Reverse(SpokenPassages.In(sentence)))
        {
            heardPassages.Remove(reference);
            heardPassages.Insert(0, reference);
        }
        if (heardPassages.Count > 5) heardPassages.RemoveRange(5, heardPassages.Count - 5);

        // lines.Count − 1 is the line just added. That is the index the Translated handler writes
        // back to.
        if (Translates) queue?.Submit(sentence, lines.Count - 1);

        // Written while the service is still going, so that a console that crashes or loses power
        // mid-sermon still has what was said until then rather than nothing at all.
        try
        {
            transcriptFile?.WriteLine(sentence);
            transcriptFile?.Flush();
        }
        catch (IOException)
        {
            // After a write fails, later sentences are not written. What was flushed before stays
            // in the file, and TranscriptPath still names it.
            transcriptFile = null;
        }
    }

    /// <summary>Begins a new one when a folder is chosen, so each service gets its own file.</summary>
    void OpenTranscript(DateTimeOffset now)
    {
        // A file still open from the previous service is closed first, so one is never left
        // holding its handle.
        CloseTranscript();
        TranscriptPath = null;
        if (TranscriptFolder is not { } folder) return;

        try
        {
            Directory.CreateDirectory(folder);
            // The name is fixed to the local minute, and the file is appended to. A second start
            // within the same minute adds to the same file. The UTF-8 encoding writes no
            // byte-order mark.
            string path = Path.Combine(folder, "설교 자막 " + now.LocalDateTime.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture) + ".txt");
            transcriptFile = new(path, append: true, new UTF8Encoding(false));
            TranscriptPath = path;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            transcriptFile = null;
        }
    }

    void CloseTranscript()
    {
        transcriptFile?.Dispose();
        transcriptFile = null;
    }
}
