/*
 * Stores one Google account as a JSON record under a fixed credential target and reads it back,
 * treating a missing or malformed record as no account.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenneza.Backup;
using Fenneza.Diagnostics;

namespace Fenneza;

/// <summary>구글 계정을 자격 증명 관리자(<see cref="CredentialStore"/>)에 담는다.</summary>
internal sealed class GoogleVault : IGoogleVault
{
    private const string Target = "Fenneza/google-drive-backup";

    public GoogleAccount? Load()
    {
        try
        {
            // A missing record becomes an empty string, which fails to parse and ends in the
            // JsonException catch, returning null.
            JsonNode? root = JsonNode.Parse(CredentialStore.Read(Target) ?? "");
            string? refresh = root?["refreshToken"]?.GetValue<string>();
            string? client = root?["clientID"]?.GetValue<string>();
            // Refresh token and client ID are required; the secret and email may be absent.
            return string.IsNullOrEmpty(refresh) || string.IsNullOrEmpty(client)
                ? null
                : new(refresh, client, root?["clientSecret"]?.GetValue<string>(), root?["email"]?.GetValue<string>());
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return null; }
    }

    public void Save(GoogleAccount? account)
    {
        string? text = account is null ? null : new JsonObject
        {
            ["refreshToken"] = account.RefreshToken, ["clientID"] = account.ClientId,
            ["clientSecret"] = account.ClientSecret, ["email"] = account.Email,
        }.ToJsonString(null);
        // Saving null passes null text to the store; a failed write is only logged, not thrown.
        if (!CredentialStore.Write(Target, text)) AppLog.Note("backup", "구글 계정을 자격 증명 관리자에 저장하지 못함");
    }
}
