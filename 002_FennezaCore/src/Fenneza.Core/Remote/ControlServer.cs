using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;
using Fenneza.Diagnostics;
using Fenneza.Engine;

namespace Fenneza.Remote;

/// <summary>무대 제어 전용 미니 서버. 주소창 입력기가 바로 이것에만 붙고, 공개 서버·메인 서버는 건드리지 않습니다.</summary>
/// <remarks>동작은 C#이, 주소를 동작으로 바꾸는 규칙은 <c>remote-rules/actions.js</c>가 씁니다.</remarks>
public sealed class ControlServer : IDisposable
{
    /// <summary>상태 전체를 내보내는 경로. 재접속한 입력기가 첫 화면을 채우는 그림입니다.</summary>
    public const string StateChannel = "state";

    /// <summary>무대 화면 크롭. 프리뷰창이 여는 통로라서 입력기에는 붙지 않습니다.</summary>
    public const string StageChannel = "stage";

    private static readonly JsonSerializerOptions ConfigJson = new(JsonSerializerDefaults.Web);

    /// <summary>응답 본문이 닿는 곳은 입력하는 입력기와 이 PC의 서버뿐이라서, 이스케이프 없이 보냅니다.</summary>
    private static readonly JsonSerializerOptions Plain =
        new() { Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) };

    private readonly Func<ControlAction, Task<JsonObject>> act;
    private readonly RemoteOptions? remote;

    /// <summary>닫힐 때 끝납니다 — 무대·편집 요청이 대화상자 뒤에서 매달리지 않도록.</summary>
    private readonly TaskCompletionSource gone = new();
    private GCHandle self;                                // 네이티브 콜백이 돌아올 끈. 멈출 때까지 고정
    private IntPtr server;
    private int disposed;                               // 스윕 스레드와 앱 스레드가 함께 닫을 수 있어 Interlocked

    /// <summary>주소·포트(0이면 시스템이 고름)에서 엽니다. <paramref name="key"/>와 <paramref name="act"/>는 주소창 동작을,
    /// <paramref name="remote"/>는 휴대폰 리모컨·무대 화면·웹 편집기를 엽니다. 열지 못하면 <see cref="EngineException"/>.</summary>
    public unsafe ControlServer(IPAddress address, int port, string? key, Func<ControlAction, Task<JsonObject>>? act, RemoteOptions? remote)
    {
        // act may be null; "act" calls are then left to the remote host switch, which has no case
        // for them.
        this.act = act!;
        this.remote = remote;
        // Allocated before the server starts so callbacks can find this instance, and freed again
        // if the start fails.
        self = GCHandle.Alloc(this);
        var config = JsonSerializer.Serialize(new
        {
            address = address.ToString(), port, key,
            page = remote?.Page, stagePage = remote?.StagePage, editorPage = remote?.EditorPage,
        }, ConfigJson);
        // 0 stands for "no access handle" when there is no remote.
        server = Native.RemoteServerStart(config, remote?.Access.Handle ?? 0, &OnCall, GCHandle.ToIntPtr(self));
        if (server == IntPtr.Zero)
        {
            self.Free();
            throw new EngineException(Native.LastError() ?? "원격 서버를 열지 못했습니다");
        }
    }

    /// <summary>입력기를 여는 데 쓰는 무작위 열쇠(헷갈리는 글자를 뺀 24자).</summary>
    public static string NewKey() =>
        new(Enumerable.Range(0, 24).Select(_ => "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789"[
            RandomNumberGenerator.GetInt32("abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789".Length)]).ToArray());

    /// <summary>QR 아래에 보여 줄 이 컴퓨터의 IPv4 주소.</summary>
    /// <remarks>IPv4 기본 게이트웨이가 있는 어댑터를 먼저, 그다음 유선·무선 어댑터를 앞에 둡니다.</remarks>
    public static IReadOnlyList<string> LocalAddresses()
    {
        try
        {
            // The sorts are stable, so adapters with an IPv4 gateway come first, then Ethernet or
            // Wi-Fi. Only IPv4, non-loopback addresses are returned, each once.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(network => network.OperationalStatus == OperationalStatus.Up
                               && network.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
                .Select(network => (network, properties: network.GetIPProperties()))
                .OrderByDescending(network => network.properties.GatewayAddresses.Any(
                    gateway => gateway.Address.AddressFamily == AddressFamily.InterNetwork
                            && !gateway.Address.Equals(IPAddress.Any)))
                .ThenByDescending(network => network.network.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211)
                .SelectMany(network => network.properties.UnicastAddresses)
                .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork
                               && !IPAddress.IsLoopback(address.Address))
                .Select(address => address.Address.ToString())
                .Distinct()
                .ToList();
        }
        catch (NetworkInformationException) { return []; }
    }

    public void Dispose()
    {
        // Only the first caller tears down. gone is completed first so a pending Wait gives up
        // before the server stops.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        gone.TrySetResult();
        Native.RemoteServerStop(server);
        server = IntPtr.Zero;
        // Freed only after the server has stopped, since every callback resolves this handle.
        if (self.IsAllocated) self.Free();
    }

    /// <summary>포트를 직접 고르지 않은 경우(0) 실제로 잡힌 포트.</summary>
    public int Port => Native.RemoteServerPort(server);

    /// <summary>누가 입력기를 열었는지(토큰, User-Agent, 이름).</summary>
    public event Action<string, string, string?>? Granted;

    /// <summary>누군가 듣기 시작한 경로.</summary>
    public event Action<string>? Listening;

    /// <summary>이 경로를 듣는 쪽이 있는지.</summary>
    public bool HasListeners(string channel) => disposed == 0 && Native.RemoteServerHasListeners(server, channel) == 1;

    /// <summary>지정한 경로의 지금 상태.</summary>
    public void Publish(string channel, JsonNode body)
    {
        // Publishing after Dispose is dropped.
        if (disposed == 0) Native.RemoteServerPublish(server, channel, body.ToJsonString());
    }

    /// <summary>로컬망 주소인지 — 원격 접속에서 인터넷으로 나간다고 붙인 이름표를 떼는 데 씁니다.</summary>
    public static bool OnLocalNetwork(IPAddress address) =>
        RemoteRules.Ask("onLocalNetwork", address.ToString().Split('%')[0])?.GetValue<bool>() == true;

    /// <summary>Host 머리말이 이 PC의 로컬 주소를 가리키는지. 판단은 규칙이 합니다.</summary>
    public static bool IsLocalHost(string header) =>
        RemoteRules.Ask("isLocalHost", header)?.GetValue<bool>() == true;

    /// <summary>편집창이 여는 경로인지. 판단은 규칙이 합니다.</summary>
    public static bool IsEditorPath(string path) =>
        RemoteRules.Ask("isEditorPath", path)?.GetValue<bool>() == true;

    /// <summary>서버 쪽 일은 작은 JSON을 검사하는 것뿐이어서 새 스레드를 쓰지 않는 호출로 받습니다.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnCall(IntPtr user, byte* kind, byte* argument, IntPtr reply)
    {
        // 이 안에서 예외를 흘리면 네이티브 호출을 통한 예외 전파가 정의되지 않은 동작입니다.
        try { (GCHandle.FromIntPtr(user).Target as ControlServer)?.Handle(
            Marshal.PtrToStringUTF8((IntPtr)kind) ?? "", Marshal.PtrToStringUTF8((IntPtr)argument) ?? "null", reply); }
        catch (Exception error)
        {
            // Logged, then answered with 500 so the request does not hang.
            AppLog.Note("remote", "처리하지 못함 · " + error.GetType().Name + " · " + error.Message);
            Native.RemoteReply(reply, 500, """{"error":"처리하지 못했습니다"}""");
        }
    }

    /// <summary>
    /// A null body is sent as the JSON text "null".
    /// </summary>
    private static void Say(IntPtr reply, int status, JsonNode? body) =>
        Native.RemoteReply(reply, status, body?.ToJsonString(Plain) ?? "null");

    /// <summary>앱이 지금 답할 수 없는 상황(대화상자 등)에는 서버가 닫히는 순간 기다림을 그만둡니다.</summary>
    private bool Wait<T>(Task<T> task, out T result)
    {
        // Blocks the native thread. When the server closes first this returns false, and callers
        // send no reply.
        if (Task.WaitAny(task, gone.Task) == 0) { result = task.GetAwaiter().GetResult(); return true; }
        result = default!; return false;
    }

    /// <summary>네이티브 수신 스레드에서 옵니다.</summary>
    private unsafe void Handle(string kind, string argument, IntPtr reply)
    {
        // The argument "null" parses to a null body.
        var body = JsonNode.Parse(argument);

        switch (kind)
        {
            // Kinds not handled in this switch fall through to the remote host switch below.
            case "accessChanged":
                if (remote is { } options && body is not null)
                {
                    options.Access.ChangedByServer(
                        [.. body["tokens"]!.AsArray().Select(token => token!.GetValue<string>())],
                        body["tokensChanged"]!.GetValue<bool>(), body["guessed"]!.GetValue<bool>());
                    return;
                }
                break;
            case "granted":
                if (body is not null)
                {
                    Granted?.Invoke(body["token"]!.GetValue<string>(),
                        body["userAgent"]?.GetValue<string>() ?? "", body["name"]?.GetValue<string>());
                    return;
                }
                break;
            case "listening":
                Listening?.Invoke(body!["channel"]!.GetValue<string>());
                return;
            case "act":
                if (act is { } runner)
                {
                    // An address that does not parse, or a server closing mid-request, both get
                    // 503.
                    if (ControlAction.Parse(body!["address"]!.GetValue<string>()) is { } action
                        && Wait(runner(action), out var result)) Say(reply, 200, result);
                    else Native.RemoteReply(reply, 503, """{"error":"멈춤"}""");
                    return;
                }
                break;
        }

        // Without a remote host, none of the kinds below get a reply.
        if (remote?.Host is not { } host) return;

        switch (kind)
        {
            case StateChannel:
                if (Wait(host.State(), out var now)) Say(reply, 200, now);
                break;
            case "press":
                // The host returns the HTTP status along with the body.
                if (Wait(host.Press(body!["action"]!.GetValue<string>(), body["index"]?.GetValue<int>(),
                                    body["item"]?.GetValue<int>()), out var pressed)) Say(reply, pressed.Item1, pressed.Item2);
                break;
            case "song":
                // A null lyrics result sends no reply.
                if (Wait(host.Song(body!["item"]!.GetValue<int>()), out var lyrics) && lyrics is not null) Say(reply, 200, lyrics);
                break;
            case StageChannel:
                if (Wait(host.Stage(), out var picture)) Say(reply, 200, picture);
                break;
            case "editorPlaylists":
                if (Wait(host.EditorPlaylists(), out var names)) Say(reply, 200, names);
                break;
            case "editorSong":
                if (Wait(host.EditorSong(body!["title"]!.GetValue<string>(), body["lyrics"]!.GetValue<string>(),
                                         body["playlist"]?.GetValue<string>() ?? ""), out var saved)) Say(reply, saved.Item1, saved.Item2);
                break;
            case "picture":
                if (Wait(host.Picture(body!["name"]!.GetValue<string>()), out var found) && found is { } image)
                    fixed (byte* head = image.Item1) Native.RemoteReplyPicture(reply, head, (nuint)image.Item1.Length, image.Item2);
                break;
        }
    }
}
