/*
 * Signs a user in to Google through the OAuth authorization-code flow with PKCE and a loopback
 * redirect, then keeps access tokens fresh from the stored refresh token. SignIn builds the
 * consent URL and hands it to a caller-supplied callback. It then waits on a local TCP listener,
 * where TakeCode and Serve pick the code out of the browser's redirect, and trades that code at
 * the token endpoint through PostToken. Afterwards it tries to fetch the email, and a failure
 * there does not stop the sign-in. GoogleTokens later reuses PostToken with the refresh grant,
 * lets only one caller refresh at a time and caches the access token until shortly before it
 * expires. Most network, timeout and reply failures are rethrown as GoogleAuthException.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fenneza.Backup;

/// <summary>
/// Drive 로그인 —— PKCE 인가 코드 루프백 흐름.
///
/// 매번 PKCE verifier·challenge·state를 새로 뽑고 루프백 리스너를 빈 포트에 묶어 인가 코드를
/// 돌려받는다. 토큰 교환 뒤 access token으로 /userinfo를 불러 이메일을 함께 준다.
/// </summary>
public static class GoogleAuth
{
    /// <summary>
    /// The scopes are joined by one space, as OAuth expects, and are percent-escaped as a single
    /// value in the authorize URL.
    /// </summary>
    public const string Scope = "https://www.googleapis.com/auth/drive.file email";

    /// <summary>브라우저에서 로그인 응답이 돌아오기를 기다리는 시간.</summary>
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(300);

    /// <summary>구글이 한 번 답하기를 기다리는 시간.</summary>
    public static TimeSpan Answer { get; set; } = TimeSpan.FromSeconds(60);


    // ---------------------------------------------------------------- PKCE

    public static string RandomCode() => Base64Url(RandomNumberGenerator.GetBytes(32));

    public static string Challenge(string verifier) => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>
    /// Example: 32 random bytes encode to 44 Base64 characters ending in one '=', so verifier,
    /// state and the 32-byte SHA-256 challenge all come out 43 characters long after trimming.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');


    // --------------------------------------------------------------- the sign-in

    public static async Task<GoogleAccount> SignIn(GoogleClient client, HttpClient http, Action<Uri> open,
        GoogleEndpoints? endpoints = null, CancellationToken cancel = default)
    {
        // The client ID is checked before any listener is opened or browser is launched.
        endpoints ??= GoogleEndpoints.Google;
        if (string.IsNullOrWhiteSpace(client.Id)) throw new GoogleAuthException("구글 클라이언트 ID가 설정되지 않았습니다.");

        // The verifier stays local until the token exchange, and state lets Serve reject redirects
        // that did not come from this request.
        var verifier = RandomCode();
        var state = RandomCode();

        // Port 0 lets the OS pick a free port, and the using declaration closes the listener on
        // every exit path of SignIn.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The exact same redirect string must be sent again in the token exchange, because the two
        // redirect_uri values are compared.
        var redirect = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";

        // Offline access with a forced consent prompt is what makes the token reply carry a
        // refresh_token, which SignIn requires below.
        var authorize = new Dictionary<string, string>
        {
            ["client_id"] = client.Id,
            ["redirect_uri"] = redirect,
            ["response_type"] = "code",
            ["scope"] = Scope,
            ["code_challenge"] = Challenge(verifier),
            ["code_challenge_method"] = "S256",
            ["state"] = state,
            ["access_type"] = "offline",
            ["prompt"] = "consent",
        };
        // EscapeDataString turns the space in Scope into %20. The listener is already started, so
        // a redirect that arrives before TakeCode runs waits in the accept queue.
        open(new Uri($"{endpoints.Authorize}?" + string.Join("&", authorize.Select(
            p => p.Key + "=" + Uri.EscapeDataString(p.Value)))));

        // Either the caller's token or the Wait of 300 seconds ends the wait, and both cases
        // surface as an OperationCanceledException reported as a cancelled sign-in.
        using var waiting = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        waiting.CancelAfter(Wait);

        string code;
        try { code = await TakeCode(listener, state, waiting.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw new GoogleAuthException("로그인이 취소되었습니다."); }
        catch (Exception e) when (e is IOException or SocketException)
        { throw new GoogleAuthException("로그인 응답을 받을 수 없습니다: " + e.Message, e); }

        var form = new Dictionary<string, string>
        {
            ["client_id"] = client.Id,
            ["code"] = code,
            ["code_verifier"] = verifier,
            ["grant_type"] = "authorization_code",
            ["redirect_uri"] = redirect,
        };
        if (!string.IsNullOrEmpty(client.Secret)) form["client_secret"] = client.Secret;
        // The exchange uses the caller's token rather than the waiting source, so the 300-second
        // limit no longer applies and PostToken adds its own Answer timeout.
        var tokens = await PostToken(http, endpoints, form, "토큰을 받지 못했습니다", cancel).ConfigureAwait(false);

        // Text yields null for a missing or non-string value, so a reply without a refresh token
        // fails the sign-in even when an access token came back.
        var refresh = Text(tokens["refresh_token"])
            ?? throw new GoogleAuthException("토큰을 받지 못했습니다: refresh_token 없음");

        // /userinfo가 비거나 끊겨도 로그인은 그대로 온전하고 이메일만 null로 남는다.
        string? email = null;
        if (Text(tokens["access_token"]) is { } access)
        {
            try
            {
                using var asking = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                asking.CancelAfter(Answer);
                using var ask = new HttpRequestMessage(HttpMethod.Get, endpoints.UserInfo);
                ask.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
                using var answer = await http.SendAsync(ask, asking.Token).ConfigureAwait(false);
                // A non-success status leaves email null without raising anything.
                if (answer.IsSuccessStatusCode)
                    email = Text(JsonNode.Parse(await answer.Content.ReadAsStringAsync(asking.Token).ConfigureAwait(false))?["email"]);
            }
            catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException or JsonException) { }
        }

        // Only the refresh token and client credentials are kept, so GoogleTokens must fetch a
        // fresh access token on first use.
        return new GoogleAccount(refresh, client.Id, client.Secret, email);
    }


    /// <summary>
    /// If the Answer timeout fires while the caller's token is still live, the result is a
    /// GoogleAuthException wrapping a TimeoutException. A cancellation by the caller passes through
    /// unchanged. A non-success status is reported with its code and at most the first 300
    /// characters of the body.
    /// </summary>
    internal static async Task<JsonNode> PostToken(HttpClient http, GoogleEndpoints endpoints,
        Dictionary<string, string> form, string failed, CancellationToken cancel)
    {
        using var asking = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        asking.CancelAfter(Answer);
        string reply;
        try
        {
            using var answer = await http.PostAsync(endpoints.Token,
                new FormUrlEncodedContent(form), asking.Token).ConfigureAwait(false);
            reply = await answer.Content.ReadAsStringAsync(asking.Token).ConfigureAwait(false);
            if (!answer.IsSuccessStatusCode)
                throw new GoogleAuthException($"{failed}: {(int)answer.StatusCode} {reply[..Math.Min(reply.Length, 300)]}");
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        { throw new GoogleAuthException(failed + ": 구글이 답하지 않았습니다", new TimeoutException()); }
        catch (Exception e) when (e is HttpRequestException or IOException)
        { throw new GoogleAuthException(failed + ": " + e.Message, e); }
        // The JSON literal null parses to null and is reported as an empty reply, while an empty
        // or malformed body raises JsonException.
        try { return JsonNode.Parse(reply) ?? throw new GoogleAuthException(failed + ": 빈 응답"); }
        catch (JsonException e) { throw new GoogleAuthException(failed + ": 응답을 읽지 못했습니다", e); }
    }

    /// <summary>
    /// Only JSON string values count, so numbers, objects and JSON null all give null.
    /// </summary>
    internal static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var text) ? text : null;


    /// <summary>브라우저의 응답을 기다린다 —— 반환하면 리스너의 손님 받기를 멈춘다.</summary>
    private static async Task<string> TakeCode(TcpListener listener, string state, CancellationToken cancel)
    {
        // RunContinuationsAsynchronously keeps a Serve call that completes the answer from running
        // SignIn's continuation inline on its own stack.
        var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancel);

        // Each connection is served without being awaited, so a stray request cannot hold up the
        // accept loop.
        var accepting = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(stop.Token).ConfigureAwait(false); }
                catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException) { break; }
                catch (SocketException e) { answer.TrySetException(e); break; }
                _ = Serve(client, state, answer, stop.Token);  // /favicon 같은 부수 요청에 멈추지 않도록
            }
        });

        // This registration is what completes the answer on cancellation or timeout even when no
        // connection ever arrives.
        using var cancelled = cancel.Register(() => answer.TrySetCanceled(cancel));
        // Cancelling stop ends the accept loop and any Serve still reading. The TrySet calls mean
        // the first completion wins.
        try { return await answer.Task.ConfigureAwait(false); }
        finally { stop.Cancel(); }
    }

    /// <summary>손님 하나의 요청을 받는다 —— 요청 줄에서 query를 거르고, code나 error가 있을 때만 답을 낸다.</summary>
    private static async Task Serve(TcpClient client, string state, TaskCompletionSource<string> answer, CancellationToken cancel)
    {
        using (client)
        using (var reading = CancellationTokenSource.CreateLinkedTokenSource(cancel))
        {
            // A slow or idle connection is dropped after 10 seconds.
            reading.CancelAfter(TimeSpan.FromSeconds(10));
            try
            {
                var stream = client.GetStream();

                // Reading stops at the blank line that ends the headers, when the 8192-byte buffer
                // fills, or when the peer closes, and any body is ignored.
                var header = new byte[8192];
                var read = 0;
                while (read < header.Length)
                {
                    var got = await stream.ReadAsync(header.AsMemory(read), reading.Token).ConfigureAwait(false);
                    if (got == 0) break;
                    read += got;
                    if (header.AsSpan(0, read).IndexOf("\r\n\r\n"u8) >= 0) break;
                }

                // The target is the second token of the request line, e.g. "GET /?state=s&code=c
                // HTTP/1.1" gives "/?state=s&code=c". Pairs without '=' are dropped, a duplicate
                // key keeps its first value, and '+' becomes a space before percent-decoding.
                var request = Encoding.ASCII.GetString(header, 0, read).Split("\r\n")[0].Split(' ').ElementAtOrDefault(1) ?? "";
                var parameters = (request.Contains('?') ? request[(request.IndexOf('?') + 1)..] : "")
                    .Split('&').Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
                    .GroupBy(p => p[0]).ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.First()[1].Replace('+', ' ')));

                if (!parameters.ContainsKey("code") && !parameters.ContainsKey("error"))
                {
                    // Other requests get a 404 and leave the answer alone. A connection that sent
                    // nothing gets no reply.
                    if (read > 0) await Reply(stream, 404, "", reading.Token).ConfigureAwait(false);
                    return;
                }

                // A code counts only with an exact state match, so a code carrying a wrong or
                // missing state is refused.
                var good = parameters.TryGetValue("code", out var code) && parameters.GetValueOrDefault("state") == state;
                await Reply(stream, 200, good
                    ? "로그인이 완료되었습니다. 이 창을 닫고 Fenneza로 돌아가세요."
                    : "로그인이 취소되었거나 실패했습니다. Fenneza로 돌아가세요.", reading.Token).ConfigureAwait(false);

                if (good) answer.TrySetResult(code!);
                else answer.TrySetException(parameters.ContainsKey("error")
                    ? new GoogleAuthException("로그인이 취소되었습니다.")
                    : new GoogleAuthException("로그인 응답이 요청과 일치하지 않습니다."));
            }
            catch (Exception e) when (e is IOException or OperationCanceledException or SocketException or ObjectDisposedException) { }
        }
    }

    private static async Task Reply(NetworkStream stream, int status, string words, CancellationToken cancel)
    {
        // The words are HTML-encoded, and Content-Length below counts the UTF-8 bytes of the page,
        // not its characters.
        var page = Encoding.UTF8.GetBytes("<!doctype html><meta charset=\"utf-8\"><title>Fenneza</title>"
            + "<p style=\"font:16px sans-serif;margin:3em\">" + WebUtility.HtmlEncode(words) + "</p>");
        // Only 200 and 404 are ever passed, and Connection: close matches Serve disposing the
        // socket after this reply.
        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(status == 200 ? "OK" : "Not Found")}\r\n"
            + $"Content-Type: text/html; charset=utf-8\r\nContent-Length: {page.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head, cancel).ConfigureAwait(false);
        await stream.WriteAsync(page, cancel).ConfigureAwait(false);
    }
}

/// <summary>
/// 계정의 접근 권한 —— 갱신 토큰으로 받은 access token을 만료 60초 전까지 다시 쓴다.
/// </summary>
public sealed class GoogleTokens(GoogleAccount account, HttpClient http, GoogleEndpoints? endpoints = null)
{
    /// <summary>
    /// Only one refresh runs at a time, and callers that waited then find the fresh token already
    /// cached.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private string? access;
    private DateTimeOffset expires;
    /// <summary>
    /// A refresh can replace Account with a rotated refresh token, so a copy read earlier may be
    /// stale.
    /// </summary>
    public GoogleAccount Account { get; private set; } = account;

    public async Task<string> Token(CancellationToken cancel = default)
    {
        await gate.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            // Example: with expires_in of 3600, the cached token is reused for about 3540 seconds.
            if (access is not null && expires - DateTimeOffset.UtcNow > TimeSpan.FromSeconds(60)) return access;

            var form = new Dictionary<string, string>
            {
                ["client_id"] = Account.ClientId,
                ["refresh_token"] = Account.RefreshToken,
                ["grant_type"] = "refresh_token",
            };
            if (!string.IsNullOrEmpty(Account.ClientSecret)) form["client_secret"] = Account.ClientSecret;

            var tokens = await GoogleAuth.PostToken(http, endpoints ?? GoogleEndpoints.Google, form, "로그인을 갱신하지 못했습니다", cancel).ConfigureAwait(false);
            // The throw happens before the assignment, so a reply without an access token leaves
            // the previous cache untouched.
            access = GoogleAuth.Text(tokens["access_token"]) ?? throw new GoogleAuthException("로그인을 갱신하지 못했습니다: access_token 없음");
            // A missing or non-numeric expires_in is taken as 3600 seconds.
            expires = DateTimeOffset.UtcNow.AddSeconds(tokens["expires_in"] is JsonValue v && v.TryGetValue<double>(out var seconds) ? seconds : 3600);

            // 구글이 새 갱신 토큰을 주면 갈아 끼운다.
            if (GoogleAuth.Text(tokens["refresh_token"]) is { Length: > 0 } rotated) Account = Account with { RefreshToken = rotated };
            return access;
        }
        finally { gate.Release(); }
    }
}
