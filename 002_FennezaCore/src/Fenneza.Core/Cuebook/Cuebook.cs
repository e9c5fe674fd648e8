using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Fenneza.Accounts;
using Fenneza.Playlists;

namespace Fenneza.Cuebook;

/// <summary>The church a feed or a file comes from.</summary>
public sealed record CuebookChurch(string Id, string Name);

/// <summary>The song an item of the order names.</summary>
public sealed record CuebookSong(string Id, string Title);

/// <summary>One item of a service's order.</summary>
public sealed record CuebookItem(int Position, string Kind, string? Title, CuebookSong? Song);

/// <summary>One upcoming service and its order.</summary>
public sealed record CuebookService(string Id, string Name, DateTimeOffset StartsAt, List<CuebookItem>? Items);

/// <summary>What the server sends and what a .cuebook file holds: the church and its services.</summary>
public sealed record CuebookFeed(CuebookChurch Church, List<CuebookService> Services);

/// <summary>A feed or a file that can't be had or read, said so the operator can act on it.</summary>
public sealed class CuebookException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>Reads services from the Cuebook server or from a file it sent.</summary>
public static class CuebookClient
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The address to use: the one set, else Cuebook's own.</summary>
    public static string? Resolved(string? server) =>
        string.IsNullOrWhiteSpace(server) ? DovetailAccount.Cuebook.AbsoluteUri : server.Trim();

    /// <summary>https anywhere; plain http only inside the church's own network.</summary>
    public static bool IsAllowed(Uri url)
    {
        if (url.Scheme == Uri.UriSchemeHttps) return true;
        if (url.Scheme != Uri.UriSchemeHttp) return false;
        if (url.IsLoopback || url.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)) return true;
        if (!IPAddress.TryParse(url.Host.Trim('[', ']'), out var address)) return false;
        if (address.IsIPv6LinkLocal || address.IsIPv6UniqueLocal) return true;
        var b = address.GetAddressBytes();
        return b.Length == 4 && (b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                                 || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254));
    }

    /// <summary>The services of a .cuebook file or of the server's answer.</summary>
    public static CuebookFeed Decode(string json)
    {
        var feed = JsonSerializer.Deserialize<CuebookFeed>(json, Json);
        if (feed?.Services is null) throw new CuebookException("예배 순서가 들어 있지 않습니다");
        return feed with { Church = feed.Church ?? new CuebookChurch("", "") };
    }

    /// <summary>The upcoming services, by a connection code, or by the account's token for a team.</summary>
    public static async Task<CuebookFeed> Fetch(HttpClient http, string? server, string? token,
        CancellationToken cancel = default, string? team = null)
    {
        if (string.IsNullOrEmpty(token)) throw new CuebookException("연결되어 있지 않습니다 — 연결 설정에서 다시 연결해 주십시오");
        var address = Resolved(server)!;
        if (!address.EndsWith('/')) address += "/";
        if (!Uri.TryCreate(address, UriKind.Absolute, out var root) || !IsAllowed(root))
            throw new CuebookException("서버 주소가 올바르지 않습니다");
        var path = team is null ? "api/services" : $"api/teams/{Uri.EscapeDataString(team)}/services";
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(root, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        try
        {
            using var response = await http.SendAsync(request, cancel);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new CuebookException("연결 코드가 맞지 않습니다 — Cuebook에서 새 코드를 받아 주십시오");
            if (!response.IsSuccessStatusCode)
                throw new CuebookException($"Cuebook 서버가 예배 순서를 주지 않았습니다 ({(int)response.StatusCode})");
            return Decode(await response.Content.ReadAsStringAsync(cancel));
        }
        catch (HttpRequestException e) { throw new CuebookException("Cuebook 서버에 연결하지 못했습니다 — " + e.Message, e); }
        catch (JsonException e) { throw new CuebookException("Cuebook 서버의 답을 읽지 못했습니다", e); }
        catch (TaskCanceledException e) when (!cancel.IsCancellationRequested)
        { throw new CuebookException("Cuebook 서버가 답하지 않습니다", e); }
    }
}

/// <summary>A service's order as a playlist of the library's songs.</summary>
public static class CuebookImport
{
    /// <summary>The playlist's name and items, and the song titles that have no file yet.</summary>
    public sealed record Result(string Name, List<PlaylistItem> Items, IReadOnlyCollection<string> Missing);

    /// <summary>
    /// Each song of the order, matched to a library song by name; one that has none is still an item, pointing
    /// where a song of that name would be filed, so that making it links it.
    /// </summary>
    public static Result Make(CuebookService service, List<(string Name, string Path)> library, string songsFolder)
    {
        var byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, path) in library) byName.TryAdd(Key(name), path);
        var items = new List<PlaylistItem>();
        var missing = new List<string>();
        foreach (var item in (service.Items ?? []).OrderBy(i => i.Position))
        {
            if (item.Kind != "song") continue;
            var title = (item.Song?.Title is { Length: > 0 } named ? named : item.Title ?? "").Trim();
            if (title.Length == 0) continue;
            if (!byName.TryGetValue(Key(title), out var path))
            {
                missing.Add(title);
                path = Path.Combine(songsFolder, FileName(title) + ".fenneza");
            }
            items.Add(new PlaylistItem { Kind = "song", Path = path, Title = title });
        }
        var day = service.StartsAt.ToLocalTime();
        return new Result($"{day.Month}월 {day.Day}일 {service.Name}".Trim(), items, missing);
    }

    static string Key(string name) => string.Join(' ', name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    static string FileName(string title)
    {
        var bad = Path.GetInvalidFileNameChars().Concat("/\\:*?\"<>|").ToHashSet();
        return new string(title.Select(c => bad.Contains(c) ? '-' : c).ToArray());
    }
}
