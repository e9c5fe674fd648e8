using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fenneza.Licensing;

/// <summary>
/// The client side of the activation server (ADR-012). The shell decides when to ask and what to
/// do with the answer; this class speaks the wire and reports every failure — no internet, a
/// gateway error — as a <see cref="LicenseException"/> (§13).
/// </summary>
public sealed class ActivationServer(HttpClient http)
{
    public static readonly Uri Live = new("https://activate.vendor.example/");

    /// <summary>Claim a seat; the returned string is stored as-is.</summary>
    public async Task<string> Activate(string license, string machine, string name, CancellationToken cancel = default)
    {
        var reply = await Post("v1/activate", license, machine, name, cancel);

        return reply["activation"]?.GetValue<string>() ?? throw new LicenseException(Failure("reply"));
    }

    /// <summary>
    /// Redeem a code for a license; the returned license is presented verbatim. The shell decides
    /// the timing and does the seat bookkeeping, same as for online activation.
    /// </summary>
    public async Task<string> Redeem(string code, CancellationToken cancel = default)
    {
        HttpResponseMessage response;

        // The timeout is wall-clock, so a connect that never fails still gives up (§13.1).
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));

            response = await Task.Run(() => http.PostAsJsonAsync(
                new Uri(Live, "v1/redeem"), new { code }, timeout.Token), timeout.Token);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or TaskCanceledException)
        {
            throw new LicenseException("활성화 서버에 연결하지 못했습니다. 인터넷 연결을 확인해 주십시오.");
        }

        using (response)
        {
            JsonNode reply;

            try { reply = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancel)) ?? new JsonObject(); }
            catch (JsonException) { reply = new JsonObject(); }

            if (response.IsSuccessStatusCode && reply["license"]?.GetValue<string>() is { Length: > 0 } license)
                return license;

            var message = reply["error"]?.GetValue<string>() switch
            {
                "unknown_key" => "이 라이선스 번호를 찾지 못했습니다. 메일의 20자리 번호를 다시 확인해 주십시오.",
                "too_many" => "틀린 키를 너무 많이 넣음 — 한 시간 뒤 다시",
                "revoked" => "이 라이선스 키는 더 이상 쓸 수 없음 — support@vendor.example 문의",
                { } error => Failure(error),
                null => Failure($"HTTP {(int)response.StatusCode}"),
            };

            throw new LicenseException(message);
        }
    }

    /// <summary>Free the machine's seat. Called before the deletion so a failure leaves both sides agreeing the seat is taken.</summary>
    public async Task Deactivate(string license, string machine, CancellationToken cancel = default)
        => await Post("v1/deactivate", license, machine, "", cancel, removing: true);

    /// <summary>
    /// The server's starting date for this machine's trial, or null for no answer (§13.1).
    /// </summary>
    public async Task<long?> Trial(string machine, long started, CancellationToken cancel = default)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // 10 s wall-clock: bounds a connect that hangs rather than refusing (§13.6).
            timeout.CancelAfter(TimeSpan.FromSeconds(10));

            using var response = await Task.Run(() => http.PostAsJsonAsync(
                new Uri(Live, "v1/trial"), new { machine, started }, timeout.Token), timeout.Token);
            if (!response.IsSuccessStatusCode) return null;

            return JsonNode.Parse(await response.Content.ReadAsStringAsync(timeout.Token))?["started"]?.GetValue<long>();
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or TaskCanceledException
                                      or JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    async Task<JsonNode> Post(string path, string license, string machine, string name,
        CancellationToken cancel, bool removing = false)
    {
        HttpResponseMessage response;

        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));

            response = await Task.Run(() => http.PostAsJsonAsync(
                new Uri(Live, path), new { license, machine, name }, timeout.Token), timeout.Token);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or TaskCanceledException)
        {
            throw new LicenseException(removing
                ? "인터넷에 연결한 뒤 다시 지웁니다. 이 PC의 자리를 비워야 다른 PC에서 쓸 수 있습니다."
                : "활성화 서버에 연결하지 못했습니다. 인터넷 연결을 확인해 주십시오.");
        }

        JsonNode body;

        try { body = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancel)) ?? new JsonObject(); }
        catch (JsonException) { body = new JsonObject(); }

        if (response.IsSuccessStatusCode) return body;

        var message = body["error"]?.GetValue<string>() switch
        {
            "full" => Full(body),
            // A dead key is a dead end for this purchase: no seat can be added.
            "revoked" => "이 라이선스 키는 더 이상 쓸 수 없음 — support@vendor.example 문의",
            "not_ours" => "이 라이선스 키는 Fenneza의 것이 아닙니다",
            "too_many_releases" => "올해 이 키를 옮긴 횟수가 많아 더 옮길 수 없음 — support@vendor.example 문의",
            // Deactivation failing must read as failing: the seat is the thing at stake (#149).
            { } code => removing ? Unremoved(code) : Failure(code),
            null => removing ? Unremoved($"HTTP {(int)response.StatusCode}") : Failure($"HTTP {(int)response.StatusCode}"),
        };

        throw new LicenseException(message);
    }

    static string Unremoved(string code) => $"키를 지우지 못함({code}) — 잠시 뒤 다시, 또는 support@vendor.example 문의";

    /// <summary>
    /// The message for a full key, from the server's own listing of its seats, names included (§13).
    /// </summary>
    static string Full(JsonNode reply)
    {
        var seats = reply["seats"]?.GetValue<int>() ?? 0;
        var names = reply["machines"]?.AsArray()
                        .Select(m => m?["name"]?.GetValue<string>())
                        .Where(n => !string.IsNullOrWhiteSpace(n)).ToList() ?? [];

        var machines = names.Count > 0 ? $"\n쓰는 컴퓨터: {string.Join(", ", names)}" : "";

        return
            $"이 키는 {seats}대용이고, 이미 {seats}대에서 쓰고 있습니다. 쓰지 않는 컴퓨터에서 라이선스 키를 지우면 자리가 납니다.{machines}";
    }

    static string Failure(string code) => $"활성화하지 못함({code}) — 잠시 뒤 다시, 또는 support@vendor.example 문의";

}
