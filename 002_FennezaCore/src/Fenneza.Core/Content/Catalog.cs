/*
 * Reads a remote JSON catalog of videos, groups its items into shelves by category with a date
 * mark, and downloads single items into a temporary folder. Parse or Load builds the catalog, and
 * Shelves ranks shelves through Mark for a given date such as SeoulToday. Download runs Fetch,
 * which names the file through FileName and LocalName. The static Stall value is shared by every
 * download and serves both as the idle timer and in the timeout message.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace Fenneza.Media;

/// <summary>
/// 사이트에 걸린 라이브러리 하나. 분류 줄이 먼저, 그 안에 영상이 온다. 기간을 적지 않으면
/// 언제든 보인다.
/// </summary>
public sealed class ContentCatalog
{
    /// <summary>
    /// Rebuilt on each read, so a change to the environment variable takes effect on the next use;
    /// an unset variable falls back to the fixed default.
    /// </summary>
    public static Uri Live => new(Environment.GetEnvironmentVariable("FENNEZA_CONTENT_URL")
                                  ?? "https://content.example/");

    /// <summary>
    /// This is the longest wait between two received chunks, not for the whole download, so a slow
    /// but steady transfer never hits it.
    /// </summary>
    public static TimeSpan Stall { get; set; } = TimeSpan.FromSeconds(30);

    [JsonPropertyName("version")] public int Version { get; init; }
    [JsonPropertyName("items")] public List<Item> Items { get; init; } = new();

    /// <summary>
    /// 한 이름이 둘이면 줄이 둘 생긴다.
    /// </summary>
    [JsonPropertyName("categories")] public List<Category>? Categories { get; init; }

    /// <summary>
    /// A JSON body of just null deserializes to null and is turned into a JsonException, so callers
    /// never get a null catalog.
    /// </summary>
    public static ContentCatalog Parse(string json) =>
        JsonSerializer.Deserialize<ContentCatalog>(json) ?? throw new JsonException("빈 목록");

    /// <summary>
    /// 보여 줄 줄. 기간에 든 줄이 앞에 서고 평소에 보일 줄이 그 뒤, 영상이 하나도 없는 줄은 치운다.
    /// </summary>
    public IReadOnlyList<Shelf> Shelves(DateOnly today)
    {
        // Declared categories keep their listed order, and categories found only on items are
        // appended in order of first appearance, so every item lands on some shelf.
        var names = (Categories ?? new()).Select(c => c.Name).ToList();
        foreach (var i in Items.Where(i => !names.Contains(i.Category))) names.Add(i.Category);

        // A declared category with no items yields an empty shelf, and that shelf is dropped here.
        var shelves = names
            .Select(name => new Shelf(name,
                Mark(Categories?.FirstOrDefault(c => c.Name == name)?.Periods ?? new(), today),
                Items.Where(i => i.Category == name).ToList()))
            .Where(s => s.Items.Count > 0)
            .ToList();

        static int Rank(Shelf s) => s.Mark switch { "지금" => 0, "곧" => 1, _ => 2 };
        // OrderBy is stable, so within each rank the shelves keep the order built above.
        return shelves.OrderBy(Rank).ToList();
    }

    /// <summary>
    /// 지금이면 "지금", 3주 안이면 "곧", 그 밖엔 붙이지 않는다.
    /// </summary>
    public static string? Mark(IEnumerable<List<string>> periods, DateOnly today)
    {
        var soon = false;
        // Entries without exactly two strings, or with a date that does not parse as
        // year-month-day, are skipped instead of failing the whole category.
        foreach (var p in periods.Where(p => p.Count == 2))
        {
            if (!DateOnly.TryParseExact(p[0], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                        DateTimeStyles.None, out var from)) continue;
            if (!DateOnly.TryParseExact(p[1], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                        DateTimeStyles.None, out var to)) continue;
            // Both ends are inclusive, and a current period wins at once over any later one.
            if (today >= from && today <= to) return "지금";
            var days = from.DayNumber - today.DayNumber;
            // Only starts 1 to 21 days ahead count: a start 21 days out marks soon, while one 22
            // days out or one already over leaves no mark.
            if (days is > 0 and <= 21) soon = true;
        }
        return soon ? "곧" : null;
    }

    /// <summary>서버도 서울 날짜로 읽는다.</summary>
    public static DateOnly SeoulToday()
    {
        // Windows and other systems use different time zone ids for the same zone.
        var zone = TimeZoneInfo.FindSystemTimeZoneById(OperatingSystem.IsWindows()
                       ? "Korea Standard Time" : "Asia/Seoul");
        return DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone).DateTime);
    }

    /// <summary>
    /// 받은 파일도 차곡에서는 이 이름으로 보인다.
    /// </summary>
    public static string FileName(Item item) =>
        "Fenneza · " + item.Title.Replace(" · ", " ") + ".mp4";

    public sealed record Item(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("title")] string Title,
        [property: JsonPropertyName("category")] string Category,
        [property: JsonPropertyName("file")] string File,
        [property: JsonPropertyName("poster")] string Poster,
        [property: JsonPropertyName("bytes")] long Bytes,
        [property: JsonPropertyName("duration")] double Duration);

    public sealed record Category(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("periods")] List<List<string>> Periods);

    public sealed record Shelf(string Name, string? Mark, IReadOnlyList<Item> Items);

    public static Task<ContentCatalog> Load(HttpClient http, Uri site,
                                            CancellationToken cancel = default) =>
        Task.Run(async () =>
        {
            // The 15-second limit is linked with the caller's token, so either one cancels the
            // request.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            // The relative name resolves against site by standard Uri rules, so site needs a
            // trailing slash for catalog.json to sit inside its path.
            return Parse(await http.GetStringAsync(new Uri(site, "catalog.json"), timeout.Token)
                                   .ConfigureAwait(false));
        }, cancel);

    /// <summary>
    /// Runs Fetch on the thread pool, and the returned path lies in a new subfolder of temporary
    /// that is left for the caller to remove.
    /// </summary>
    public static Task<string> Download(HttpClient http, Uri site, Item item,
                                        string temporary, IProgress<double>? progress = null,
                                        CancellationToken cancel = default, string? token = null) =>
        Task.Run(() => Fetch(http, site, item, temporary, progress, token, cancel), cancel);

    private static async Task<string> Fetch(HttpClient http, Uri site, Item item,
                                            string temporary, IProgress<double>? progress,
                                            string? token, CancellationToken cancel)
    {
        // 임시 폴더는 끝나면 통째로 지우니 받은 이름에서 파일 이름에 못 쓰는 글자만 바꿔 둔다.
        var folder = Path.Combine(temporary, Guid.NewGuid().ToString("N"));
        // Each download gets its own folder named by a fresh Guid, so two items with the same
        // title never collide.
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, LocalName(FileName(item)));
        using var quiet = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The idle timer is armed before the request, so slow response headers also count against
        // Stall.
        quiet.CancelAfter(Stall);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(site, item.File));
            if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var reply = await http.SendAsync(request,
                                                   HttpCompletionOption.ResponseHeadersRead,
                                                   quiet.Token).ConfigureAwait(false);
            // A failure status throws here, and the catch below removes the empty folder.
            reply.EnsureSuccessStatusCode();
            // Falls back to the catalog's size when the server sends no length; with neither, no
            // progress is reported.
            var total = reply.Content.Headers.ContentLength ?? item.Bytes;
            await using (var from = await reply.Content.ReadAsStreamAsync(quiet.Token).ConfigureAwait(false))
            await using (var to = File.Create(path))
            {
                var buffer = new byte[64 * 1024];
                long got = 0;
                int read;
                while ((read = await from.ReadAsync(buffer, quiet.Token).ConfigureAwait(false)) > 0)
                {
                    // Each chunk restarts the timer, which makes Stall a limit on idle time.
                    quiet.CancelAfter(Stall);
                    await to.WriteAsync(buffer.AsMemory(0, read), quiet.Token).ConfigureAwait(false);
                    got += read;
                    // Clamped because the real body can be larger than the announced size.
                    if (total > 0) progress?.Report(Math.Min(1.0, (double)got / total));
                }
            }
            return path;
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // A cancellation the caller did not ask for means the idle timer fired, so it is
            // reported as a timeout after the folder is cleared; IO errors during cleanup are
            // ignored so the timeout still surfaces.
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
            throw new TimeoutException($"{Stall.TotalSeconds:0}초 동안 받은 것이 없음");
        }
        catch
        {
            // Any other failure, including cancellation by the caller, also clears the folder and
            // rethrows the original exception.
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
            throw;
        }
    }

    private static string LocalName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = name.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            // Both slashes are checked directly because the invalid set differs by platform; a
            // slash in a title becomes an underscore, which keeps the file inside folder.
            if (chars[i] == '/' || chars[i] == '\\' || Array.IndexOf(invalid, chars[i]) >= 0) chars[i] = '_';
        }
        return new string(chars);
    }
}
