using System;
using System.Threading;
using System.Threading.Tasks;

namespace Fenneza.Captions;

#region Live speech

public interface ISermonListener
{
    /// <summary>
    /// Heard values are handed to the callback given here.
    /// </summary>
    Task Start(Action<Heard> heard, CancellationToken cancel);
    Task Stop();
}

#endregion

#region Translation

public interface ISermonTranslator
{
    /// <summary>
    /// Takes Korean text and the language to translate it into.
    /// </summary>
    Task<string> Translate(string korean, TranslationLanguage language, CancellationToken cancel);
}

#endregion

#region Keys

/// <summary>Which website a translation key was taken for.</summary>
public enum TranslationEngine { DeepL, Cloud }

/// <summary>
/// DeepL and the two chatbot clouds are three websites with three different
/// keys. One word lets the desk say which key it means rather than guessing.
/// </summary>
public interface ITranslationKeys
{
    /// <summary>
    /// Both the engine and the cloud provider are passed on every lookup and every set.
    /// </summary>
    string? Key(TranslationEngine engine, CloudProvider provider);
    void SetKey(string? key, TranslationEngine engine, CloudProvider provider);
}

#endregion
