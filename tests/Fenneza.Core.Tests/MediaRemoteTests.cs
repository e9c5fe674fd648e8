using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Fenneza.Engine;
using Fenneza.Media;
using Fenneza.Midi;
using Fenneza.Playlists;
using Fenneza.Remote;

namespace Fenneza.Core.Tests;

/// <summary>The media bin, music, meters, MIDI, remote and service playlists (J32–J38), through
/// the core classes the way the app's media bin, music card, pads, remote and playlist pane call them.</summary>
public sealed class MediaRemoteTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder, and
    /// Dispose removes it with all it holds.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("fenneza-media-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    // J32: the bin's sort (SortedMedia), then a tile dragged into a manual order (OnBinOrderDrop),
    // kept in media-order.json; files added since go after the ordered ones.
    [Fact]
    public void MediaSortsAndKeepsAManualOrder()
    {
        // a.png and b.png tie on size 10. b.png has no duration, which puts it last in either
        // direction below.
        var keys = new Dictionary<string, MediaSortKey>
        {
            ["b.png"] = new("b", 10, new DateTime(2025, 1, 2), null),
            ["a.png"] = new("a", 10, new DateTime(2025, 1, 3), 4),
            ["c.mp4"] = new("c", 30, new DateTime(2025, 1, 1), 9),
        };
        var bySize = MediaSorting.Sorted(keys.Keys, MediaSort.Size, descending: true, k => keys[k]);
        // Size descending: c (30) first. Then a before b by name, so the name tie-break is not
        // reversed with the sort.
        Assert.Equal(["c.mp4", "a.png", "b.png"], bySize);   // ties by name, also when reversed
        // Duration descending: c (9), a (4), then b with no duration.
        Assert.Equal(["c.mp4", "a.png", "b.png"], MediaSorting.Sorted(keys.Keys, MediaSort.Duration, true, k => keys[k]));
        // Duration ascending: a (4), c (9), and b still last, so a missing duration stays at the
        // end both ways.
        Assert.Equal(["a.png", "c.mp4", "b.png"], MediaSorting.Sorted(keys.Keys, MediaSort.Duration, false, k => keys[k]));

        var manifest = Path.Combine(folder, "media-order.json");
        // Dropping c.mp4 after b.png turns [c, a, b] into [a, b, c].
        var moved = MediaOrders.Moving(bySize, "c.mp4", "b.png", after: true);
        Assert.True(new MediaOrders(manifest).Set("all|배경", MediaOrders.Merge(bySize, moved)));
        // new.png is in no stored order, so it goes after the ordered names, whatever place it has
        // in the input.
        Assert.Equal(["a.png", "b.png", "c.mp4", "new.png"],
            new MediaOrders(manifest).Ordered(["new.png", "c.mp4", "b.png", "a.png"], "all|배경"));
        // A drop target not in the list leaves the order as it was.
        Assert.Equal(bySize, MediaOrders.Moving(bySize, "c.mp4", "gone.png", after: false));
    }

    // J32: a media list made from the bin's menu, filled, reordered, followed through a rename, read back.
    [Fact]
    public void MediaListsKeepTheirPathsAndOrder()
    {
        var manifest = Path.Combine(folder, "media-playlists.json");
        var lists = new MediaPlaylists(manifest);
        // The name is stored trimmed; it reads back as "성탄".
        var list = lists.Create(" 성탄 ");
        // "A.PNG" counts as the same path as "a.png", so only two of three are added.
        Assert.Equal(2, lists.Add(list.Id, ["a.png", "b.mp4", "A.PNG"]));
        // A reorder naming a path the list lacks is refused, and the list is untouched.
        Assert.False(lists.Reorder(list.Id, ["b.mp4", "x.png"]));
        Assert.True(lists.Reorder(list.Id, ["b.mp4", "a.png"]));
        Assert.True(lists.Repoint("a.png", "renamed.png"));
        // Removal matches the path ignoring case.
        Assert.True(lists.Remove(list.Id, "B.MP4"));

        // A new instance reads only the manifest, so this checks what was written to disk.
        var read = new MediaPlaylists(manifest).Find(list.Id);
        Assert.Equal("성탄", read?.Name);
        Assert.Equal(["renamed.png"], read?.Paths);
    }

    // J32: the media folder moved (settings → files): the shelves go, the songs stay, nothing is
    // written over, and a place inside the old one is refused.
    [Fact]
    public void MediaRootMovesTheShelvesButNotTheSongs()
    {
        string from = Path.Combine(folder, "old"), to = Path.Combine(folder, "new");
        Directory.CreateDirectory(Path.Combine(from, "배경"));
        Directory.CreateDirectory(Path.Combine(from, "곡"));
        Directory.CreateDirectory(Path.Combine(to, "배경"));
        File.WriteAllText(Path.Combine(from, "배경", "a.png"), "moved");
        // The target already holds a file at the same relative path. It must survive the move.
        File.WriteAllText(Path.Combine(to, "배경", "a.png"), "already there");
        File.WriteAllText(Path.Combine(from, "곡", "song.fenneza"), "stays");

        var result = MediaRoot.Move(from, to);
        Assert.True(result.DidRun);
        var (was, now) = Assert.Single(result.Moved);
        Assert.Equal(Path.Combine(from, "배경", "a.png"), was);
        Assert.Equal("moved", File.ReadAllText(now));
        Assert.Equal("already there", File.ReadAllText(Path.Combine(to, "배경", "a.png")));
        // The song under 곡 stays in the old folder.
        Assert.True(File.Exists(Path.Combine(from, "곡", "song.fenneza")));
        // A target inside the source is refused before anything runs.
        Assert.False(MediaRoot.Move(from, Path.Combine(from, "inside")).DidRun);
    }

    // J35: the program meter reads four levels every frame; the engine answers with its count.
    [Fact]
    public void SoundMetersReadWhenTheEngineAnswersItsCount()
    {
        Assert.NotNull(SoundMeters.Read());
        // Twenty values are taken, and NaN reads as 0.
        Assert.Equal(0, SoundMeters.Reading([.. Enumerable.Repeat(float.NaN, 20)])!.Value.Room.PeakLeft);
        // Nineteen values, one short of the count, give no reading.
        Assert.Null(SoundMeters.Reading(new float[19]));
    }

    // J36: a pad being learnt takes the next message; a note off or a soft CC is not a press; a learnt pad
    // runs its action, and a numbered pad the number its velocity gives.
    [Fact]
    public void MidiPadLearnsItsTriggerAndRunsItsAction()
    {
        var pads = new MidiControl([]);
        // A new pad starts out learning. The next message becomes its trigger and is not run.
        var binding = pads.Add();
        // Low byte 0x91 is note on, channel nibble 1. Then note 0x3C = 60 and velocity 0x40 = 64.
        var note = MidiMessage.FromShort(0x40_3C_91)!;   // note on, channel 2, note 60
        Assert.Null(pads.Handle(note));
        Assert.Equal(new MidiTrigger(MidiTrigger.Kinds.Note, 1, 60), binding.Trigger);
        Assert.Null(pads.Learning);
        Assert.Null(MidiMessage.FromShort(0x00_3C_91));  // velocity 0
        // Control 7, value 0x3F = 63, is under the 64 that counts as a press.
        Assert.Null(MidiMessage.FromShort(0x3F_07_B0));  // CC below 64

        // "part/verse2" is read as name "part", kind "verse", verse 2.
        pads.SetAction(binding.Id, "part/verse2");
        var action = pads.Handle(note);
        Assert.Equal(("part", "verse", 2), (action?.Name, action?.Part?.Kind, action?.Part?.Verse));
        pads.AddProPresenterDefaults();                  // note 20 on channel 1: its velocity is the slide
        // Note 0x14 = 20 on channel nibble 0, velocity 5, gives slide 5.
        var slide = pads.Handle(MidiMessage.FromShort(0x05_14_90)!);
        Assert.Equal(("slide", 5), (slide?.Name, slide?.Number));
    }

    // J37: phones kept from earlier sessions are read back, and a phone is named from its browser.
    [Fact]
    public void RemoteAccessReadsKeptPhonesAndNamesDevices()
    {
        // 64 characters, the length of a SHA-256 hash in hex.
        var hash = new string('a', 64);
        Assert.Equal(new RemoteAccess.KeptPhone(hash, DateTimeOffset.FromUnixTimeSeconds(1_700_000_000)),
            RemoteAccess.Parse($"sha256:{hash}:1700000000"));
        // A hash of the wrong length is not read as a phone.
        Assert.Null(RemoteAccess.Parse("sha256:short:1700000000"));
        Assert.Equal("iPhone (브라우저)", RemoteAccess.DeviceName("Mozilla/5.0 (iPhone; CPU iPhone OS 17_0)", " "));
    }

    /// <summary>The desk a phone drives; it keeps the buttons pressed.</summary>
    sealed class Desk : IRemoteHost
    {
        public readonly List<string> Pressed = [];
        public Task<JsonObject> State() => Task.FromResult(new JsonObject());
        /// <summary>
        /// Only the action is recorded. The index and item are ignored.
        /// </summary>
        public Task<(int Status, JsonObject? Body)> Press(string action, int? index = null, int? item = null)
        {
            Pressed.Add(action);
            return Task.FromResult<(int, JsonObject?)>((200, new JsonObject()));
        }
        public Task<JsonObject?> Song(int item) => Task.FromResult<JsonObject?>(null);
        public Task<JsonObject> Stage() => Task.FromResult(new JsonObject());
        public Task<JsonArray> EditorPlaylists() => Task.FromResult(new JsonArray());
        public Task<(int Status, JsonObject? Body)> EditorSong(string title, string lyrics, string playlist) => Task.FromResult<(int, JsonObject?)>((400, null));
        public Task<(byte[] Jpeg, string Revision)?> Picture(string name) => Task.FromResult<(byte[], string)?>(null);
    }

    // J37: the control server opened as ApplyControl opens it, here on 127.0.0.1 at a free port: the phone's page,
    // a wrong PIN refused, the right one granting a kept phone, a button reaching the desk, a URL action the runner.
    [Fact]
    public async Task RemoteServesItsPageLogsInAndRunsActions()
    {
        // The probe's port is released before the server binds it, so the server can take it.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);   // a port free on this machine
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The PIN the login must match, and no phones kept yet.
        using var access = new RemoteAccess("482913", []);
        var desk = new Desk();
        var ran = new List<ControlAction>();
        var key = ControlServer.NewKey();
        using var server = new ControlServer(IPAddress.Loopback, port, key,
            action => { ran.Add(action); return Task.FromResult(new JsonObject { ["ok"] = true }); },
            new RemoteOptions(access, desk, "<title>Fenneza 리모컨</title>"));
        string? granted = null;
        server.Granted += (token, _, _) => granted = token;
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{server.Port}") };

        Assert.Contains("리모컨", await http.GetStringAsync("/"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsync("/api/login", new StringContent("""{"pin":"000000"}"""))).StatusCode);
        var login = await http.PostAsync("/api/login", new StringContent("""{"pin":"482913"}"""));
        var token = JsonNode.Parse(await login.Content.ReadAsStringAsync())!["token"]!.GetValue<string>();
        Assert.Equal(token, granted);
        // Only the token's fingerprint is kept, not the token.
        Assert.Equal(RemoteAccess.Fingerprint(token), Assert.Single(access.Phones).Fingerprint);   // the phone's name is kept under it

        // The token travels in the X-Remote-Token header.
        var press = new HttpRequestMessage(HttpMethod.Post, "/api/press") { Content = new StringContent("""{"action":"next"}""") };
        press.Headers.Add("X-Remote-Token", token);
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(press)).StatusCode);
        // Without the header the press is refused and never reaches the desk.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsync("/api/press", new StringContent("""{"action":"next"}"""))).StatusCode);
        Assert.Equal(["next"], desk.Pressed);

        Assert.Contains("\"ok\":true", await http.GetStringAsync($"/{key}/slide/3"));
        // A slide that is not a number answers 503, and the runner is not called.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await http.GetAsync($"/{key}/slide/three")).StatusCode);
        Assert.Equal(("slide", 3), (Assert.Single(ran).Name, ran[0].Number));
    }

    // J33: the music card's queue as its buttons leave it: two songs played, one enqueued, repeat all, stepped
    // past the end, then paused.
    [Fact]
    public void MusicQueueKeepsWhatItsButtonsSet()
    {
        using var music = new MusicPlayer("offline");
        // From a: Next goes to b, then c (enqueued), then wraps to a under repeat all.
        music.Play(["a.mp3", "b.mp3"]);
        music.Enqueue("c.mp3");
        music.SetRepeat("all");
        music.Next();
        music.Next();
        music.Next();

        var state = music.State();
        Assert.Equal(["a.mp3", "b.mp3", "c.mp3"], state.Queue);
        Assert.Equal(("a.mp3", true, "all"), (state.CurrentPath, state.Playing, state.Repeat));
        // Toggle pauses without changing the queue.
        music.Toggle();
        Assert.False(music.State().Playing);
    }

    // J32: the content tab's catalogue from the site (here 127.0.0.1), shelved with the season's first,
    // and one video fetched under its shown name; a file the site lacks leaves nothing behind.
    [Fact]
    public async Task ContentCatalogShelvesTheSeasonFirstAndFetchesAVideo()
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);   // a port free on this machine
        probe.Start();
        var site = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add(site.ToString());
        listener.Start();
        var files = new Dictionary<string, string>
        {
            ["/catalog.json"] = """
                {"version":1,"categories":[{"name":"부활","periods":[["2027-01-10","2027-01-20"]]},{"name":"성탄","periods":[["2026-12-01","2026-12-31"]]},{"name":"빈 줄","periods":[]}],
                 "items":[{"id":"a","title":"물결","category":"평소","file":"v/a.mp4","poster":"p.jpg","bytes":4,"duration":9},
                          {"id":"b","title":"별 · 빛","category":"성탄","file":"v/b.mp4","poster":"p.jpg","bytes":4,"duration":9},
                          {"id":"c","title":"새벽","category":"부활","file":"v/gone.mp4","poster":"p.jpg","bytes":4,"duration":9}]}
                """,
            ["/v/b.mp4"] = "영상",
        };
        // Answers exactly three requests: the catalogue, v/b.mp4 and v/gone.mp4. It is awaited at
        // the end so none is left hanging.
        var answering = Task.Run(async () =>
        {
            foreach (var _ in new[] { 1, 2, 3 })
            {
                var context = await listener.GetContextAsync();
                var found = files.TryGetValue(context.Request.Url!.AbsolutePath, out var body);
                context.Response.StatusCode = found ? 200 : 404;
                if (found) await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body!));
                context.Response.Close();
            }
        });
        using var http = new HttpClient();

        var catalog = await ContentCatalog.Load(http, site);
        // 2026-12-24 falls in 성탄's period, so "지금". 부활's period is still ahead, so "곧". 평소 has no
        // category and no mark. 빈 줄 has no items and no shelf.
        var shelves = catalog.Shelves(new DateOnly(2026, 12, 24));
        Assert.Equal([("성탄", "지금"), ("부활", "곧"), ("평소", null)], shelves.Select(s => (s.Name, s.Mark)));

        var fetched = await ContentCatalog.Download(http, site, shelves[0].Items[0], folder);
        // Title "별 · 빛" becomes "별 빛", behind the "Fenneza · " prefix.
        Assert.Equal(("Fenneza · 별 빛.mp4", "영상"), (Path.GetFileName(fetched), File.ReadAllText(fetched)));
        Directory.Delete(Path.GetDirectoryName(fetched)!, recursive: true);   // as the app does once it is moved to 배경
        // Item c's file is missing on the site, so the 404 throws.
        await Assert.ThrowsAsync<HttpRequestException>(() => ContentCatalog.Download(http, site, shelves[1].Items[0], folder));
        // The failed download leaves no folder behind.
        Assert.Empty(Directory.GetDirectories(folder));
        await answering;
    }

    // J33: the music editor's cue, held to the file's length, kept per file (any case), unchanged saves
    // skipped, followed through a move, and an emptied cue removed.
    [Fact]
    public void MusicCuesAreKeptPerFileAndFollowAMove()
    {
        var file = Path.Combine(folder, "audio-details.json");
        var details = new AudioDetails(file);
        // With a length of 180: End 500 is dropped, FadeIn 90 becomes 30, and the half-second loop
        // is dropped.
        var cue = new AudioCue { Start = 2, End = 500, FadeIn = 90, LoopStart = 10, LoopEnd = 10.5 }.Fitted(180);
        Assert.Equal((2, null, 30, null), (cue.Start, cue.End, cue.FadeIn, cue.Loop));

        Assert.True(details.SetCue("음악/a.mp3", cue));
        // The key ignores case, and empty Markers counts as no change, so nothing is saved.
        Assert.False(details.SetCue("음악/A.MP3", cue with { Markers = [] }));
        details.Repoint([("음악/a.mp3", "음악/b.mp3")]);

        var again = new AudioDetails(file);
        Assert.Null(again.CueOf("음악/a.mp3"));
        Assert.Equal(2, again.CueOf("음악/b.mp3")?.Start);
        // An empty cue removes the entry; it still counts as a change.
        Assert.True(again.SetCue("음악/b.mp3", new AudioCue()));
        Assert.Null(new AudioDetails(file).CueOf("음악/b.mp3"));
    }

    // J34: a shared window or camera named by its path: a title with dashes kept whole, a file no source.
    [Fact]
    public void CaptureSourcesAreToldAndNamedFromTheirPaths()
    {
        var window = CaptureSources.WindowPath(42, "주보 - 한글");
        var camera = CaptureSources.CameraPath("USB 카메라");

        // The title comes back whole, dash and all, and the window id is read back as 42.
        Assert.Equal((true, 42L, "주보 - 한글"), (CaptureSources.IsScreenOrWindow(window), CaptureSources.WindowOf(window), CaptureSources.Label(window)));
        Assert.Equal((true, false, "USB 카메라"), (CaptureSources.IsCapture(camera), CaptureSources.IsScreenOrWindow(camera), CaptureSources.Label(camera)));
        // A file, even one named like a camera, is not a capture source.
        Assert.False(CaptureSources.IsCapture(Path.Combine(folder, "camera-a.mp4")));
    }
}
