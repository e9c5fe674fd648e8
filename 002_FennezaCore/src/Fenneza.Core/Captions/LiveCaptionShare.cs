using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

using Fenneza.Diagnostics;

namespace Fenneza.Captions;

/// Connects to the service's caption page and sends what is shown: first its title and
/// language, then each line when it is written or changes, and what is still being heard
/// in between. Nothing is connected until it is started.
public sealed class LiveCaptionShare : IDisposable
{
    public enum State
    {
        /// Nothing should be showing.
        Off,
        Connecting,
        Connected,
        Failed,
    }

    /// The address the viewer opens is the code under the service's host; a local host is
    /// reached without encryption.
    public LiveCaptionShare(ShareIdentity identity, string host = "live.share.example")
    {
        this.identity = identity;
        bool local = host.StartsWith("127.", StringComparison.Ordinal) || host.StartsWith("localhost", StringComparison.Ordinal);
        Address = new Uri($"{(local ? "http" : "https")}://{host}/{identity.Code}");
        socketAddress = new Uri($"{(local ? "ws" : "wss")}://{host}/{identity.Code}/mac");
    }

    public Uri Address { get; }
    public State Status { get; private set; } = State.Off;
    public string? Problem { get; private set; }
    public int Viewers { get; private set; }

    /// Fires when Status or Viewers changes.
    public event Action? Changed;

    public bool IsOn => running is not null;

    private readonly ShareIdentity identity;
    private readonly Uri socketAddress;
    private ShareSnapshot? latest;
    private bool wasListening;

    private CancellationTokenSource? running;
    private readonly object gate = new();

    private static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// What is on the screen now; the next tick sends what changed of it.
    public void Offer(ShareSnapshot snapshot) { lock (gate) latest = snapshot; }

    public void Start()
    {
        if (running is not null) return;
        running = new CancellationTokenSource();
        var cancel = running.Token;
        Say(State.Connecting, null);
        _ = Task.Run(() => Run(cancel), cancel);
    }

    public void Stop()
    {
        running?.Cancel();
        running = null;
        Viewers = 0;
        Say(State.Off, null);
    }

    /// What was last sent, so each tick sends only what is new or changed.
    private sealed class Sent
    {
        public (string Ko, string Translation)? Info;
        public readonly Dictionary<int, (string Ko, string Translation)> Lines = [];
        public string Live = "";
        public DateTime LiveAt = DateTime.MinValue;
    }

    private void Say(State status, string? problem)
    {
        if (Status == status && Problem == problem) return;
        Status = status;
        Problem = problem;
        Changed?.Invoke();
    }

    private async Task Run(CancellationToken cancel)
    {
        var wait = TimeSpan.FromSeconds(1);
        while (!cancel.IsCancellationRequested)
        {
            Say(State.Connecting, null);
            bool reached = false;
            using var socket = new ClientWebSocket();
            // The key proves this machine is the one that answers for the code.
            socket.Options.SetRequestHeader("X-Live-Key", identity.Key);
            // To tell a refusal from a host that never answered, which both come out as the
            // same failed connection.
            socket.Options.CollectHttpResponseDetails = true;
            try
            {
                // Only the open is given a deadline.
                using (var opening = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                {
                    opening.CancelAfter(TimeSpan.FromSeconds(15));
                    await socket.ConnectAsync(socketAddress, opening.Token);
                }
                // Replies are read alongside; a pong says the server is reached.
                var sent = new Sent();
                var reader = Read(socket, () => { reached = true; }, cancel);
                await Send(socket, "ping", cancel);
                var pinged = DateTime.UtcNow;
                while (!cancel.IsCancellationRequested && socket.State == WebSocketState.Open && !reader.IsCompleted)
                {
                    await Tick(socket, sent, cancel);
                    // A ping every 25 seconds keeps the connection alive.
                    if (DateTime.UtcNow - pinged > TimeSpan.FromSeconds(25))
                    {
                        await Send(socket, "ping", cancel);
                        pinged = DateTime.UtcNow;
                    }
                    await Task.Delay(250, cancel);
                }
                if (!cancel.IsCancellationRequested) Say(State.Failed, "서버와 연결이 끊겼습니다");
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                return;
            }
            catch (Exception error)
            {
                // A refusal says another machine answers for this address.
                bool refused = socket.HttpStatusCode == System.Net.HttpStatusCode.Forbidden;
                Say(State.Failed, refused ? "다른 컴퓨터가 이 주소를 쓰고 있습니다"
                    : error is OperationCanceledException ? "서버가 답하지 않습니다"
                    : error is WebSocketException or IOException or HttpRequestException ? "서버에 닿지 않습니다"
                    : "서버와 연결이 끊겼습니다");
                // A connection dropping or the server not answering is what waiting and
                // trying again already covers, so it is kept out of the log.
                if (error is not (WebSocketException or OperationCanceledException or IOException or HttpRequestException))
                    AppLog.Note("captions", "폰으로 보기 연결 오류 · " + error.GetType().Name + " · " + error.Message);
            }
            if (cancel.IsCancellationRequested) return;
            wait = reached ? TimeSpan.FromSeconds(1) : TimeSpan.FromSeconds(Math.Min(wait.TotalSeconds * 2, 30));
            try { await Task.Delay(wait, cancel); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// Sends only what changed, so a line is never sent twice and what is being heard goes
    /// out at most twice a second.
    private async Task Tick(ClientWebSocket socket, Sent sent, CancellationToken cancel)
    {
        ShareSnapshot? now;
        lock (gate) now = latest;
        if (now is null) return;
        if (sent.Info != (now.Title, now.Language))
        {
            await Send(socket, new JsonObject
            {
                ["t"] = "info",
                ["title"] = now.Title,
                ["lang"] = now.Language,
            }, cancel);
            sent.Info = (now.Title, now.Language);
        }
        // Starting to listen with nothing written clears the page; stopping ends what was
        // being heard.
        if (now.Listening && !wasListening && now.Lines.Count == 0)
        {
            await Send(socket, new JsonObject { ["t"] = "reset" }, cancel);
            sent.Lines.Clear();
        }
        if (!now.Listening && wasListening)
        {
            await Send(socket, new JsonObject { ["t"] = "end" }, cancel);
            sent.Live = "";
        }
        wasListening = now.Listening;

        for (int index = 0; index < now.Lines.Count; index++)
        {
            var line = now.Lines[index];
            if (sent.Lines.TryGetValue(index, out var old) && old == line) continue;
            await Send(socket, new JsonObject
            {
                ["t"] = "line",
                ["i"] = index,
                ["ko"] = line.Ko,
                ["tr"] = line.Translation,
            }, cancel);
            sent.Lines[index] = line;
            sent.Live = "";
        }

        string live = now.Listening ? now.Pending.Trim() : "";
        if (live != sent.Live && DateTime.UtcNow - sent.LiveAt >= TimeSpan.FromMilliseconds(500))
        {
            await Send(socket, new JsonObject { ["t"] = "live", ["ko"] = live }, cancel);
            sent.Live = live;
            sent.LiveAt = DateTime.UtcNow;
        }
    }

    private async Task Read(ClientWebSocket socket, Action reached, CancellationToken cancel)
    {
        var buffer = new byte[4096];
        try
        {
            while (!cancel.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                var text = new StringBuilder();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
                }
                while (!result.EndOfMessage);
                Heard(text.ToString(), reached);
            }
        }
        catch (Exception error) when (error is WebSocketException or OperationCanceledException)
        {
        }
    }

    private void Heard(string text, Action reached)
    {
        if (text == "pong") { reached(); Say(State.Connected, null); return; }
        try
        {
            if (JsonNode.Parse(text) is JsonObject message && message["t"]?.GetValue<string>() == "viewers"
                && message["n"]?.GetValue<int>() is int count && count != Viewers)
            {
                Viewers = count;
                Changed?.Invoke();
            }
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException)
        {
        }
    }

    private static Task Send(ClientWebSocket socket, JsonObject message, CancellationToken cancel) =>
        Send(socket, message.ToJsonString(Plain), cancel);

    private static Task Send(ClientWebSocket socket, string text, CancellationToken cancel) =>
        socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, cancel);

    /// The name of the language shown, written in that language; without translation the
    /// captions stay Korean.
    public static string LanguageName(bool translates, TranslationLanguage language) => !translates ? "한국어" : language.Code switch
    {
        "en" => "English",
        "ja" => "日本語",
        "zh" or "zh-Hans" => "简体中文",
        "vi" => "Tiếng Việt",
        "ru" => "Русский",
        "es" => "Español",
        _ => language.EnglishName,
    };

    public void Dispose() => Stop();
}
