using System.Net;
using System.Security.Cryptography;
using System.Text;
using Fenneza.Engine;
using Fenneza.Licensing;
using Fenneza.Updates;

namespace Fenneza.Core.Tests;

/// <summary>The licence judged at start and its watermark, and the update check, as the app joins them.</summary>
public sealed class LicenceUpdateTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder, so a licence or trial file written by one test is never read
    /// by another. Dispose removes it with everything in it.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("fenneza-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>Answers every request with what the test gives, or fails it as an unreachable host.</summary>
    private sealed class Answering(Func<HttpRequestMessage, HttpResponseMessage?> answer) : HttpMessageHandler
    {
        /// <summary>
        /// A null answer becomes the HttpRequestException an unreachable host raises, so null means
        /// the server cannot be reached.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) =>
            answer(request) is { } response ? Task.FromResult(response) : throw new HttpRequestException("no route");
    }

    /// <summary>
    /// The machine id, the trial file and the activation server's client all come from the test.
    /// The trial file lives inside the test folder, which Dispose deletes.
    /// </summary>
    private LicenseStore Store(HttpClient http) =>
        new(folder, LicenseStore.MachineOf("board-uuid"), "PC", TrialDays.Earliest,
            new TrialFile(Path.Combine(folder, "trial-started.txt")), "", new ActivationServer(http));

    [Fact]
    public void AnUnlicensedPcIsJudgedWithTheWatermarkOn()
    {
        // Every request fails, so nothing can be confirmed online and the store falls back to the
        // demo state.
        var license = Store(new HttpClient(new Answering(_ => null)));

        Assert.Equal("demo", license.State.State);
        Assert.True(license.State.Watermark); // what the app hands to LiveSession.Watermark
        Assert.Null(license.State.License);
        Assert.Contains("워터마크", license.Summary());
        Assert.True(File.Exists(Path.Combine(folder, "trial-started.txt"))); // the trial's start is kept for the next launch
    }

    [Fact]
    public async Task KeysThatCannotBeCheckedAreRefusedAndNothingIsKept()
    {
        var license = Store(new HttpClient(new Answering(_ => null)));

        // a short number goes to the activation server first; unreachable, it is refused
        await Assert.ThrowsAsync<LicenseException>(() => license.Install("abcde-fghij-klmno-pqrst"));
        // a full licence text the engine cannot read is refused too
        await Assert.ThrowsAsync<EngineException>(() => license.Install("FENNEZA LICENSE\nchurch: 어느 교회"));

        // Neither refusal leaves a licence file behind, and the state stays the demo one with the
        // watermark.
        Assert.False(File.Exists(Path.Combine(folder, "license.txt")));
        Assert.Equal("demo", license.State.State);
        Assert.True(license.State.Watermark);
    }

    /// <summary>
    /// Hash, size, notes and signature are the same for every release here. The offers below differ
    /// only in version, day and url.
    /// </summary>
    private static Release Release(string version, string day, string url = "https://updates.example/setup.exe") =>
        new(version, day, url, "", 0, "고침", "sig");

    [Fact]
    public void UpdateOffersAreCappedByTheLicence()
    {
        Release[] feed =
        [
            Release("1.2.0", "2026-10-01"),
            Release("1.3.0", "2026-11-20"),
            Release("1.4.1", "2027-01-15"),
            Release("2.0.0", "2027-03-01"),
            Release("3.0.0", "2027-06-01", "http://updates.example/setup.exe"), // not https: never offered
        ];

        // With neither a paid-until day nor a major version, the newest https release wins. 3.0.0
        // is newer but is skipped for its http url.
        Assert.Equal("2.0.0", UpdateFeed.Best(feed, "1.2.0", null)?.Version);                        // trial or demo
        // A major of 1 keeps only 1.x releases, so 1.4.1 wins over 2.0.0.
        Assert.Equal("1.4.1", UpdateFeed.Best(feed, "1.2.0", null, major: 1)?.Version);              // a licence for Fenneza 1
        // 1.3.0 is dated 2026-11-20, before the paid end of 2026-12-31. 1.4.1 is dated 2027-01-15,
        // past it.
        Assert.Equal("1.3.0", UpdateFeed.Best(feed, "1.2.0", UpdateFeed.Day("2026-12-31"))?.Version); // updates paid until the year's end
        // Only 1.2.0 (2026-10-01) falls inside the paid time, and that is the installed version.
        // So null means nothing newer, not an error.
        Assert.Null(UpdateFeed.Best(feed, "1.2.0", UpdateFeed.Day("2026-10-31")));                    // nothing newer inside the paid time
    }

    [Fact]
    public async Task AnInstallerIsKeptOnlyWhenItMatchesTheFeedAndItsSignature()
    {
        var installer = Encoding.UTF8.GetBytes("MZ installer");
        // Convert.ToHexString gives upper-case hex. The feed carries exactly this value.
        var sha = Convert.ToHexString(SHA256.HashData(installer));
        // The feed address gets JSON with the installer's real hash and size. Any other address
        // gets the installer bytes.
        var http = new HttpClient(new Answering(request => request.RequestUri == UpdateFeed.Live
            ? new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent($$"""{"releases":[{"version":"9.0.0","featureDate":"2027-01-01","url":"https://updates.example/setup.exe","sha256":"{{sha}}","size":{{installer.Length}},"notes":"","signature":"sig"}]}""")
            }
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(installer) }));
        var updates = Path.Combine(folder, "updates");

        // Fetch may return null. The empty array then makes Best see an empty feed instead of
        // failing.
        var offered = UpdateFeed.Best(await UpdateFeed.Fetch(http) ?? [], "1.0.0", null);
        Assert.Equal("9.0.0", offered?.Version);

        // the engine does not vouch for the signature: the file is removed, nothing is handed on to run
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateFeed.Download(http, offered!, updates));
        // a file other than the one published is removed before its signature is asked about
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateFeed.Download(http, offered! with { Sha256 = new string('0', 64) }, updates));
        // an installer without a signature is never fetched
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateFeed.Download(http, offered! with { Signature = null }, updates));

        // All three refusals together leave no installer file in the updates folder.
        Assert.Empty(Directory.EnumerateFiles(updates));
    }
}
