using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fenneza.Licensing;

/// <summary>
/// One purchase made in the browser from inside the app: the shop's checkout page carries an
/// order number made here, and the app asks the shop about that order until the key arrives.
/// The shop decides what is paid; this class only carries its answers.
/// </summary>
public sealed class ShopPurchase(HttpClient http, Uri endpoint)
{
    /// <summary>The shop the account uses.</summary>
    public static readonly Uri Live = Accounts.DovetailAccount.Shop;

    private readonly string order = Guid.NewGuid().ToString("N");

    /// <summary>The checkout page for this order, opened in the browser.</summary>
    public Uri Page => new(endpoint, "buy?order=" + order);

    /// <summary>
    /// The order's state as the shop reports it ("waiting", "paid", "done", "canceled", …) and the
    /// key once one is made; null when the shop did not answer.
    /// </summary>
    public async Task<(string Status, string? Key)?> Ask(CancellationToken cancel = default)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            using var response = await Task.Run(
                () => http.GetAsync(new Uri(endpoint, "api/purchase/" + order), timeout.Token), timeout.Token);
            if (!response.IsSuccessStatusCode) return null;
            var reply = JsonNode.Parse(await response.Content.ReadAsStringAsync(timeout.Token));
            if (reply?["status"]?.GetValue<string>() is not { Length: > 0 } status) return null;
            return (status, reply["key"]?.GetValue<string>() is { Length: > 0 } key ? key : null);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or JsonException
                                      or InvalidOperationException or FormatException)
        {
            cancel.ThrowIfCancellationRequested();
            return null;
        }
    }

    /// <summary>How long to wait before asking again: gently while the buyer fills the page, soon once paid.</summary>
    public static TimeSpan Pause(string state) => state switch
    {
        "paid" => TimeSpan.FromSeconds(2),
        "waiting" => TimeSpan.FromSeconds(4),
        _ => TimeSpan.FromSeconds(6),
    };

    /// <summary>The state in the buyer's words.</summary>
    public static string Status(string state) => state switch
    {
        "waiting" => "브라우저에서 결제를 기다리는 중…",
        "paid" => "결제 확인 — 키를 만드는 중…",
        "done" => "키를 받았습니다 — 넣는 중…",
        "canceled" => "결제가 취소되었습니다. 결제 페이지를 다시 열 수 있습니다.",
        "expired" => "결제 시간이 지났습니다. 결제 페이지를 다시 열어 주십시오.",
        _ => "결제 페이지를 여는 중…",
    };
}
