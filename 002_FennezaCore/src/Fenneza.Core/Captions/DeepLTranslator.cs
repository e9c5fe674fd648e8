using DeepL;

namespace Fenneza.Captions;

/// <summary>
/// Translates through DeepL, over the app's own connection. A free key (ending in ":fx") goes to
/// DeepL's free server; the library tells them apart.
/// </summary>
public sealed class DeepLTranslator(HttpClient http, string key, bool lyricContext = false) : ISermonTranslator
{
    readonly Translator translator = new(key, new TranslatorOptions
    {
        ClientFactory = () => new HttpClientAndDisposeFlag { HttpClient = http, DisposeClient = false },
    });

    public async Task<string> Translate(string korean, TranslationLanguage language, CancellationToken cancel)
    {
        try
        {
            var made = await translator.TranslateTextAsync(korean, LanguageCode.Korean, language.DeepLCode,
                new TextTranslateOptions { Context = lyricContext ? "교회 찬양의 가사입니다." : "교회 설교 말씀입니다." }, cancel).ConfigureAwait(false);
            return made.Text;
        }
        catch (AuthorizationException) { throw new TranslationFailure("DeepL 키가 맞지 않습니다"); }
        catch (QuotaExceededException) { throw new TranslationFailure("DeepL 사용량 한도에 닿았습니다"); }
        catch (TooManyRequestsException) { throw new TranslationFailure("DeepL에 요청이 너무 많습니다"); }
        catch (ConnectionException) when (!cancel.IsCancellationRequested) { throw new TranslationFailure("DeepL에 닿지 않습니다"); }
    }
}
