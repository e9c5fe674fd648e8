using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fenneza.Accounts;

/// <summary>
/// The signed-in account through the two small JSON APIs the website serves (the book
/// service and the shop). The session is the email plus the shop's token and the book
/// service's token; the password is never stored.
/// </summary>
public sealed class DovetailAccount(HttpClient http)
{
    private sealed class NeedsVerify() : Exception("이메일 확인이 필요합니다");

    public sealed record Session(string Email, string Token, string CuebookToken);

    public sealed record Team(string Id, string Name);

    /// <summary>One key the account holds for a church.</summary>
    public sealed record AccountKey(string Church, string Number, string Block,
        bool Term, DateTimeOffset? Until);

    public static readonly Uri Cuebook = new("https://book.example/");
    public static readonly Uri Shop = new("https://store.example/");

    public async Task<Session?> SignIn(string email, string password,
        CancellationToken cancel = default)
    {
        var cuebook = await Post(new Uri(Cuebook, "api/login"), new JsonObject
        {
            ["email"] = email.Trim(),
            ["password"] = password
        }, cancel);
        return await Finish(cuebook, cancel);
    }

    public async Task<Session?> SignUp(string name, string email, string password,
        CancellationToken cancel = default)
    {
        var cuebook = await Post(new Uri(Cuebook, "api/signup"), new JsonObject
        {
            ["name"] = name,
            ["email"] = email.Trim(),
            ["password"] = password
        }, cancel);
        return await Finish(cuebook, cancel);
    }

    public Task SendCode(string email, CancellationToken cancel = default) =>
        Post(new Uri(Cuebook, "api/login/code/send"), new JsonObject
        {
            ["email"] = email.Trim()
        }, cancel);

    public async Task<Session> Verify(string email, string code,
        CancellationToken cancel = default)
    {
        var cuebook = await Post(new Uri(Cuebook, "api/login/code"), new JsonObject
        {
            ["email"] = email.Trim(),
            ["code"] = Digits(code)
        }, cancel);
        // A confirmation code that still leaves the email unconfirmed is treated as a failure
        // here, not as null.
        return await Finish(cuebook, cancel) ?? throw new AccountException("확인하지 못했습니다");
    }

    // Forgot the password: a person holding the email proves it and chooses a new one.
    public Task SendResetCode(string email, CancellationToken cancel = default) =>
        Post(new Uri(Cuebook, "api/password/forgot"), new JsonObject
        {
            ["email"] = email.Trim()
        }, cancel);

    public async Task<Session> ResetPassword(string email, string code, string password,
        CancellationToken cancel = default)
    {
        var cuebook = await Post(new Uri(Cuebook, "api/password/reset"), new JsonObject
        {
            ["email"] = email.Trim(),
            ["code"] = Digits(code),
            ["password"] = password
        }, cancel);
        return await Finish(cuebook, cancel) ?? throw new AccountException("비밀번호를 바꾸지 못했습니다");
    }

    /// <summary>
    /// Keeps ASCII digits only, so "12 34-56" is sent as "123456".
    /// </summary>
    static string Digits(string code) => new(code.Where(char.IsAsciiDigit).ToArray());

    /// <summary>
    /// A non-null result is returned only when both services gave tokens. Null means the shop still
    /// wants the email confirmed.
    /// </summary>
    async Task<Session?> Finish(JsonNode cuebook, CancellationToken cancel)
    {
        var cuebookToken = cuebook["token"]?.GetValue<string>()
            ?? throw new AccountException("로그인하지 못했습니다");
        JsonNode shop;
        try
        {
            shop = await Post(new Uri(Shop, "api/account/cuebook"), new JsonObject
            {
                ["token"] = cuebookToken,
                ["kind"] = "app"
            }, cancel);
        }
        // The email still has to be confirmed, so there is no session yet.
        catch (NeedsVerify) { return null; }
        var token = shop["token"]?.GetValue<string>();
        var email = shop["email"]?.GetValue<string>();
        return token is null || email is null
            ? throw new AccountException("로그인하지 못했습니다")
            : new Session(email, token, cuebookToken);
    }

    /// <summary>File one church's book under the shop account (the person must be its owner there).</summary>
    public async Task Attach(Session session, string block, CancellationToken cancel = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(Shop, "api/account/licenses/attach"))
        {
            Content = JsonContent.Create(new JsonObject { ["block"] = block })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        try { await Send(request, cancel); }
        // A refused filing leaves nothing filed and is not an error for the caller.
        catch (AccountException) { }
    }

    /// <summary>Every key the account holds.</summary>
    public async Task<IReadOnlyList<AccountKey>> Licenses(Session session,
        CancellationToken cancel = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(Shop, "api/account/licenses"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        JsonNode reply;
        try { reply = await Send(request, cancel); }
        // The saved session has lapsed; any other failure passes through as it is.
        catch (AccountException e) when (e.SignedOut)
        {
            // Replaces the server's wording, but the exception stays marked as signed out.
            throw new AccountException("로그인이 끝났습니다. 다시 로그인해 주십시오.", signedOut: true);
        }
        return Keys(reply);
    }

    public static IReadOnlyList<AccountKey> Keys(JsonNode reply)
    {
        // A reply without a keys array yields an empty list, not an error.
        if (reply["keys"] is not JsonArray keys) return [];
        return keys.Select(key =>
        {
            var block = key?["block"] as JsonValue;
            // Entries without a non-empty string block are dropped; a missing church or number
            // becomes an empty string instead.
            if (block is null
                || !block.TryGetValue(out string? blockValue)
                || blockValue.Length == 0) return null;
            var church = Text(key!["church"]);
            var number = Text(key["number"]);
            var blockName = blockValue;
            // An account seat is permanent; a term seat carries the date it ends.
            var term = key["term"] is JsonValue termValue
                       && termValue.TryGetValue<bool>(out var isTerm) && isTerm;
            // A date without an offset is taken as UTC. An unreadable or missing date leaves Until
            // null.
            return new AccountKey(church, number, blockName, term,
                DateTimeOffset.TryParse(Text(key["until"]), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var until) ? until : null);
        }).OfType<AccountKey>().ToList();
    }

    static string Text(JsonNode? node) => node is JsonValue value
        && value.TryGetValue(out string? text) ? text : "";

    /// <summary>
    /// The key to adopt — one still in force comes first, among those the permanent
    /// one, and then the one whose term runs longest.
    /// </summary>
    public static AccountKey? Best(IEnumerable<AccountKey> keys, DateTimeOffset now) =>
        keys.OrderByDescending(key => !key.Term || key.Until > now)
            .ThenBy(key => key.Term)
            .ThenByDescending(key => key.Until ?? DateTimeOffset.MinValue)
            .FirstOrDefault();

    /// <summary>The church teams behind the account.</summary>
    public async Task<IReadOnlyList<Team>> Teams(string cuebookToken,
        CancellationToken cancel = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(Cuebook, "api/me"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", cuebookToken);
        var me = await Send(request, cancel);
        // No memberships gives an empty list. Entries without a teamId are skipped, and a missing
        // name falls back to a placeholder.
        return me["memberships"]?.AsArray().Select(m =>
        {
            var id = m?["teamId"]?.GetValue<string>();
            return id is null ? null : new Team(id, m!["teamName"]?.GetValue<string>() ?? "팀");
        }).OfType<Team>().ToList() ?? [];
    }

    Task<JsonNode> Post(Uri to, JsonObject body, CancellationToken cancel)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, to)
        {
            Content = JsonContent.Create(body)
        };
        // Post creates the request, so it hands disposal to Send. Callers that build their own
        // request pass no flag and dispose it themselves.
        return Send(request, cancel, dispose: true);
    }

    /// <summary>
    /// Every failure leaves here as AccountException, except NeedsVerify, which Finish catches.
    /// Network errors, the 15-second deadline and cancellation by the caller all become the same
    /// connection message.
    /// </summary>
    async Task<JsonNode> Send(HttpRequestMessage asking, CancellationToken cancel,
        bool dispose = false)
    {
        try
        {
            // A deadline of its own for this request, leaving the shared client's untouched.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            using var response = await Task.Run(
                () => http.SendAsync(asking, timeout.Token), timeout.Token);
            JsonNode body;
            // A body that is not JSON is read as an empty object, so the checks below find no
            // fields and fall through to the status-based message.
            try { body = JsonNode.Parse(await response.Content.ReadAsStringAsync(timeout.Token)) ?? new JsonObject(); }
            catch (JsonException) { body = new JsonObject(); }
            if (response.IsSuccessStatusCode) return body;
            // Only a failing reply can ask for email confirmation; a successful body is returned
            // before this check.
            if (body["verify"]?.GetValue<bool>() == true) throw new NeedsVerify();
            var unauthorized = response.StatusCode == System.Net.HttpStatusCode.Unauthorized;
            var say = body["error"]?.GetValue<string>();
            // Message precedence: the server's own non-empty error text, then the sign-in wording
            // for 401, then a generic message with the status code. Only 401 marks the exception
            // as signed out.
            throw new AccountException(say is { Length: > 0 } ? say
                : unauthorized ? "다시 로그인해 주십시오"
                : $"잠시 뒤 다시 시도해 주십시오 (HTTP {(int)response.StatusCode})", unauthorized);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
            or OperationCanceledException)
        {
            throw new AccountException("인터넷 연결을 확인해 주십시오");
        }
        finally { if (dispose) asking.Dispose(); }
    }
}
