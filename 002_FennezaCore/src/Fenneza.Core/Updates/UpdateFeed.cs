/*
 * Finds, downloads and checks installer updates. Check fetches the feed and picks one release with
 * Best. Download refuses unsigned or implausible releases and streams the installer to disk under
 * a stall timeout. It keeps the file only when the SHA-256 matches the feed and the engine accepts
 * the signature. Failed or partial downloads are deleted, and Sweep removes leftover installers.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Fenneza.Updates;

public static class UpdateFeed
{
    /// 현재 판보다 높고 모양이 맞는 판 가운데 가장 높은 판. major가 있으면 그 주 판까지, 없으면 until 날짜까지 나온 판만 본다.
    public static Release? Best(IEnumerable<Release> releases, string current, long? until, int? major = null)
    {
        Release? best = null;
        foreach (Release release in releases)
        {
            // Only releases strictly newer than current count, by the part-by-part numeric
            // comparison in Compare.
            if (!Plausible(release) || Compare(release.Version, current) <= 0) continue;
            // When major is given, until is ignored and releases whose first number is unparsable
            // or above major are skipped. With neither given, every newer plausible release
            // qualifies.
            if (major is { } boundary)
            {
                if (MajorOf(release.Version) is not { } declared || declared > boundary) continue;
            }
            else if (until is { } paid)
            {
                if (Day(release.FeatureDate) is not { } shipped || shipped > paid) continue;
            }
            // Ties keep the first release seen. For current 1.4 and releases 1.5, 1.10 and 2.0
            // with major 1, the result is 1.10.
            if (best is null || Compare(release.Version, best.Version) > 0) best = release;
        }
        return best;
    }

    /// 버전은 숫자 2~4마디, 주소는 절대 https 주소여야 한다.
    public static bool Plausible(Release release) =>
        Regex.IsMatch(release.Version, @"\A\d{1,5}(\.\d{1,5}){1,3}\z")
        && Uri.TryCreate(release.Url, UriKind.Absolute, out Uri? address)
        && address.Scheme == Uri.UriSchemeHttps;

    /// 받아 둔 설치 파일을 치운다. keep으로 준 파일은 남긴다.
    public static void Sweep(string folder, string? keep = null)
    {
        try
        {
            // keep protects a file only when it equals the enumerated full path, ignoring case. A
            // missing folder is swallowed like any other I/O error.
            foreach (string stray in Directory.EnumerateFiles(folder, "FennezaSetup-*.exe"))
            {
                if (!string.Equals(stray, keep, StringComparison.OrdinalIgnoreCase)) Remove(stray);
            }
        }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException) { }
    }

    public static readonly Uri Live = new("https://updates.supplier.example/windows.json");

    /// 10초 안에 피드를 받는다. 닿지 않으면 null.
    public static async Task<IReadOnlyList<Release>?> Fetch(HttpClient http, CancellationToken cancel = default)
    {
        try
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // The linked source ends the request at 10 seconds or when the caller cancels,
            // whichever comes first; both cases surface as null, not an exception.
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            JsonSerializerOptions options = new(JsonSerializerDefaults.Web);
            Feed? feed = await Task.Run(
                () => http.GetFromJsonAsync<Feed>(Live, options, timeout.Token),
                timeout.Token);
            return feed?.Releases;
        }
        catch (Exception problem) when (problem is HttpRequestException or TaskCanceledException
            or OperationCanceledException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// 피드를 받아 알릴 판을 고른다 — 닿지 않으면 null.
    public static async Task<Release?> Check(HttpClient http, string current, long? until,
        CancellationToken cancel = default) =>
        await Fetch(http, cancel) is { } list ? Best(list, current, until) : null;

    /// 받는 동안 30초 동안 들어온 바이트가 없으면 멈춘 것이다.
    static readonly TimeSpan Stall = TimeSpan.FromSeconds(30);

    /// 내려받는다 — 진행률은 받는 대로 알린다. 서명이 없으면 받지 않고, 받은 뒤 SHA-256과 서명을 대조한다.
    public static async Task<string> Download(HttpClient http, Release release, string folder,
        IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        if (string.IsNullOrWhiteSpace(release.Signature))
        {
            throw new InvalidDataException("서명 없는 설치 파일이라 받지 않음 — support@supplier.example 문의");
        }
        if (!Plausible(release))
        {
            throw new InvalidDataException("업데이트 정보가 올바르지 않아 받지 않습니다.");
        }
        Directory.CreateDirectory(folder);
        string thePath = Path.Combine(folder, "FennezaSetup-" + release.Version + ".exe");
        // 처음 연결을 기다리는 동안과 받는 동안 모두 같은 30초 규칙으로 잰다.
        using CancellationTokenSource stalled = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        stalled.CancelAfter(Stall);
        try
        {
            using HttpResponseMessage response = await Task.Run(
                () => http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead,
                    stalled.Token), stalled.Token);
            response.EnsureSuccessStatusCode();
            await using (Stream source = await response.Content.ReadAsStreamAsync(stalled.Token))
            await using (FileStream file = File.Create(thePath))
            {
                byte[] buffer = new byte[64 * 1024];
                long done = 0;
                for (int read; (read = await source.ReadAsync(buffer, stalled.Token)) > 0;)
                {
                    // Each chunk restarts the window, so only a 30-second gap between chunks stops
                    // a slow but moving download.
                    stalled.CancelAfter(Stall); // 바이트가 들어오면 새로 잰다
                    await file.WriteAsync(buffer.AsMemory(0, read), stalled.Token);
                    done += read;
                    // Progress is the fraction of release.Size received, so 640 of 1000 bytes
                    // gives 0.64; without a positive size it stays 0.
                    progress?.Report(release.Size > 0 ? (double)done / release.Size : 0);
                }
            }
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            Remove(thePath); // 부분 파일을 남기지 않는다
            throw new TimeoutException("설치 파일이 30초 동안 오지 않아 멈춤 — 인터넷 연결 확인 뒤 다시 받기");
        }
        catch
        {
            // Any other failure, including cancellation by the caller, also deletes the partial
            // file and rethrows it unchanged.
            Remove(thePath);
            throw;
        }

        // The using blocks above have already closed the file, so it can be reopened for hashing;
        // this stage heeds only the caller's token, not the stall window.
        string? failed = await Task.Run(async () =>
        {
            await using (FileStream written = File.OpenRead(thePath))
            {
                // ToHexString yields uppercase hex, and the ignore-case comparison lets a
                // lowercase hash in the feed match.
                if (!Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(written, cancel))
                        .Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    return "받은 설치 파일이 배포한 것과 다름 — 다시 받기";
                }
            }
            // The signature is checked only after the hash matches, and whichever check fails
            // first supplies the message.
            return Verify(thePath, release.Signature);
        }, cancel);
        if (failed is not null)
        {
            Remove(thePath);
            throw new InvalidDataException(failed);
        }
        return thePath;
    }

    /// 서명 대조는 엔진이 한다 — 맞으면 null, 틀리면 까닭.
    public static string? Verify(string path, string signature) =>
        Engine.Native.UpdateVerify(path, signature) != 0
            ? Engine.Native.LastError() ?? "받은 설치 파일의 서명이 맞지 않음" : null;

    static void Remove(string path)
    {
        try { File.Delete(path); }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Parses the digits before the first dot. NumberStyles.None rejects signs and spaces, so
    /// "10.2" gives 10, while "v1.2" and null give null.
    /// </summary>
    public static int? MajorOf(string? version) =>
        int.TryParse(version?.Split('.')[0], NumberStyles.None, CultureInfo.InvariantCulture, out int major)
            ? major : null;

    /// 마디별로 숫자로 견준다. 없는 마디와 숫자가 아닌 마디는 0으로 본다.
    public static int Compare(string a, string b)
    {
        string[] left = a.Split('.');
        string[] right = b.Split('.');
        for (int at = 0; at < Math.Max(left.Length, right.Length); at++)
        {
            // With missing parts read as zero, "1.2" equals "1.2.0", and "1.10" beats "1.9"
            // because 10 > 9.
            int first = at < left.Length && int.TryParse(left[at], out int x) ? x : 0;
            int second = at < right.Length && int.TryParse(right[at], out int y) ? y : 0;
            if (first != second) return first.CompareTo(second);
        }
        return 0;
    }

    /// "yyyy-MM-dd"를 그날 0시(UTC+9)의 유닉스 초로.
    public static long? Day(string? text) =>
        DateOnly.TryParseExact(text?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None,
            out DateOnly day)
            ? new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), TimeSpan.FromHours(9)).ToUnixTimeSeconds()
            : null;
}
