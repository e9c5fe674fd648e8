namespace Fenneza.Captions;

/// <summary>
/// Secrets kept in the Windows Credential Manager under one prefix: the translation keys, and other
/// things the program keeps there (the phone-reading address). An empty value deletes.
/// </summary>
public sealed class CredentialKeys(string prefix) : ITranslationKeys
{
    public string? Read(string name) => CredentialStore.Read(prefix + name);

    public void Write(string name, string value)
    {
        if (!CredentialStore.Write(prefix + name, value))
            throw new InvalidOperationException("윈도우 자격 증명 관리자에 저장하지 못했습니다");
    }

    public string? Key(TranslationEngine engine, CloudProvider provider) => Read(InMemoryKeys.Account(engine, provider));

    public void SetKey(string? key, TranslationEngine engine, CloudProvider provider) =>
        Write(InMemoryKeys.Account(engine, provider), key ?? "");
}

/// <summary>Where the translation keys are kept.</summary>
public static class TranslationKeys
{
    /// <summary>This computer's Credential Manager, shared by the caption console and the lyric window.</summary>
    public static ITranslationKeys OnThisComputer() => new CredentialKeys("app.fenneza.translation/");
}
