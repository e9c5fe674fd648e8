// A small local stand-in for Google sign-in and Google Drive, for the tests on this machine; it is not Google.
// One HttpListener on 127.0.0.1 answers what GoogleAuth, GoogleTokens and DriveClient call (GoogleEndpoints points
// them here): /authorize sends the browser back to the app's loopback address with a code; /token trades that code
// (checking the PKCE verifier) or a refresh token for an access token; /userinfo names the signed-in e-mail. The Drive
// v3 REST subset DriveClient uses (files list/create/get alt=media/delete, about storageQuota, resumable uploads
// with POST/PATCH then PUT) keeps each uploaded file's bytes in a folder for real; names and parents are kept in memory.
// FailNext(n, status) answers the next n Drive calls with that status, to show a temporary failure.
// Compiled into the tests project (Compile Include); started and stopped by the tests that need it.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Fenneza.Backup;

namespace Fenneza.Stubs.Google;

public sealed class GoogleStandIn : IDisposable
{
    public const string Email = "tester@example.com";
    private const string FolderType = "application/vnd.google-apps.folder";

    private sealed class Item
    {
        public required string Id, Name, Parent, MimeType;
        public long Size;
        public string? Md5;
        public DateTimeOffset Modified = DateTimeOffset.UtcNow;
    }

    private readonly HttpListener listener = new();
    private readonly ConcurrentDictionary<string, Item> items = new();
    private readonly ConcurrentDictionary<string, (string Challenge, string Redirect)> codes = new();
    private readonly ConcurrentDictionary<string, (JsonObject Meta, string? Target)> sessions = new();
    private readonly ConcurrentDictionary<string, bool> accessTokens = new(), refreshTokens = new();
    private int next, failing, failStatus;

    public Uri Address { get; }
    /// <summary>The folder the uploaded bytes are kept in, one file per Drive id.</summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("google-standin-").FullName;

    public GoogleEndpoints Endpoints => new(new(Address, "authorize"), new(Address, "token"), new(Address, "userinfo"),
        new(Address, "drive/v3/"), new(Address, "upload/drive/v3/"));

    public GoogleStandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Address = new($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add(Address.ToString());
        listener.Start();
        _ = Task.Run(Serve);
    }

    public void FailNext(int count, int status) { failStatus = status; failing = count; }

    /// <summary>The files (not folders) kept, by their path from My Drive.</summary>
    public IEnumerable<string> Paths => items.Values.Where(i => i.MimeType != FolderType).Select(PathOf);

    private string PathOf(Item i) => items.TryGetValue(i.Parent, out var p) ? PathOf(p) + "/" + i.Name : i.Name;

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
            _ = Task.Run(async () =>
            {
                try { await Answer(context); }
                catch (Exception e) { await Reply(context, 500, new JsonObject { ["error"] = new JsonObject { ["message"] = e.Message } }); }
            });
        }
    }

    private async Task Answer(HttpListenerContext c)
    {
        var path = c.Request.Url!.AbsolutePath;
        var query = c.Request.QueryString;
        if (path == "/authorize")
        {
            // Sends the browser straight back with a code and shows no sign-in or consent page, as
            // Google would, and client_id and scope are ignored.
            var code = "code-" + Interlocked.Increment(ref next);
            codes[code] = (query["code_challenge"]!, query["redirect_uri"]!);
            c.Response.Redirect($"{query["redirect_uri"]}/?code={code}&state={Uri.EscapeDataString(query["state"]!)}");
            c.Response.Close();
            return;
        }
        if (path == "/token")
        {
            var form = System.Web.HttpUtility.ParseQueryString(await new StreamReader(c.Request.InputStream).ReadToEndAsync());
            string? refresh = null;
            if (form["grant_type"] == "authorization_code")
            {
                var verifier = form["code_verifier"] ?? "";
                var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                if (!codes.TryRemove(form["code"] ?? "", out var asked) || asked.Challenge != challenge || asked.Redirect != form["redirect_uri"])
                { await Reply(c, 400, new JsonObject { ["error"] = "invalid_grant" }); return; }
                refresh = "refresh-" + Interlocked.Increment(ref next);
                refreshTokens[refresh] = true;
            }
            else if (form["grant_type"] != "refresh_token" || !refreshTokens.ContainsKey(form["refresh_token"] ?? ""))
            { await Reply(c, 400, new JsonObject { ["error"] = "invalid_grant" }); return; }
            // Access tokens here never expire or get revoked, although expires_in says 3600,
            // whereas Google's access tokens lapse after that time.
            var access = "access-" + Interlocked.Increment(ref next);
            accessTokens[access] = true;
            await Reply(c, 200, new JsonObject { ["access_token"] = access, ["expires_in"] = 3600, ["refresh_token"] = refresh });
            return;
        }
        var bearer = c.Request.Headers["Authorization"]?.Replace("Bearer ", "") ?? "";
        if (!accessTokens.ContainsKey(bearer)) { await Reply(c, 401, new JsonObject { ["error"] = new JsonObject { ["message"] = "no access" } }); return; }
        if (path == "/userinfo") { await Reply(c, 200, new JsonObject { ["email"] = Email }); return; }
        if (failing > 0 && Interlocked.Decrement(ref failing) >= 0)
        { await Reply(c, failStatus, new JsonObject { ["error"] = new JsonObject { ["message"] = "stand-in failure" } }); return; }

        var method = c.Request.HttpMethod;
        if (path == "/drive/v3/about")
        {
            // The limit is a fixed value here, while Drive reports the account's own storage
            // limit.
            await Reply(c, 200, new JsonObject { ["storageQuota"] = new JsonObject { ["usage"] = items.Values.Sum(i => i.Size).ToString(), ["limit"] = "15000000000" } });
            return;
        }
        if (path == "/drive/v3/files" && method == "GET")
        {
            var q = query["q"] ?? "";
            string? Find(string pattern) => Regex.Match(q, pattern) is { Success: true } m ? Regex.Unescape(m.Groups[1].Value) : null;
            var name = Find(@"name='((?:[^'\\]|\\.)*)'");
            var type = Find(@"mimeType='([^']*)'");
            var parent = Find(@"'((?:[^'\\]|\\.)*)' in parents") ?? "root";
            // Only the name, mimeType and parent terms of q are read, so any other term, such as
            // trashed, is ignored, and every match comes back in one page with no nextPageToken,
            // unlike Drive, which pages its results.
            var found = items.Values.Where(i => i.Parent == parent && (name == null || i.Name == name) && (type == null || i.MimeType == type));
            await Reply(c, 200, new JsonObject { ["files"] = new JsonArray(found.Select(i => (JsonNode)Json(i)).ToArray()) });
            return;
        }
        if (path == "/drive/v3/files" && method == "POST")
        {
            var meta = (JsonObject)JsonNode.Parse(await new StreamReader(c.Request.InputStream).ReadToEndAsync())!;
            await Reply(c, 200, Json(Keep(meta, null, null)));
            return;
        }
        if (path.StartsWith("/drive/v3/files/") && items.TryGetValue(path["/drive/v3/files/".Length..], out var item))
        {
            // Deleting a folder here removes only that entry and its children stay kept, with
            // Paths then giving them by name alone, while Drive also deletes the descendants of a
            // deleted folder.
            if (method == "DELETE") { items.TryRemove(item.Id, out _); File.Delete(Path.Combine(Folder, item.Id)); c.Response.StatusCode = 204; c.Response.Close(); return; }
            if (query["alt"] == "media")
            {
                var bytes = await File.ReadAllBytesAsync(Path.Combine(Folder, item.Id));
                c.Response.ContentLength64 = bytes.Length;
                await c.Response.OutputStream.WriteAsync(bytes);
                c.Response.Close();
                return;
            }
            await Reply(c, 200, Json(item));
            return;
        }
        if (path.StartsWith("/upload/drive/v3/files") && method is "POST" or "PATCH" && query["uploadType"] == "resumable")
        {
            var meta = (JsonObject)JsonNode.Parse(await new StreamReader(c.Request.InputStream).ReadToEndAsync())!;
            var target = method == "PATCH" ? path["/upload/drive/v3/files/".Length..] : null;
            if (target != null && !items.ContainsKey(target)) { await Reply(c, 404, new JsonObject()); return; }
            var session = "s" + Interlocked.Increment(ref next);
            sessions[session] = (meta, target);
            c.Response.Headers["Location"] = new Uri(Address, "upload/session/" + session).ToString();
            c.Response.StatusCode = 200;
            c.Response.Close();
            return;
        }
        if (path.StartsWith("/upload/session/") && method == "PUT" && sessions.TryRemove(path["/upload/session/".Length..], out var s))
        {
            // The whole body is taken from one PUT and the session is then gone, so chunked
            // uploads with Content-Range, which Drive answers with 308 until the last chunk, are
            // not supported here.
            using var body = new MemoryStream();
            await c.Request.InputStream.CopyToAsync(body);
            await Reply(c, 200, Json(Keep(s.Meta, s.Target, body.ToArray())));
            return;
        }
        await Reply(c, 404, new JsonObject { ["error"] = new JsonObject { ["message"] = "not here: " + method + " " + path } });
    }

    private Item Keep(JsonObject meta, string? target, byte[]? bytes)
    {
        var item = target != null ? items[target] : new Item
        {
            Id = "f" + Interlocked.Increment(ref next), Name = meta["name"]!.GetValue<string>(),
            Parent = (meta["parents"] as JsonArray)?.FirstOrDefault()?.GetValue<string>() ?? "root",
            MimeType = meta["mimeType"]?.GetValue<string>() ?? "application/octet-stream",
        };
        if (meta["name"]?.GetValue<string>() is { } name) item.Name = name;
        item.Modified = meta["modifiedTime"]?.GetValue<string>() is { } m ? DateTimeOffset.Parse(m) : DateTimeOffset.UtcNow;
        if (bytes != null)
        {
            File.WriteAllBytes(Path.Combine(Folder, item.Id), bytes);
            item.Size = bytes.Length;
            item.Md5 = Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant();
        }
        items[item.Id] = item;
        return item;
    }

    private static JsonObject Json(Item i) => new()
    {
        ["id"] = i.Id, ["name"] = i.Name, ["mimeType"] = i.MimeType, ["size"] = i.Size.ToString(),
        ["modifiedTime"] = i.Modified.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), ["md5Checksum"] = i.Md5,
    };

    private static async Task Reply(HttpListenerContext c, int status, JsonObject body)
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        c.Response.StatusCode = status;
        c.Response.ContentType = "application/json";
        c.Response.ContentLength64 = bytes.Length;
        await c.Response.OutputStream.WriteAsync(bytes);
        c.Response.Close();
    }

    public void Dispose()
    {
        listener.Close();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
