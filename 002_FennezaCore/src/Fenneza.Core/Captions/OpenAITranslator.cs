using System.ClientModel;
using System.ClientModel.Primitives;
using OpenAI;
using OpenAI.Chat;

namespace Fenneza.Captions;

/// <summary>
/// Translates through OpenAI's chat models, over the app's own connection, told that it is a sermon
/// (or a song's lyrics) so the Bible's words come out as a church would say them.
/// </summary>
public sealed class OpenAITranslator(HttpClient http, string key, string? model, bool lyricContext = false) : ISermonTranslator
{
    readonly ChatClient chat = new(string.IsNullOrWhiteSpace(model) ? "gpt-4o-mini" : model, new ApiKeyCredential(key),
        new OpenAIClientOptions { Transport = new HttpClientPipelineTransport(http) });

    public async Task<string> Translate(string korean, TranslationLanguage language, CancellationToken cancel)
    {
        try
        {
            ChatCompletion made = await chat.CompleteChatAsync(
                [new SystemChatMessage(Instructions(language, lyricContext)), new UserChatMessage(korean)],
                cancellationToken: cancel).ConfigureAwait(false);
            return string.Concat(made.Content.Select(part => part.Text));
        }
        catch (ClientResultException failed) { throw Failure(failed.Status, "OpenAI"); }
        catch (HttpRequestException) when (!cancel.IsCancellationRequested) { throw new TranslationFailure("OpenAI에 닿지 않습니다"); }
    }

    /// <summary>What the cloud translators are told before the Korean.</summary>
    internal static string Instructions(TranslationLanguage language, bool lyricContext) => lyricContext
        ? $"You translate the lyrics of Korean worship songs into {language.EnglishName} for the screen in church. "
          + "Use the words churches use (주님 → Lord). Keep the line breaks. Answer with the translation only."
        : $"You translate a Korean sermon into {language.EnglishName}, one sentence at a time, for live captions in church. "
          + "Use the words churches and Bibles use (주님 → Lord, 성도 여러분 → church). Answer with the translation only.";

    /// <summary>A service's refusal, worded for the operator.</summary>
    internal static TranslationFailure Failure(int status, string service) => status switch
    {
        401 or 403 => new($"{service} 키가 맞지 않습니다"),
        402 or 429 => new($"{service} 사용량 한도에 닿았습니다"),
        0 => new($"{service}에 닿지 않습니다"),
        _ => new($"{service}: 번역하지 못했습니다 ({status})"),
    };
}
