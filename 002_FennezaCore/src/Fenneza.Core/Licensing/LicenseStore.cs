/*
 * Keeps a license key and its activation as files in a folder, and asks the native engine to judge
 * them by sending it a JSON request and reading back a LicenseState. The constructor and each
 * change (Install, Remove, SyncTrial) end by judging again and storing the result in State. When
 * the first check answers demo or revoked, the trial record supplies a start and a last-seen time,
 * the engine is asked a second time, and its answer is written back into the record. Install turns
 * short keys into full ones and activates through the server, and it writes files only after the
 * engine confirms the activation covers this machine. Summary and Advice turn a state into text
 * for the user.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenneza.Engine;

namespace Fenneza.Licensing;

/// <param name="folder">where license.txt and activation.txt live</param>
/// <param name="featureDate">time of the build's release</param>
public sealed class LicenseStore
{
    private readonly string folder;
    private readonly ITrialRecord trial;
    private readonly ActivationServer? server;
    private readonly DateTimeOffset featureDate;
    private readonly string revoked;
    private readonly Func<DateTimeOffset> clock;
    private readonly int appMajor;

    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    public LicenseStore(string folder, string machine, string name, DateTimeOffset featureDate, ITrialRecord trial, string revoked, ActivationServer? server, Func<DateTimeOffset>? clock = null, int appMajor = 1)
    {
        this.appMajor = appMajor;
        this.folder = folder;
        this.Machine = machine;
        this.Name = name;
        this.featureDate = featureDate;
        this.trial = trial;
        this.revoked = revoked;
        this.server = server;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        // Judging here sets State before any caller reads it, but it may already write to the
        // trial record and can throw EngineException.
        this.State = this.Judge();
    }

    public string Machine { get; }
    public string Name { get; }
    public LicenseState State { get; private set; }

    private string KeyPath => Path.Combine(this.folder, "license.txt");
    private string ActivationPath => Path.Combine(this.folder, "activation.txt");

    public static string MachineOf(string hardware)
        => Native.Take(Native.LicenseMachine(hardware))
        ?? throw new EngineException(Native.LastError() ?? "엔진 오류");

    /// <summary>
    /// The key text is given out only when the current state carries license info, so a key file
    /// the engine did not accept is not returned.
    /// </summary>
    public string? InstalledKey => this.State.License is not null ? ReadText(this.KeyPath) : null;

    /// <summary>
    /// Missing or unreadable files come back as null, and the engine receives that as an absent key
    /// or activation rather than as an error.
    /// </summary>
    private static string? ReadText(string path)
    {
        try
        {
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private LicenseState Judge()
    {
        var now = this.clock();
        var request = new JsonObject
        {
            ["license"] = ReadText(this.KeyPath),
            ["activation"] = ReadText(this.ActivationPath),
            ["machine"] = this.Machine,
            ["featureDate"] = this.featureDate.ToUnixTimeSeconds(),
            ["appMajor"] = this.appMajor,
            ["trialStarted"] = null, // a trial decides its own start below; a paid key has none
            ["revoked"] = this.revoked,
            ["now"] = now.ToUnixTimeSeconds(),
        };
        var state = Check(request);
        // The trial is consulted only for demo or revoked; any other state returns from the first
        // check unchanged.
        if (state.State is "demo" or "revoked")
        {
            // At or after the release date, the start comes through TrialDays.Sane, which may
            // write a new start; before that date an existing start is only read and now is used
            // without writing, so a clock set too early fixes no start.
            var running = now >= this.featureDate
                ? TrialDays.Sane(this.trial, now)
                : this.trial.Existing() ?? now;
            request["trialStarted"] = running.ToUnixTimeSeconds();
            // what this PC last lived through
            request["latestSeen"] = this.trial.Seen() is { } seen ? seen.ToUnixTimeSeconds() : null;
            // The second answer replaces the first, but the Problem text from the first check is
            // kept.
            state = Check(request) with { Problem = state.Problem };
            if (state.JudgedAt is { } judged)
            {
                var ran = DateTimeOffset.FromUnixTimeSeconds(judged);
                // When the engine says the stored last-seen time was wrong, Correct overwrites it
                // even with an earlier time; otherwise See is used, which in TrialFile only moves
                // it forward.
                if (state.SeenWasWrong) { this.trial.Correct(ran); } else { this.trial.See(ran); }
            }
            // The record is rewound only when the engine's start is more than 60 seconds earlier:
            // with running at 1000, a returned 900 (under 940) rewinds, while 950 is ignored.
            if (state.TrialStarted is { } walked && walked < running.ToUnixTimeSeconds() - 60)
            {
                this.trial.Restart(DateTimeOffset.FromUnixTimeSeconds(walked));
            }
        }
        return state;
    }

    /// <summary>
    /// Web defaults make property names camelCase and case-insensitive; a null engine result throws
    /// with the engine's last error.
    /// </summary>
    private static LicenseState Check(JsonObject request)
        => JsonSerializer.Deserialize<LicenseState>(
            Native.Take(Native.LicenseCheck(request.ToJsonString()))
            ?? throw new EngineException(Native.LastError() ?? "엔진 오류"), Json)!;

    /// <summary>Asks the server for the trial's start while a trial or demo is running, and takes an earlier start it reports.</summary>
    public async Task<bool> SyncTrial(CancellationToken cancel = default)
    {
        // A clock judged to be before the build makes the local start unreliable, so nothing is
        // synced then, nor outside trial or demo.
        if (this.State.State is not ("trial" or "demo") || this.State.ClockBeforeBuild)
        {
            return false;
        }

        var started = TrialDays.Sane(this.trial, this.clock());
        // A null reply means the server gave no start, and nothing changes.
        if (await this.server!.Trial(this.Machine, started.ToUnixTimeSeconds(), cancel) is not { } seconds)
        {
            return false;
        }

        var says = DateTimeOffset.FromUnixTimeSeconds(seconds);
        // A reported start is taken only if it is at least a minute earlier than the local one and
        // not before TrialDays.Earliest; with a local start of 10:00, 9:58 is taken but 9:59:30 is
        // not.
        if (says >= started.AddMinutes(-1) || says < TrialDays.Earliest)
        {
            return false;
        }

        this.trial.Restart(says);
        this.State = this.Judge();
        return true;
    }

    /// <exception cref="EngineException">the key text failed its own printed checks, or the engine could not run</exception>
    public static LicenseInfo Read(string text)
        => JsonSerializer.Deserialize<LicenseInfo>(
            Native.Take(Native.LicenseRead(text))
            ?? throw new EngineException(Native.LastError() ?? "라이선스 키를 읽지 못함"), Json)!;

    /// <param name="text">the full key, as in license.txt</param>
    /// <returns>after this returns, license.txt and activation.txt are kept and the state is judged again</returns>
    /// <exception cref="LicenseException">the key is revoked, or its activation does not cover this PC</exception>
    public async Task Install(string text, CancellationToken cancel = default)
    {
        // A short key is exchanged at the server for the full key text, and everything after works
        // on that text.
        var normalized = ShortKey.Normalized(text);
        if (normalized is not null)
        {
            text = await this.server!.Redeem(normalized, cancel);
        }
        var info = Read(text);
        // Revocation is checked against the local list before any activation is requested.
        if (this.IsRevoked(info.Id))
        {
            throw new LicenseException("이 라이선스 키는 더 이상 쓸 수 없음 — support@vendor.example 문의");
        }
        string? activation = null;
        if (info.NeedsActivation)
        {
            activation = await this.server!.Activate(text, this.Machine, this.Name, cancel);
            // The engine must confirm that the activation belongs to this key and machine before
            // anything is written, so a bad reply leaves the old files as they were.
            if (!this.Covers(text, activation))
            {
                throw new LicenseException("활성화 서버의 답이 이 PC나 이 키의 것이 아닙니다. 다시 넣어 주십시오.");
            }
        }
        // A key that needs no activation is kept with a null activation, which deletes any earlier
        // activation file.
        this.Keep(text, activation);
    }

    /// <summary>Activates again with the key already kept in the folder.</summary>
    /// <exception cref="LicenseException">no key is kept on this PC</exception>
    public Task ActivateInstalled(CancellationToken cancel = default)
    {
        var text = ReadText(this.KeyPath) ?? throw new LicenseException("이 PC에 넣어 둔 라이선스 키가 없습니다.");
        // Going through Install again means the stored key is re-checked for revocation and, if it
        // needs activation, sent to the server again.
        return this.Install(text, cancel);
    }

    /// <summary>Deactivates this PC when it is activated, then deletes the key and the activation.</summary>
    public async Task Remove(CancellationToken cancel = default)
    {
        var text = ReadText(this.KeyPath);
        // Deactivation runs only when the state says activated; if it throws, the files below are
        // not deleted.
        if (text is not null && this.State.Activated)
        {
            await this.server!.Deactivate(text, this.Machine, cancel);
        }
        File.Delete(this.KeyPath);
        File.Delete(this.ActivationPath);
        this.State = this.Judge();
    }

    /// <summary>
    /// The revoked text holds one id per line, with anything after # dropped and blanks trimmed, so
    /// the line "ABC-1 # refund" matches the id "abc-1" because case is ignored.
    /// </summary>
    private bool IsRevoked(string id)
        => this.revoked.Split('\n')
            .Select(line => line.Split('#')[0].Trim())
            .Any(line => line.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <exception cref="LicenseException">the activation could not be read</exception>
    private bool Covers(string license, string? activation)
    {
        var request = new JsonObject { ["license"] = license, ["activation"] = activation, ["machine"] = this.Machine };
        var raw = Native.Take(Native.LicenseCovers(request.ToJsonString()));
        if (raw is null)
        {
            throw new LicenseException(Native.LastError() ?? "활성화를 읽지 못했습니다");
        }

        // The engine's reply is expected to hold a boolean "covers"; that value alone decides.
        return JsonNode.Parse(raw)!["covers"]!.GetValue<bool>();
    }

    /// <param name="text">the full key, as in license.txt</param>
    private void Keep(string text, string? activation)
    {
        Directory.CreateDirectory(this.folder);
        // the activation first, then the key
        if (activation is not null)
        {
            Write(this.ActivationPath, activation);
        }
        else
        {
            File.Delete(this.ActivationPath);
        }
        Write(this.KeyPath, text);
        // The state is judged again only after both files are in place.
        this.State = this.Judge();
    }

    private static void Write(string path, string text)
    {
        // written beside the file and moved over it, so a crash leaves either the old file or the whole new one
        var temporary = path + ".saving";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(System.Text.Encoding.UTF8.GetBytes(text));
            // Flushing to disk before the move ensures the renamed file already holds its full
            // contents.
            stream.Flush(true);
        }

        File.Move(temporary, path, true);
    }

    public string Summary() => this.Summary(this.State);

    public string Summary(LicenseState state)
    {
        // The null-forgiving operator itself does not throw; only branches that read info need
        // License to be set, and the trial, revoked and default branches do not read it.
        var info = state.License!;
        // For licensed, a term license shows its updates-until date, otherwise a major version if
        // there is one, otherwise the updates date; a seat count is added when set.
        return state.State switch
        {
            "trial" when state.ClockBeforeBuild => "무료 체험 중 — 컴퓨터 날짜가 맞지 않음, 날짜 확인 필요",
            "trial" => $"무료 체험 중 — {this.DaysLeft(state)}일 남음 ({Day(state.TrialEnds.GetValueOrDefault())}까지)",
            "licensed" => $"{info.Church} · {(info.Term ? Day(info.UpdatesUntil!) + "까지" : info.Major is { } licensedMajor ? $"Fenneza {licensedMajor}" : "업데이트 " + Day(info.UpdatesUntil!) + "까지")}{(info.Seats is { } seats ? $" · PC {seats}대용" : "")}",
            "expired" => $"{info.Church} · 서비스 제공 기간이 {Day(info.UpdatesUntil!)}에 끝났습니다",
            "updatesExpired" => info.Major is int major
                ? $"{info.Church} · Fenneza {major} 라이선스 — 이 버전은 Fenneza {this.appMajor}"
                : $"{info.Church} · 업데이트 기간 {Day(info.UpdatesUntil!)}에 끝남",
            "needsActivation" => $"{info.Church} · 이 PC는 아직 활성화 전",
            "revoked" => "설치된 라이선스 키는 더 이상 쓸 수 없음",
            _ => "무료 체험 끝 — 화면에 워터마크",
        };
    }

    public string? Advice() => Advice(this.State);

    /// <summary>
    /// Licensed and any state not listed here get no advice (null).
    /// </summary>
    public static string? Advice(LicenseState state) => state.State switch
    {
        "trial" => "체험이 끝나도 앱은 멈추지 않음 · 화면 가운데에 반투명 워터마크만 붙음",
        "demo" => "기능은 그대로 · 라이선스 키를 넣으면 워터마크가 사라짐",
        "updatesExpired" when state.License?.Major is int => "새 메이저 버전 · 쓰던 버전은 그대로 쓸 수 있음 · 이 버전은 기존 이용자 할인 가격으로 업그레이드",
        "updatesExpired" => "이 버전은 업데이트 기간 뒤에 나온 버전 · 쓰던 버전은 그대로 쓸 수 있음 · 이 버전을 쓰려면 업데이트 연장",
        "expired" => "기간이 끝나 화면에 워터마크가 붙습니다. 갱신하면 새 라이선스 키가 발급되어 1년 더 쓸 수 있습니다.",
        "needsActivation" => "인터넷에 연결된 상태에서 한 번 활성화하면 워터마크가 사라짐 · 그 뒤로는 인터넷 없이 동작",
        "revoked" => "support@vendor.example 으로 문의",
        _ => null,
    };

    private int DaysLeft(LicenseState state)
    {
        // Counting from the later of the clock and the engine's JudgedAt keeps a clock set back
        // from adding days; with TrialEnds at 200000 and now at 100000, 100000 / 86400 ≈ 1.16
        // rounds up to 2, and a past end gives 0.
        var seconds = state.TrialEnds.GetValueOrDefault() - Math.Max(this.clock().ToUnixTimeSeconds(), state.JudgedAt ?? 0);
        return (int)Math.Max(0, Math.Ceiling(seconds / 86400.0));
    }

    private static string Day(long seconds)
        => DateTimeOffset.FromUnixTimeSeconds(seconds).ToOffset(TimeSpan.FromHours(9)) is var day ? $"{day.Year}년 {day.Month}월 {day.Day}일" : "";
}

public sealed class LicenseException : Exception
{
    public LicenseException(string message) : base(message) { }
}
