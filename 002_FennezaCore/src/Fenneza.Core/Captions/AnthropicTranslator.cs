using Anthropic;
using Anthropic.Core;
using Anthropic.Exceptions;
using Anthropic.Models.Messages;

namespace Fenneza.Captions;

/// <summary>
/// Translates through Anthropic's Claude, told that it is a sermon (or a song's lyrics) so the
/// Bible's words come out as a church would say them.
/// </summary>
public sealed class AnthropicTranslator(string key, string? model, bool lyricContext = false) : ISermonTranslator
{
    readonly AnthropicClient client = new(new ClientOptions { ApiKey = key });

    public async Task<string> Translate(string korean, TranslationLanguage language, CancellationToken cancel)
    {
        try
        {
            var made = await client.Messages.Create(new MessageCreateParams
            {
                Model = string.IsNullOrWhiteSpace(model) ? Model.ClaudeHaiku5_5 : model,
                MaxTokens = 1024,
                System = OpenAITranslator.Instructions(language, lyricContext),
                Messages = [new UserMessageParam(korean)],
            }, cancel).ConfigureAwait(false);
            return string.Concat(made.Content.Select(block => block.TryPickText(out var text) ? text.Text : ""));
        }
        catch (AnthropicApiException failed) { throw OpenAITranslator.Failure((int)failed.StatusCode, "Claude"); }
        catch (AnthropicIOException) when (!cancel.IsCancellationRequested) { throw new TranslationFailure("Claude에 닿지 않습니다"); }
    }
}
