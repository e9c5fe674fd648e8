using System.Diagnostics;
using Fenneza.Backup;

namespace Fenneza;

/// <summary>
/// 구글 드라이브 백업의 앞쪽 —— 연결한 계정(<see cref="GoogleVault"/>), 쓰는 클라이언트, 설정에 담는 계획을 들고,
/// 백업을 돌리는 <see cref="BackupService"/>에 드라이브를 건넵니다. 백업 창·복원 창·메인 창이 함께 씁니다.
/// </summary>
internal sealed class GoogleBackup
{
    /// <summary>배포판에 넣는 OAuth 클라이언트. 비어 있으면 사용자가 직접 만든 클라이언트를 넣어야 합니다.</summary>
    private const string BuiltInId = "";
    private const string SecretTarget = "Fenneza/google-client-secret";

    private readonly WindowsSettings settings;
    private readonly IGoogleVault vault = new GoogleVault();
    private readonly HttpClient http = new();
    private GoogleAccount? account;
    private DriveClient? drive;
    private GoogleTokens? tokens;

    public GoogleBackup(WindowsSettings settings)
    {
        this.settings = settings;
        Service = new BackupService(BackupRoots.Of(AppPaths.Root, AppPaths.Songs, AppPaths.Support), () => drive) { Plan = Plan };
        Use(vault.Load());
        Service.Changed += KeepRotated;
    }

    public BackupService Service { get; }
    public BackupPlan Plan => settings.BackupPlan ?? new BackupPlan();
    public bool Connected => account is not null;
    public string? Email => account?.Email;

    public string CustomClientId => settings.GoogleClientId ?? "";
    public string CustomClientSecret => CredentialStore.Read(SecretTarget) ?? "";

    public static GoogleClient? BuiltIn() => BuiltInId.Length > 0 ? new GoogleClient(BuiltInId, null) : null;

    /// <summary>직접 넣은 클라이언트가 있으면 그것, 없으면 배포판의 것.</summary>
    public GoogleClient? Client() => CustomClientId.Length > 0
        ? new GoogleClient(CustomClientId, CustomClientSecret.Length > 0 ? CustomClientSecret : null)
        : BuiltIn();

    /// <summary>드라이브 웹에서 본 백업 폴더.</summary>
    public Uri? FolderAddress => Connected && Service.RootFolderId is { } id
        ? new Uri("https://drive.google.com/drive/folders/" + Uri.EscapeDataString(id)) : null;

    public event Action<string>? Reported;
    public void Report(string said) => Reported?.Invoke(said);

    public void SavePlan(BackupPlan plan)
    {
        settings.BackupPlan = plan;
        settings.Save();
        Service.Plan = plan;
    }

    public void SetCustomClient(string id, string secret)
    {
        settings.GoogleClientId = id.Trim() is { Length: > 0 } trimmed ? trimmed : null;
        settings.Save();
        CredentialStore.Write(SecretTarget, secret.Trim());
    }

    /// <summary>브라우저로 로그인해 계정을 담습니다. 문제가 있으면 그 말을, 없으면 null.</summary>
    public async Task<string?> SignIn(CancellationToken cancel)
    {
        if (Client() is not { } client) return "쓸 구글 클라이언트가 없습니다.";
        try
        {
            var signedIn = await GoogleAuth.SignIn(client, http,
                uri => Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true }), null, cancel);
            vault.Save(signedIn);
            Use(signedIn);
            return null;
        }
        catch (GoogleAuthException e) { return e.Message; }
        catch (OperationCanceledException) { return "로그인이 취소되었습니다."; }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        { return "브라우저를 열지 못했습니다: " + e.Message; }
    }

    /// <summary>계정 연결을 풉니다. 드라이브의 백업은 그대로 남고, 그 드라이브의 폴더·파일 ID를 적은 매니페스트는 지웁니다 ——
    /// 다른 계정이나 클라이언트로 다시 이으면 옛 ID가 404로 막으니 처음부터 새로 올립니다.</summary>
    public async Task SignOut()
    {
        vault.Save(null);
        Use(null);
        Service.StopNow();
        await Service.Current;   // 돌던 백업이 끝에 매니페스트를 다시 쓰니, 멈춘 뒤에 지웁니다
        File.Delete(Service.ManifestPath);
        Service.ReadManifest();
    }

    public async Task<string?> StorageText()
    {
        if (drive is not { } client) return null;
        try
        {
            var storage = await client.Storage();
            return storage.Limit is { } limit
                ? $"드라이브 {Sizes.Bytes(storage.Used)} / {Sizes.Bytes(limit)} 사용"
                : $"드라이브 {Sizes.Bytes(storage.Used)} 사용";
        }
        catch (Exception e) when (e is DriveException or GoogleAuthException) { return "드라이브 용량을 읽지 못했습니다: " + e.Message; }
    }

    private void Use(GoogleAccount? signedIn)
    {
        account = signedIn;
        tokens = signedIn is null ? null : new GoogleTokens(signedIn, http);
        drive = tokens is null ? null : new DriveClient(tokens, http);
    }

    /// <summary>구글이 갱신 토큰을 갈아 주었으면 보관함에도 새 것을 둡니다 —— 다음 실행이 옛 토큰으로 막히지 않게.</summary>
    private void KeepRotated()
    {
        if (tokens?.Account is { } now && account is not null && now != account) { account = now; vault.Save(now); }
    }
}
