using Fenneza.Diagnostics;

namespace Fenneza.Captions;

/// <summary>
/// Translates finished sentences one after another, in the order they were said, off the caller's
/// thread. Each one gets a time limit and a number of retries; what comes back, or why nothing did,
/// is raised through <c>post</c> on the caller's thread.
/// </summary>
public sealed class TranslationQueue(Action<Action> post)
{
    /// <summary>A sentence's translation, with the index it was submitted under.</summary>
    public event Action<int, string>? Translated;

    /// <summary>A sentence that could not be translated, after its retries.</summary>
    public event Action<TranslationFailure>? Failed;

    ISermonTranslator? engine;
    TranslationLanguage language = TranslationLanguage.English;
    TimeSpan timeout = TimeSpan.FromSeconds(4);
    int retries;

    /// <summary>Bumped on restart, so what was asked of an earlier run never lands.</summary>
    int run;

    readonly object gate = new();
    Task last = Task.CompletedTask;

    /// <summary>Chooses the translator (none translates nothing) and how it is waited for.</summary>
    public void Use(ISermonTranslator? engine, TranslationLanguage language, TimeSpan timeout, int retries)
    {
        lock (gate)
        {
            this.engine = engine;
            this.language = language;
            this.timeout = timeout;
            this.retries = retries;
        }
    }

    /// <summary>Starts over: sentences waiting or under way are dropped, since indexes begin again.</summary>
    public void Restart()
    {
        lock (gate) run++;
    }

    /// <summary>Puts a sentence at the end of the queue.</summary>
    public void Submit(string sentence, int index)
    {
        lock (gate)
        {
            if (engine is not { } translator) return;
            var (mine, into, limit, tries) = (run, language, timeout, retries);
            last = last.ContinueWith(_ => Translate(translator, sentence, index, into, limit, tries, mine), TaskScheduler.Default).Unwrap();
        }
    }

    bool Current(int mine)
    {
        lock (gate) return mine == run;
    }

    async Task Translate(ISermonTranslator translator, string sentence, int index, TranslationLanguage into, TimeSpan limit, int tries, int mine)
    {
        TranslationFailure failure = TranslationFailure.Unreadable;
        for (int attempt = 0; attempt <= tries && Current(mine); attempt++)
        {
            using var deadline = new CancellationTokenSource(limit);
            try
            {
                string made = (await translator.Translate(sentence, into, deadline.Token).ConfigureAwait(false) ?? "").Trim();
                if (made.Length == 0) { failure = TranslationFailure.Unreadable; continue; }
                post(() => { if (Current(mine)) Translated?.Invoke(index, made); });
                return;
            }
            catch (OperationCanceledException) { failure = TranslationFailure.TimedOut; }
            catch (TranslationFailure refused) { failure = refused; }
            catch (Exception problem)
            {
                AppLog.Note("captions", $"번역 실패 · {problem.GetType().Name} · {problem.Message}");
                failure = TranslationFailure.Unreadable;
            }
        }
        post(() => { if (Current(mine)) Failed?.Invoke(failure); });
    }
}
