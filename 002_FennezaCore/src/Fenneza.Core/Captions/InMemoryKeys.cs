namespace Fenneza.Captions;

/// <summary>Translation keys kept only while the program runs — for trying a window without touching the computer's own.</summary>
public sealed class InMemoryKeys : ITranslationKeys
{
    readonly Dictionary<string, string> keys = [];

    /// <summary>The name a key is kept under: one for DeepL, one for each cloud.</summary>
    public static string Account(TranslationEngine engine, CloudProvider provider) =>
        engine == TranslationEngine.DeepL ? "deepl" : provider == CloudProvider.Anthropic ? "anthropic" : "openai";

    public string? Key(TranslationEngine engine, CloudProvider provider) => keys.GetValueOrDefault(Account(engine, provider));

    /// <summary>An empty key forgets the one kept.</summary>
    public void SetKey(string? key, TranslationEngine engine, CloudProvider provider)
    {
        if (string.IsNullOrEmpty(key)) keys.Remove(Account(engine, provider));
        else keys[Account(engine, provider)] = key;
    }
}
