using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenneza.Backup;

/// <summary>Loads and saves the account a backup is kept under.</summary>
public interface IGoogleVault
{
    GoogleAccount? Load();
    void Save(GoogleAccount? account);
}

/// <summary>구글에 연결된 계정 —— 갱신 토큰과 그 토큰을 받은 클라이언트, 보여 줄 이메일.</summary>
public sealed record GoogleAccount(string RefreshToken, string ClientId, string? ClientSecret, string? Email);

/// <summary>구글 로그인에 쓰는 OAuth 클라이언트(설치형 앱은 비밀이 없을 수 있다).</summary>
public sealed record GoogleClient(string Id, string? Secret);

/// <summary>로그인·토큰·사용자 정보와 드라이브 API의 주소.</summary>
public sealed record GoogleEndpoints(Uri Authorize, Uri Token, Uri UserInfo, Uri Drive, Uri Upload)
{
    /// <summary>
    /// Drive and Upload end in a slash because DriveClient resolves relative paths against them.
    /// Without the slash, "files" would replace "v3" instead of following it.
    /// </summary>
    public static GoogleEndpoints Google { get; } = new(
        new("https://accounts.google.com/o/oauth2/v2/auth"),
        new("https://oauth2.googleapis.com/token"),
        new("https://openidconnect.googleapis.com/v1/userinfo"),
        new("https://www.googleapis.com/drive/v3/"),
        new("https://www.googleapis.com/upload/drive/v3/"));
}

public sealed class GoogleAuthException : Exception
{
    public GoogleAuthException(string message) : base(message) { }
    public GoogleAuthException(string message, Exception inner) : base(message, inner) { }
}
