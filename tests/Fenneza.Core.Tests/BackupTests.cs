/*
 * Tests backup end to end against GoogleStandIn. The tests cover sign-in and token refresh,
 * backing up songs and settings to Drive and restoring them into a second set of folders, and the
 * retry of a passing Drive failure. They also cover applying a staged restore at launch and an
 * account sign-in that waits for an emailed code. Each test instance works in its own temporary
 * folder, which is removed on Dispose. The last test talks to a LocalSite on the loopback address
 * through ToLocal.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Fenneza.Accounts;
using Fenneza.Backup;
using Fenneza.Stubs.Google;

namespace Fenneza.Core.Tests;

public sealed class BackupTests : IDisposable
{
    private readonly GoogleStandIn google = new();
    private readonly HttpClient http = new();
    private readonly string folder = Directory.CreateTempSubdirectory("fenneza-backup-").FullName;

    /// <summary>
    /// RetryDelays is set on the type, so from the first instance on, every test in the process
    /// retries twice with 10 ms pauses.
    /// </summary>
    public BackupTests() => BackupService.RetryDelays = [TimeSpan.FromMilliseconds(10), TimeSpan.FromMilliseconds(10)];

    public void Dispose()
    {
        google.Dispose();
        http.Dispose();
        Directory.Delete(folder, true);
    }

    /// <summary>The browser's part: follow the authorize address, which sends it back to the app's loopback listener.</summary>
    private Task<GoogleAccount> SignIn() => GoogleAuth.SignIn(new GoogleClient("fenneza-test", null), http, uri => _ = http.GetAsync(uri), google.Endpoints);

    private BackupRoots Roots(string pc) => BackupRoots.Of(Path.Combine(folder, pc, "media"), Path.Combine(folder, pc, "곡"), Path.Combine(folder, pc, "설정"));

    private async Task<BackupService> Service(BackupRoots roots)
    {
        // Each service signs in anew, and its factory hands back the same DriveClient every time.
        var account = await SignIn();
        var drive = new DriveClient(new GoogleTokens(account, http, google.Endpoints), http, google.Endpoints);
        return new BackupService(roots, () => drive);
    }

    [Fact]
    public async Task SignInTradesTheCodeAndRefreshesTheToken()
    {
        var account = await SignIn();
        Assert.Equal(GoogleStandIn.Email, account.Email);

        var tokens = new GoogleTokens(account, http, google.Endpoints);
        var storage = await new DriveClient(tokens, http, google.Endpoints).Storage();   // only a refreshed access token gets in
        Assert.Equal(15000000000, storage.Limit);

        var stale = new GoogleTokens(account with { RefreshToken = "stale" }, http, google.Endpoints);
        await Assert.ThrowsAsync<GoogleAuthException>(() => stale.Token());
    }

    [Fact]
    public async Task BacksUpThenRestoresASongAndASettingsFile()
    {
        var here = Roots("here");
        Directory.CreateDirectory(here.Songs);
        Directory.CreateDirectory(here.Settings);
        File.WriteAllText(Path.Combine(here.Songs, "주의 사랑.fenneza"), "가사");
        File.WriteAllText(Path.Combine(here.Settings, "settings.json"), "{\"fontSize\":40}");
        var service = await Service(here);

        await service.BackUpNow();
        Assert.Null(service.Failure);
        // Songs and settings land in their own Drive folders. The settings are also kept as a
        // separate version file under 설정-판.
        Assert.Contains("Fenneza 백업/곡/주의 사랑.fenneza", google.Paths);
        Assert.Contains("Fenneza 백업/설정/settings.json", google.Paths);
        Assert.Contains(google.Paths, p => p.StartsWith("Fenneza 백업/설정-판/설정-"));
        Assert.NotNull(service.LastCompleted);

        var there = Roots("there");
        var fresh = await Service(there);
        var (entries, versions) = await fresh.LoadAvailable();
        Assert.Single(versions);
        // Restores every part of the plan, with overwrite off and no settings version chosen.
        var result = await fresh.Restore(entries, overwrite: false, settingsVersion: null, parts: BackupPlan.AllParts.ToList());
        Assert.Empty(result.Failed);
        // The restore is only staged here; the ApplyIfWaiting call below acts as the next launch
        // that puts the files in place.
        Assert.True(result.WaitsForRelaunch);

        PendingRestore.ApplyIfWaiting(there, DateTimeOffset.Now);
        Assert.Equal("가사", File.ReadAllText(Path.Combine(there.Songs, "주의 사랑.fenneza")));
        Assert.Equal("{\"fontSize\":40}", File.ReadAllText(Path.Combine(there.Settings, "settings.json")));
    }

    [Fact]
    public async Task ATemporaryDriveFailureIsRetriedAndALastingOneIsNot()
    {
        var service = await Service(Roots("here"));
        // One 503 answer is retried and the call succeeds. A 403 is not retried and surfaces with
        // its status.
        google.FailNext(1, 503);
        await service.LoadAvailable();

        google.FailNext(1, 403);
        var refused = await Assert.ThrowsAsync<DriveException>(() => service.LoadAvailable());
        Assert.Equal(403, refused.Status);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AStagedRestoreIsAppliedAtLaunch(bool overwrite)
    {
        var roots = Roots("here");
        var staging = PendingRestore.Folder(roots.Settings);
        Directory.CreateDirectory(Path.Combine(staging, "곡"));
        Directory.CreateDirectory(Path.Combine(staging, "설정"));
        Directory.CreateDirectory(roots.Songs);
        // The staged song clashes with one already on this PC, and that clash is what overwrite
        // decides.
        File.WriteAllText(Path.Combine(staging, "곡", "a.fenneza"), "from backup");
        File.WriteAllText(Path.Combine(staging, "설정", "s.json"), "{}");
        File.WriteAllText(Path.Combine(roots.Songs, "a.fenneza"), "on this pc");
        PendingRestore.WriteTicket(staging, overwrite, ["곡/a.fenneza", "설정/s.json"], DateTimeOffset.Now);

        var applied = PendingRestore.ApplyIfWaiting(roots, DateTimeOffset.Now)!;

        // With overwrite, the backup's copy wins and the displaced one is kept under KeptAt.
        // Without it, the PC's copy stays and the song is left out of Restored. The settings file
        // has no clash, so it is restored either way.
        Assert.Equal(overwrite ? "from backup" : "on this pc", File.ReadAllText(Path.Combine(roots.Songs, "a.fenneza")));
        Assert.Equal("{}", File.ReadAllText(Path.Combine(roots.Settings, "s.json")));
        Assert.Equal(overwrite ? ["곡/a.fenneza", "설정/s.json"] : ["설정/s.json"], applied.Restored);
        if (overwrite) Assert.Equal("on this pc", File.ReadAllText(Path.Combine(applied.KeptAt!, "곡", "a.fenneza")));
        // Applying removes the staging folder.
        Assert.False(Directory.Exists(staging));

        // A ticket whose top level is not an object restores nothing and is put away.
        Directory.CreateDirectory(staging);
        File.WriteAllText(Path.Combine(staging, PendingRestore.TicketName), "[]");
        Assert.Empty(PendingRestore.ApplyIfWaiting(roots, DateTimeOffset.Now)!.Restored);
        Assert.False(Directory.Exists(staging));
    }

    [Fact]
    public async Task AnAccountSignInWaitsForTheEmailCode()
    {
        var verified = false;
        // The site routes by the path ToLocal builds, host first. The store refuses with verify
        // until the code post has set verified.
        using var site = new LocalSite((path, body) => path switch
        {
            "/book.example/api/login" => (200, new JsonObject { ["token"] = "book" }),
            "/book.example/api/login/code/send" => (200, new JsonObject()),
            "/book.example/api/login/code" when (string?)body["code"] == "123456" => Verified(),
            "/store.example/api/account/cuebook" when verified => (200, new JsonObject { ["token"] = "shop", ["email"] = "me@example.com" }),
            "/store.example/api/account/cuebook" => (403, new JsonObject { ["verify"] = true }),
            _ => (400, new JsonObject { ["error"] = "잘못된 요청" }),
        });
        (int, JsonObject) Verified() { verified = true; return (200, new JsonObject { ["token"] = "book-verified" }); }
        var account = new DovetailAccount(new HttpClient(new ToLocal(site.Address)));

        // While the store answers 403 with verify, SignIn gives null.
        Assert.Null(await account.SignIn("me@example.com", "pw"));
        await account.SendCode("me@example.com");
        // The site accepts only a body code of 123456, so the dash typed here must be gone from
        // what Verify sends.
        var session = await account.Verify("me@example.com", "123-456");

        // The session pairs the store's token with the book token from the code step, not with the
        // one from the first login.
        Assert.Equal(new DovetailAccount.Session("me@example.com", "shop", "book-verified"), session);
    }

    /// <summary>Sends each request to the local site, the host name becoming the first part of the path.</summary>
    private sealed class ToLocal(Uri local) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            request.RequestUri = new Uri(local, request.RequestUri!.Host + request.RequestUri.AbsolutePath);
            return base.SendAsync(request, cancel);
        }
    }

    /// <summary>A local JSON site on 127.0.0.1 answering each POST/GET by its path and JSON body.</summary>
    private sealed class LocalSite : IDisposable
    {
        private readonly HttpListener listener = new();
        public Uri Address { get; }

        public LocalSite(Func<string, JsonNode, (int Status, JsonObject Body)> answer)
        {
            // Port 0 lets the system pick a free port, which is read back and released so
            // HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = new($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
            probe.Stop();
            listener.Prefixes.Add(Address.ToString());
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    // GetContextAsync throws once the listener is closed, and that ends the loop.
                    try { c = await listener.GetContextAsync(); } catch (Exception) { return; }
                    var text = await new StreamReader(c.Request.InputStream).ReadToEndAsync();
                    // An empty body, as from a GET, is parsed as {}, so the answer function always
                    // receives a JSON node.
                    var (status, body) = answer(c.Request.Url!.AbsolutePath, JsonNode.Parse(text.Length == 0 ? "{}" : text)!);
                    var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
                    c.Response.StatusCode = status;
                    c.Response.ContentType = "application/json";
                    await c.Response.OutputStream.WriteAsync(bytes);
                    c.Response.Close();
                }
            });
        }

        /// <summary>
        /// Closing stops the listener and with it the loop above.
        /// </summary>
        public void Dispose() => listener.Close();
    }
}
