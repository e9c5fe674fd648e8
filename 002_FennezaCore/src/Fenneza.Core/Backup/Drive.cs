/*
 * Talks to the Google Drive v3 REST API to find or create folders, upload files through resumable
 * sessions, list folders page by page, delete, download with verification, and read the storage
 * quota. Every call goes through Send, which gets a bearer token, builds the request from a
 * factory and turns transport failures and non-success statuses into DriveException, with Passing
 * set for failures worth repeating later. Json builds on Send to read and parse response bodies.
 * List recurses through Listing to build slash-joined paths, and Upload streams the file through
 * Sending, which reports progress.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using static System.StringComparison;

namespace Fenneza.Backup;

/// <summary>
/// Path is the caller's prefix joined to Name; Size is 0 when the response has no usable size;
/// Modified and Md5 stay null when Drive omits them.
/// </summary>
public sealed record DriveEntry(
    String Id, String Name, String Path, Int64 Size,
    DateTimeOffset? Modified = null, String? Md5 = null);
/// <summary>
/// Used falls back to 0 when usage is missing; Limit is null when the quota has no limit.
/// </summary>
public sealed record DriveStorage(Int64 Used, Int64? Limit);

/// <summary>
/// 구글 드라이브 v3 REST —— 폴더 찾기·만들기, 올리기(바꿔 올리기 포함), 목록, 지우기, 받기, 용량.
/// 주소는 <see cref="GoogleEndpoints"/>에서, 권한은 <see cref="GoogleTokens"/>에서 받는다.
/// HTTP 실패는 <see cref="DriveException"/>이며, 잠시 뒤 되풀이할 만한 것은 <see cref="DriveException.Passing"/>.
/// </summary>
public sealed class DriveClient(GoogleTokens tokens, HttpClient http, GoogleEndpoints? endpoints = null)
{
    /// <summary>
    /// Used both to find folders by type and to flag listed entries as folders.
    /// </summary>
    private const String FolderType = "application/vnd.google-apps.folder";
    /// <summary>
    /// The per-file fields each listing page asks for; Listing reads every one of them.
    /// </summary>
    private const String EntryFields = "id,name,size,modifiedTime,md5Checksum,mimeType";
    private readonly GoogleEndpoints at = endpoints ?? GoogleEndpoints.Google;

    /// <summary>부모 폴더(null이면 내 드라이브) 아래의 같은 이름 폴더 ID. 없으면 만든다.</summary>
    public async Task<String> Folder(String name, String? parentId, CancellationToken cancel = default)
    {
        // Matches only non-trashed folders with exactly this name directly under the parent, with
        // "root" standing in for a null parent. Quote turns a name like it's into it\'s so the
        // apostrophe cannot end the literal.
        var q = $"name='{Quote(name)}' and mimeType='{FolderType}' and '{Quote(parentId ?? "root")}' in parents and trashed=false";
        var found = await Json(() => new(HttpMethod.Get, Address(at.Drive, "files", ("q", q), ("fields", "files(id,name)"), ("spaces", "drive"))), cancel).ConfigureAwait(false);
        // If several folders share the name, the first one Drive returns wins; an empty or missing
        // files array falls through to creating the folder.
        if ((found["files"] as JsonArray)?.FirstOrDefault()?["id"]?.GetValue<String>() is { } id) return id;
        var folder = new JsonObject { ["name"] = name, ["mimeType"] = FolderType };
        // With no parents field, Drive puts the new folder at the top of My Drive.
        if (parentId != null) folder["parents"] = new JsonArray(parentId);
        var made = await Json(() => new(HttpMethod.Post, Address(at.Drive, "files", ("fields", "id"))) { Content = JsonContent.Create(folder) }, cancel).ConfigureAwait(false);
        return made["id"]!.GetValue<String>();
    }

    /// <summary>파일 하나를 올린다. <paramref name="replaces"/>가 있으면 그 파일의 내용을 바꾼다. 보낸 바이트를 <paramref name="sent"/>로 알린다. 드라이브 파일 ID를 돌려준다.</summary>
    public async Task<String> Upload(String path, String name, String parentId, String? replaces, Action<long>? sent, CancellationToken cancel = default)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("올릴 파일이 없습니다", path);
        // Sends the local file's last write time in UTC with milliseconds, so the Drive copy
        // carries the same modified time.
        var meta = new JsonObject { ["name"] = name, ["modifiedTime"] = info.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture) };
        // Only a new file gets a parent; the replacing request sends no parents.
        if (replaces == null) meta["parents"] = new JsonArray(parentId);
        Uri session;
        // Only the headers of this first response are used. A reply without a Location header
        // throws a retryable error carrying its status code.
        using (var start = await Send(() =>
        {
            // POST to files creates a file, and PATCH to files/{id} replaces an existing one;
            // uploadType=resumable makes Drive answer with a session address instead of taking the
            // bytes here.
            var ask = new HttpRequestMessage(replaces == null ? HttpMethod.Post : HttpMethod.Patch,
                Address(at.Upload, replaces == null ? "files" : "files/" + Uri.EscapeDataString(replaces), ("uploadType", "resumable"), ("fields", "id")))
            { Content = JsonContent.Create(meta) };
            ask.Headers.Add("X-Upload-Content-Length", info.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return ask;
        }, cancel).ConfigureAwait(false))
            session = start.Headers.Location ?? throw new DriveException("드라이브가 올리기 주소를 주지 않았습니다", (int)start.StatusCode, true, null);
        // The file's bytes go to the session address in one PUT, and Sending reports the running
        // total as it writes.
        var done = await Json(() => new(HttpMethod.Put, session) { Content = new Sending(path, sent) }, cancel).ConfigureAwait(false);
        // If the reply has no id, a replace falls back to the id it replaced; a new upload without
        // an id throws a non-retryable error.
        return done["id"]?.GetValue<String>() ?? replaces ?? throw new DriveException("드라이브가 파일 ID를 주지 않았습니다");
    }

    /// <summary>폴더 바로 아래의 항목(폴더 포함). <see cref="DriveEntry.Path"/>는 이름.</summary>
    public async Task<IEnumerable<DriveEntry>> Children(String folderId, CancellationToken cancel = default)
        => (await Listing(folderId, "", cancel).ConfigureAwait(false)).Select(e => e.Entry);

    /// <summary>폴더 아래의 모든 파일. <see cref="DriveEntry.Path"/>는 <paramref name="prefix"/>에 이어 붙인 폴더 경로.</summary>
    public async Task<IEnumerable<DriveEntry>> List(String rootId, String prefix, CancellationToken cancel = default)
    {
        // Walks depth first and returns files only, never folders. With prefix "b/", a folder
        // named docs holding a.txt gives the path "b/docs/a.txt". Subfolders are listed one after
        // another, each with at least one request.
        var files = new List<DriveEntry>();
        foreach (var (entry, folder) in await Listing(rootId, prefix, cancel).ConfigureAwait(false))
            if (folder) files.AddRange(await List(entry.Id, entry.Path + "/", cancel).ConfigureAwait(false));
            else files.Add(entry);
        return files;
    }

    public async Task Delete(String id, CancellationToken cancel = default)
    {
        // The response is disposed at once; failing statuses have already thrown inside Send.
        using var _ = await Send(() => new(HttpMethod.Delete, Address(at.Drive, "files/" + Uri.EscapeDataString(id))), cancel).ConfigureAwait(false);
    }

    /// <summary>파일을 곁에 받아 크기·MD5를 맞춰 본 뒤, <paramref name="beforeReplace"/>를 부르고 제자리에 놓는다.</summary>
    public async Task Download(String id, String destination, Action? beforeReplace, CancellationToken cancel = default, String? md5 = null, long size = -1)
    {
        // GetFullPath gives a bare file name a directory, so the directory lookup does not return
        // null.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        // The download is written beside the destination first, so a broken or bad download leaves
        // any existing destination untouched.
        var part = destination + ".받는중";
        // The finally block removes the partial file on every path; after a successful move there
        // is nothing left to delete, and delete errors are ignored.
        try
        {
            using (var answer = await Send(() => new(HttpMethod.Get, Address(at.Drive, "files/" + Uri.EscapeDataString(id), ("alt", "media"))), cancel).ConfigureAwait(false))
            await using (var file = File.Create(part))
            {
                // A drop in the middle of the body becomes a retryable DriveException, unless
                // cancellation was requested, in which case the original exception propagates.
                try { await answer.Content.CopyToAsync(file, cancel).ConfigureAwait(false); }
                catch (Exception e) when (e is HttpRequestException or IOException && !cancel.IsCancellationRequested)
                { throw new DriveException("받다가 끊겼습니다: " + e.Message, null, true, e); }
            }
            var got = new FileInfo(part).Length;
            // The size check runs only when size is zero or more; the default of -1 skips it.
            // Getting 100 bytes when 120 were expected throws with "(100/120)".
            if (size >= 0 && got != size) throw new DriveMismatch($"받은 크기가 다릅니다 ({got}/{size})");
            if (!String.IsNullOrEmpty(md5))
            {
                await using var read = File.OpenRead(part);
                // Convert.ToHexString yields uppercase hex, so the comparison ignores case.
                if (!Convert.ToHexString(await System.Security.Cryptography.MD5.HashDataAsync(read, cancel).ConfigureAwait(false)).Equals(md5, OrdinalIgnoreCase))
                    throw new DriveMismatch("받은 파일이 드라이브의 것과 다릅니다");
            }
            // Runs only after both checks pass, just before the destination is overwritten.
            beforeReplace?.Invoke();
            File.Move(part, destination, overwrite: true);
        }
        finally { try { File.Delete(part); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }
    }

    /// <summary>드라이브의 쓴 용량과 한도(한도 없는 계정은 null).</summary>
    public async Task<DriveStorage> Storage(CancellationToken cancel = default)
    {
        // Asks for storageQuota only.
        var about = await Json(() => new(HttpMethod.Get, Address(at.Drive, "about", ("fields", "storageQuota"))), cancel).ConfigureAwait(false);
        var quota = about["storageQuota"];
        return new DriveStorage(Number(quota?["usage"]) ?? 0, Number(quota?["limit"]));
    }

    private async Task<List<(DriveEntry Entry, bool Folder)>> Listing(String folderId, String prefix, CancellationToken cancel)
    {
        var found = new List<(DriveEntry, bool)>();
        String? page = null;
        do
        {
            // The query is rebuilt for each page, and pageToken is added from the second page on;
            // pages hold up to 1000 entries.
            var query = new List<(String, String)> { ("q", $"'{Quote(folderId)}' in parents and trashed=false"), ("fields", $"nextPageToken,files({EntryFields})"), ("pageSize", "1000") };
            if (page != null) query.Add(("pageToken", page));
            var answer = await Json(() => new(HttpMethod.Get, Address(at.Drive, "files", [.. query])), cancel).ConfigureAwait(false);
            // A reply with no files array counts as an empty page.
            foreach (var f in answer["files"] as JsonArray ?? [])
            {
                var name = f!["name"]!.GetValue<String>();
                // A time without an offset is read as UTC; a missing or unreadable time becomes
                // null.
                found.Add((new DriveEntry(f["id"]!.GetValue<String>(), name, prefix + name, Number(f["size"]) ?? 0,
                    f["modifiedTime"]?.GetValue<String>() is { } m && DateTimeOffset.TryParse(m, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var when) ? when : null,
                    f["md5Checksum"]?.GetValue<String>()), f["mimeType"]?.GetValue<String>() == FolderType));
            }
            // The loop stops on the first page without a nextPageToken, and entries from all pages
            // are returned together.
            page = answer["nextPageToken"]?.GetValue<String>();
        } while (page != null);
        return found;
    }

    /// <summary>
    /// Reads the whole body of a successful response. A failed read is retryable unless the caller
    /// cancelled; a body that is not JSON is not retryable.
    /// </summary>
    private async Task<JsonNode> Json(Func<HttpRequestMessage> make, CancellationToken cancel)
    {
        using var answer = await Send(make, cancel).ConfigureAwait(false);
        String text;
        try { text = await answer.Content.ReadAsStringAsync(cancel).ConfigureAwait(false); }
        catch (Exception e) when (e is HttpRequestException or IOException && !cancel.IsCancellationRequested)
        { throw new DriveException("드라이브의 답이 끊겼습니다: " + e.Message, null, true, e); }
        // An empty body, or the literal null, becomes an empty object, so callers can index it
        // without null checks.
        try { return JsonNode.Parse(text.Length == 0 ? "{}" : text) ?? new JsonObject(); }
        catch (JsonException e) { throw new DriveException("드라이브의 답을 읽지 못했습니다", null, false, e); }
    }

    /// <summary>
    /// Returns a successful response whose body has not been read yet (ResponseHeadersRead); the
    /// caller must dispose it. The request is disposed here once it has been sent.
    /// </summary>
    private async Task<HttpResponseMessage> Send(Func<HttpRequestMessage> make, CancellationToken cancel)
    {
        var token = await tokens.Token(cancel).ConfigureAwait(false);
        using var ask = make();
        ask.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        HttpResponseMessage answer;
        try { answer = await http.SendAsync(ask, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false); }
        catch (HttpRequestException e) { throw new DriveException("드라이브에 닿지 못했습니다: " + e.Message, null, true, e); }
        catch (OperationCanceledException e) when (!cancel.IsCancellationRequested) { throw new DriveException("드라이브가 답하지 않았습니다", null, true, e); }
        if (answer.IsSuccessStatusCode) return answer;
        using (answer)
        {
            var status = (int)answer.StatusCode;
            String body;
            try { body = await answer.Content.ReadAsStringAsync(cancel).ConfigureAwait(false); }
            catch (Exception e) when (e is HttpRequestException or IOException) { body = ""; }
            // Retryable: 408, 429, any 5xx, or a 403 whose body contains RateLimitExceeded in any
            // case, such as userRateLimitExceeded. A 403 for another reason and a 404 are not
            // retryable.
            var passing = status is 408 or 429 or >= 500 || (status == 403 && body.Contains("RateLimitExceeded", OrdinalIgnoreCase));
            String? reason = null;
            // Prefers Drive's error.message; a body that is not JSON or has another shape falls
            // back to the HTTP reason phrase.
            try { reason = JsonNode.Parse(body)?["error"]?["message"]?.GetValue<String>(); } catch (Exception e) when (e is JsonException or InvalidOperationException) { }
            throw new DriveException($"드라이브 오류 {status}: {reason ?? answer.ReasonPhrase}", status, passing, null);
        }
    }

    /// <summary>
    /// Resolves path against root, so root should end in "/" to keep its last segment. Values are
    /// escaped but keys are not; ("fields","id") on "files" gives "files?fields=id".
    /// </summary>
    private static Uri Address(Uri root, String path, params (String Key, String Value)[] query)
        => new(root, path + (query.Length == 0 ? "" : "?" + String.Join("&", query.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)))));

    /// <summary>
    /// Backslashes are doubled first, so the backslashes added before apostrophes are not doubled
    /// again; a'b becomes a\'b.
    /// </summary>
    private static String Quote(String text) => text.Replace("\\", "\\\\").Replace("'", "\\'");

    /// <summary>
    /// Accepts a JSON number or a numeric string: "1024" and 1024 both give 1024, and anything else
    /// gives null.
    /// </summary>
    private static long? Number(JsonNode? node) => node is JsonValue v
        ? v.TryGetValue<long>(out var n) ? n : v.TryGetValue<String>(out var s) && long.TryParse(s, out var p) ? p : null
        : null;

    /// <summary>파일을 조금씩 보내며 보낸 양을 알리는 본문.</summary>
    private sealed class Sending(String path, Action<long>? sent) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context)
            => await SerializeToStreamAsync(stream, context, CancellationToken.None).ConfigureAwait(false);

        /// <summary>
        /// Opens the file again on each serialization, so the content can be sent again. For a
        /// 200000-byte file, sent receives 81920, 163840 and then 200000.
        /// </summary>
        protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context, CancellationToken cancel)
        {
            await using var file = File.OpenRead(path);
            var buffer = new byte[81920];
            long total = 0;
            for (int read; (read = await file.ReadAsync(buffer, cancel).ConfigureAwait(false)) > 0;)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
                total += read;
                sent?.Invoke(total);
            }
        }

        /// <summary>
        /// Reports the file's current size, so the request carries a Content-Length.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = new FileInfo(path).Length; return true; }
    }
}
