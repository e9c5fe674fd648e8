using System.Diagnostics.CodeAnalysis;
using Fenneza.Library;
using Fenneza.Live;
using Fenneza.Playlists;
using Fenneza.Remote;

namespace Fenneza.Core.Tests;

/// <summary>The live desk's jobs (J23–J31) through the core as the app calls it, on the engine stand-in.
/// The stand-in's live board keeps only what its commands set, its scene is its inputs, and a slide's scene
/// is its words, so these assert what the C# decides itself: the macro's order, the slide sent and its credit,
/// the timeline's turns, the countdowns and the looks, the chyron's words, the service check and the stream pace.</summary>
public sealed class LiveTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder, which Dispose removes with everything in it.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("fenneza-live-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// The library reads and writes only inside the test folder.
    /// </summary>
    private SongLibrary Library() => new(new LibrarySettings(folder, folder, [], folder));

    /// A macro's steps run in the order they were put in: the music callback, the message's
    /// words filled from the desk's values, the countdown reading the session's clock, the logo up and down.
    [Fact]
    public void MacroRunsItsStepsInOrder()
    {
        using var library = Library();
        var heard = new List<string>();
        // Each read of the session's clock is noted, so the countdown step's place in the order
        // shows in heard.
        var live = new LiveSession(library, () => { heard.Add("countdown"); return DateTimeOffset.UnixEpoch; });
        var macro = new Macro
        {
            Name = "예배 시작",
            Steps = [new("logoOn"), new("stopMusic"), new("message", Text: "{교회} 환영합니다"), new("countdown", Minutes: 5), new("logoOff"), new("stopMusic")],
        };
        // The logo is set before the run so that logoOn has something to show.
        live.Logo = "logo.png";

        // The music callback notes whether the logo is up when it is called.
        live.Run(macro, () => heard.Add(live.ShowsLogo ? "stopMusic, logo on" : "stopMusic"), new MessageValues(heard));

        // The first stopMusic runs after logoOn and hears the logo up. The second runs after
        // logoOff and does not. The logo steps add nothing themselves. "message" comes from
        // MessageValues being read to fill {교회}.
        Assert.Equal(["stopMusic, logo on", "message", "countdown", "stopMusic"], heard);
    }

    /// What the macro window hands back is what the next start reads, steps and their values kept.
    [Fact]
    public void EditedMacrosAreSavedAndReadBack()
    {
        var file = Path.Combine(folder, "macros.json");
        // The first store is disposed before the second opens, so the second can only know what
        // Save wrote to the file.
        using (var store = new MacroStore(file))
        {
            store.Macros.Add(new Macro { Name = "광고", Steps = [new("blackOff"), new("message", Text: "환영합니다"), new("countdown", Minutes: 5)] });
            store.Save();
            Assert.Null(store.Problem);
        }

        using var again = new MacroStore(file);

        var macro = Assert.Single(again.Macros);
        // The summary lists all three steps in their saved order with their values, so kinds, text
        // and minutes all survived the round trip.
        Assert.Equal("블랙 끄기 → 공지: 환영합니다 → 카운트다운 5분", macro.Summary());
    }

    /// J28: a recording keeps the slide on the air at 0:00 and each turn at the track's time; only once it is
    /// saved on the song, as the timeline button saves it, does it play, making each turn as the track reaches it.
    [Fact]
    public void TimelineRecordsATurnAndPlaysItBack()
    {
        using var library = Library();
        var path = library.NewSong(new NewSongRequest("주 하나님 지으신 모든 세계", "주 하나님 지으신 모든 세계\n\n내 영혼이 찬양하네"));
        // The lambda captures track, so changing it moves the position the session reads. Any
        // other track gives null.
        double track = 0;
        var live = new LiveSession(library) { TrackPosition = t => t == "반주.mp3" ? track : null };
        live.Open(path);
        // Slide 0 is on the air when recording starts, so it is kept as the cue at 0:00.
        live.GoLive(0);

        live.StartTimelineRecording("반주.mp3");
        track = 12.5;
        live.GoLive(1);
        var timeline = live.FinishTimelineRecording()!;
        // A finished recording does not play until it is saved on the song.
        Assert.False(live.PlayTimeline());
        library.SetTimeline(path, timeline);
        // Reload makes the session read the song again, timeline included.
        live.Reload();
        Assert.Equal([new(0, 0), new(12.5, 1)], live.Song!.Timeline!.Cues);

        track = 0;
        Assert.True(live.PlayTimeline());
        // At 0 s the first cue is due, so the tick turns to slide 0.
        Assert.True(live.TimelineTick(live.TimelineElapsed()));
        track = 12;
        // At 12 s the next cue (12.5 s) is not yet due, so no turn happens and slide 0 stays.
        Assert.False(live.TimelineTick(live.TimelineElapsed()));
        Assert.Equal(0, live.LivePosition);
        track = 12.5;
        Assert.True(live.TimelineTick(live.TimelineElapsed()));
        // After the last cue is made, the timeline goes back to Idle.
        Assert.Equal((1, LiveSession.TimelineModes.Idle), (live.LivePosition, live.TimelineMode));
    }

    /// A saved countdown to a time of day starts toward today's, or tomorrow's once today's has passed.
    [Fact]
    public void SavedCountdownCountsToTheNextTimeOfDay()
    {
        var now = new DateTimeOffset(2026, 12, 13, 10, 30, 0, TimeSpan.FromHours(9));

        Assert.Equal(new DateTimeOffset(2026, 12, 13, 11, 0, 0, TimeSpan.FromHours(9)), SavedCountdown.NextOccurrence(11 * 60, now));
        // 10:30 equals now, which counts as passed, so the countdown runs to 10:30 the next day.
        Assert.Equal(new DateTimeOffset(2026, 12, 14, 10, 30, 0, TimeSpan.FromHours(9)), SavedCountdown.NextOccurrence(10 * 60 + 30, now));
    }

    /// J27: the clock's look and the service countdown's are mended as they are set, and the countdown's lies
    /// over the clock while it runs; on the session's clock it runs to zero, and then the service begins once
    /// and the countdown comes down, as a paused one does.
    [Fact]
    public void ServiceCountdownRunsToZeroAndComesDown()
    {
        using var library = Library();
        var at = DateTimeOffset.UnixEpoch;
        // Scale 3, an unknown corner and Size 0.01 are all out of range. The asserts below show
        // each mended as it is set: 0.35, topRight and 0.04.
        var live = new LiveSession(library, () => at)
        {
            ClockStyle = new LiveSession.ClockLook { Scale = 3, Corner = "어딘가", Zero = "countUp" },
            ServiceLook = new CountdownLook { Size = 0.01, Corner = "bottom" },
        };

        live.StartCountdown(at.AddMinutes(5), LiveSession.ServiceCountdown);
        Assert.Equal((true, TimeSpan.FromMinutes(5), "시작까지"), (live.IsServiceCountdown, live.CountdownLeft, live.CountdownLabel));
        Assert.Equal((0.35, "topRight"), (live.ClockStyle.Scale, live.ClockStyle.Corner));
        var clock = live.ClockInputs(true);
        Assert.Equal(("topRight", "bottom", 0.04, "countUp"),
            ((string)clock["corner"]!, (string)clock["countdownCorner"]!, (double)clock["scale"]!, (string)clock["zero"]!));
        // Five minutes are still left, so the service has not begun.
        Assert.False(live.ServiceBegins());

        at = at.AddMinutes(5);
        Assert.Equal(TimeSpan.Zero, live.CountdownLeft);
        // At zero, ServiceBegins reports true once and takes the countdown down. A second call
        // finds nothing left to begin.
        Assert.True(live.ServiceBegins());
        Assert.False(live.ShowsCountdown || live.IsServiceCountdown);
        Assert.False(live.ServiceBegins());

        live.StartCountdown(at.AddMinutes(5), LiveSession.ServiceCountdown);
        // A paused service countdown also begins the service, and also only once.
        live.PauseCountdown();
        Assert.True(live.ServiceBegins());
        Assert.False(live.ServiceBegins());
    }

    /// J23: the slide clicked goes out in the scene with its id and words, and the copyright set in the
    /// song's credit window rides on the song's last slide only (the placement the settings start with);
    /// with the output locked a click is refused, said, and the slide on the air stays.
    [Fact]
    public void LiveSlideGoesOutWithItsCreditLine()
    {
        using var library = Library();
        var path = library.NewSong(new NewSongRequest("주 하나님 지으신 모든 세계", "주 하나님 지으신 모든 세계\n\n내 영혼이 찬양하네"));
        var live = new LiveSession(library);
        var refused = 0;
        live.LockRefused += () => refused++;
        live.Open(path);
        // Reload runs only when SetCopyright reports a change, so the session shows the new
        // credit.
        if (library.SetCopyright(path, new Copyright("Stuart K. Hine", "1953", "Manna Music", "14181"))) live.Reload();

        Assert.True(live.Select(0));
        // Slide 0 is not the last slide, so it carries no credit.
        Assert.Null(live.Scene()["credit"]);
        Assert.True(live.Advance());
        live.ToggleOutputLock();
        // With the output locked, the click is refused and LockRefused is raised once. Slide 1
        // stays on the air.
        Assert.False(live.Select(0));

        var scene = live.Scene();
        Assert.Equal((1, 1), (live.LivePosition, refused));
        Assert.Equal((live.Song!.Slides[1].Id, "내 영혼이 찬양하네"), ((string)scene["slide"]!["id"]!, (string)scene["slide"]!["boxes"]![0]!["text"]!));
        Assert.Equal("작사·작곡 Stuart K. Hine · © 1953 Manna Music · CCLI 14181", (string)scene["credit"]!);
    }

    /// J23: in preview mode a clicked slide is only staged; TAKE puts it on the air, a staged blank goes once it is
    /// taken, and 모두 지우기 takes the slide, black and clear down again.
    [Fact]
    public void PreviewTakePutsTheStagedSlideLive()
    {
        using var library = Library();
        var path = library.NewSong(new NewSongRequest("주 하나님 지으신 모든 세계", "주 하나님 지으신 모든 세계\n\n내 영혼이 찬양하네"));
        var live = new LiveSession(library) { PreviewMode = true };
        live.Open(path);

        live.Select(1);
        // In preview mode nothing is on the air yet. Slide 1 is only staged.
        Assert.Equal((null, 1), (live.LivePosition, live.PreviewPosition));
        Assert.True(live.Take());
        Assert.Equal("내 영혼이 찬양하네", (string)live.Scene()["slide"]!["boxes"]![0]!["text"]!);
        live.StageBlank();
        // The staged blank is taken. Taking slide 0 next leaves the screen not cleared.
        live.Take();
        live.Select(0);
        Assert.True(live.Take());
        Assert.Equal((0, false), (live.LivePosition, live.IsCleared));
        live.ToggleBlack();
        live.ToggleClear();
        // ClearAll turns black and clear off and takes the slide down in one call.
        live.ClearAll();
        Assert.Equal((null, false, false), (live.LivePosition, live.IsBlack, live.IsCleared));
    }

    /// J36, J37, J8: the remote's part/verse2 and part/chorus walk the song by its groups, the nearest chorus ahead
    /// first and behind once none is ahead; a slide's hot key typed while live jumps to it, a letter naming nothing does not.
    [Fact]
    public void PartsAndHotKeysMoveTheLiveSlide()
    {
        using var library = Library();
        var path = library.NewSong(new NewSongRequest("주 하나님 지으신 모든 세계", "주 하나님 지으신\n\n내 영혼이 찬양하네\n\n저 수풀 속 산길을\n\n내 영혼이 찬양하네"));
        // The groups are Verse 1, Chorus, 2절 and Chorus, on slides 0 to 3. part/verse2 finds the
        // group named 2절.
        foreach (var (slide, name) in new[] { (0, "Verse 1"), (1, "Chorus"), (2, "2절"), (3, "Chorus") }) library.AddGroup(path, slide, name);
        library.SetSlide(path, 0, hotKey: "A");
        var live = new LiveSession(library);
        live.Open(path);
        live.GoLive(0);
        PartKind Part(string address) => ControlAction.Parse(address)!.Part!.Value;

        Assert.True(live.JumpTo(Part("part/verse2")));
        Assert.Equal(2, live.LivePosition);
        // From slide 2 the nearest chorus ahead is slide 3.
        live.JumpTo(Part("part/chorus"));
        Assert.Equal(3, live.LivePosition);
        // From slide 3 no chorus is ahead, so the jump goes back to slide 1.
        live.JumpTo(Part("part/chorus"));
        Assert.Equal(1, live.LivePosition);
        // No slide has the key z and no group is a bridge. Since GoToHotKey returns false, JumpTo
        // is called as well.
        Assert.False(live.GoToHotKey("z") || live.JumpTo(Part("part/bridge")));
        // The key was set as "A", so typing "a" shows hot keys match without regard to case.
        Assert.True(live.GoToHotKey("a"));
        Assert.Equal((0, "주 하나님 지으신"), (live.LivePosition, (string)live.Scene()["slide"]!["boxes"]![0]!["text"]!));
    }

    /// J32: a background clicked and a media playlist played go up, the playlist moving on as a clip ends;
    /// 모두 지우기 takes them all down.
    [Fact]
    public void PlayedMediaGoesUpAndClearAllTakesItDown()
    {
        using var library = Library();
        var live = new LiveSession(library);
        var photo = new MediaCue(Path.Combine(folder, "배경.jpg"), false, "image", true, 1, "loop", "fill");
        string[] clips = [Path.Combine(folder, "광고.mp4"), Path.Combine(folder, "광고 2.mp4")];

        live.SetBackground(photo);
        live.PlayInSequence(clips, 0);
        // The queue counts the playing clip too: two while the first clip plays.
        Assert.Equal((photo, clips[0], 2), (live.Background, live.PlayingVideo!.Path, live.MediaQueue.Count));
        live.ForegroundEnded();
        // When the first clip ends, the second comes up and one entry is left.
        Assert.Equal((clips[1], 1), (live.Foreground!.Path, live.MediaQueue.Count));

        live.ClearAll();
        Assert.Equal((null, null, 0), (live.Background, live.Foreground, live.MediaQueue.Count));
    }

    /// J28: auto-advance keeps what the popup set, and each tick once its seconds have passed turns to the next
    /// slide, back to the first after the last while it loops; before then a tick does nothing.
    [Fact]
    public void AutoAdvanceStepsOnTicks()
    {
        using var library = Library();
        var path = library.NewSong(new NewSongRequest("주 하나님 지으신 모든 세계", "주 하나님 지으신 모든 세계\n\n내 영혼이 찬양하네"));
        var at = DateTimeOffset.UnixEpoch;
        var live = new LiveSession(library, () => at);
        live.Open(path);
        live.GoLive(0);

        live.AutoAdvanceSeconds = 5;
        live.AutoAdvanceOn = true;
        // Looping is on although the test never set it.
        Assert.Equal((true, 5, true), (live.AutoAdvanceOn, live.AutoAdvanceSeconds, live.AutoAdvanceLoops));
        at = at.AddSeconds(4);
        // At 4 s the 5-second wait has not passed.
        Assert.False(live.AutoAdvanceTick());
        at = at.AddSeconds(1);
        Assert.True(live.AutoAdvanceTick());
        Assert.Equal(1, live.LivePosition);
        at = at.AddSeconds(5);
        // From the last slide (1), looping goes back to slide 0, and auto-advance stays on.
        Assert.True(live.AutoAdvanceTick());
        Assert.Equal((0, true), (live.LivePosition, live.AutoAdvanceOn));
    }

    /// J27: the stopwatch counts only while it runs, its seconds banked across a pause; a paused countdown holds
    /// what was left, and resumed runs on from it.
    [Fact]
    public void StopwatchBanksItsRunsAndAPausedCountdownHolds()
    {
        using var library = Library();
        var at = DateTimeOffset.UnixEpoch;
        var live = new LiveSession(library, () => at);

        live.StartStopwatch();
        live.StartCountdown(TimeSpan.FromMinutes(5));
        at = at.AddMinutes(1);
        live.PauseStopwatch();
        live.PauseCountdown();
        at = at.AddMinutes(10);
        // The stopwatch banked its 1 minute, and the countdown holds 5 − 1 = 4 through the 10
        // paused minutes.
        Assert.Equal((TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(4)), (live.StopwatchElapsed, live.CountdownLeft));
        live.StartStopwatch();
        live.ResumeCountdown();
        at = at.AddMinutes(1);
        // One more running minute gives 1 + 1 = 2 on the stopwatch and 4 − 1 = 3 on the countdown.
        Assert.Equal((TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(3)), (live.StopwatchElapsed, live.CountdownLeft));
        live.ResetStopwatch();
        // After a reset the stopwatch reads null, not zero.
        Assert.Null(live.StopwatchElapsed);
    }

    /// J25: with no lyric on the air the chyron carries the operator's line, trimmed, and the scene the
    /// broadcast output draws holds it with the chosen key and place; a slide put live takes its place with its words.
    [Fact]
    public void BroadcastChyronCarriesTheLyricOnTheAirElseTheOperatorsLine()
    {
        using var library = Library();
        var path = library.NewSong(new NewSongRequest("주 하나님 지으신 모든 세계", "주 하나님 지으신 모든 세계\n\n내 영혼이 찬양하네"));
        var live = new LiveSession(library)
        {
            LiveCaption = "  오늘의 말씀: 요한복음 3장 ",
            Broadcast = new("blue", "top", "large"),
        };

        // The operator's line is sent with spaces trimmed from both ends.
        Assert.Equal("오늘의 말씀: 요한복음 3장", live.BroadcastText());
        var chyron = live.Scene()["broadcast"]!;
        Assert.Equal(("오늘의 말씀: 요한복음 3장", "blue", "top"), ((string)chyron["text"]!, (string)chyron["key"]!, (string)chyron["position"]!));

        live.Open(path);
        live.GoLive(1);
        // Once a slide is on the air, its words replace the operator's line in the chyron.
        Assert.Equal("내 영혼이 찬양하네", (string)live.Scene()["broadcast"]!["text"]!);
    }

    /// The service countdown's look says which screens show it, and a bad look read from a file is mended.
    [Fact]
    public void ServiceCountdownLookChoosesItsScreens()
    {
        // Sane mends the unknown corner to center and Size 3 to 0.35, trims EndText, and leaves
        // the zero behaviour as hold.
        var look = CountdownLook.Sane(new CountdownLook { Screens = "audience", Corner = "나중에", Size = 3, EndText = " 예배를 시작합니다 " });

        // With Screens set to audience, only the first call gets countdownHere true.
        var audience = look.Apply(new(), true);
        var stage = look.Apply(new(), false);

        Assert.True(audience["countdownHere"]!.GetValue<bool>());
        Assert.False(stage["countdownHere"]!.GetValue<bool>());
        Assert.Equal(("center", 0.35), (look.Corner, look.Size));
        Assert.Equal(("예배를 시작합니다", "hold"), (audience["endText"]!.GetValue<string>(), audience["zero"]!.GetValue<string>()));
    }

    /// J27: the look the settings save, put in the corner with a slide to show at zero, keeps its zero
    /// action as the live session takes it; made big it is mended to the look's range and lays out the
    /// clock; an action the session does not know does nothing.
    [Fact]
    public void ServiceLookKeepsItsZeroActionThroughTheSession()
    {
        using var library = Library();
        var live = new LiveSession(library);
        // InCorner puts the look in the top-right corner, small, keeping the zero slide as given.
        var look = CountdownLook.InCorner(new CountdownLook { ZeroAction = "slide", ZeroPath = "a.pro6", ZeroSlideId = "S", ZeroTitle = "주 하나님 지으신 모든 세계", ZeroNumber = 3 });

        live.ServiceLook = look;
        Assert.Equal(("topRight", false, "주 하나님 지으신 모든 세계 3번 슬라이드 띄우기"), (live.ServiceLook.Corner, live.ServiceLook.IsBig, live.ServiceLook.ZeroLabel));

        // The session mends Size 0.5 down to 0.35 as the look is set. A big look lays the clock
        // out centred with its label above.
        live.ServiceLook = CountdownLook.Big(live.ServiceLook) with { Size = 0.5 };
        var clock = live.ServiceLook.Apply(new(), true);
        Assert.True(live.ServiceLook.IsBig);
        Assert.Equal(("center", 0.35, "above", "S"), ((string)clock["countdownCorner"]!, (double)clock["scale"]!, (string)clock["labelPlace"]!, live.ServiceLook.ZeroSlideId));

        // The session does not know the action "jump", so the label reads 없음.
        live.ServiceLook = look with { ZeroAction = "jump" };
        Assert.Equal("없음", live.ServiceLook.ZeroLabel);
    }

    /// The check finds what would go wrong in the service: no output on, a linked folder gone, a file
    /// of the plan missing — and what it reads of a song that is there says nothing.
    [Fact]
    public void ServiceCheckNamesWhatThePlanLacks()
    {
        using var library = Library();
        var song = Path.Combine(folder, "주 하나님 지으신 모든 세계.pro6");
        // An empty song file exists. Whatever is read from it must add no finding.
        File.WriteAllText(song, "");
        var plan = new Playlist
        {
            Name = "주일 2부 예배",
            Items =
            [
                new PlaylistItem { Kind = "song", Path = song, Title = "주 하나님 지으신 모든 세계" },
                new PlaylistItem { Kind = "media", Path = Path.Combine(folder, "광고.mp4"), Title = "광고" },
            ],
        };

        var findings = ServiceCheck.Run(new ServiceCheckInput(2, false, folder, [Path.Combine(folder, "없는 폴더")], plan), library);

        // Findings come in this order: output, then linked folders, then plan files. The song that
        // exists gives none.
        Assert.Equal(
            [
                (CheckSeverity.Warning, "송출이 시작되지 않았습니다"),
                (CheckSeverity.Failure, "연결한 폴더를 찾을 수 없습니다"),
                (CheckSeverity.Failure, "파일이 없습니다: 광고"),
            ],
            findings.Select(f => (f.Severity, f.Title)));
    }

    /// With one screen and no plan, or with an empty plan, the check says so and goes no further.
    [Fact]
    public void ServiceCheckStopsAtAMissingOrEmptyPlan()
    {
        using var library = Library();

        var none = ServiceCheck.Run(new ServiceCheckInput(1, false, Path.Combine(folder, "없는 미디어"), [], null), library);
        var empty = ServiceCheck.Run(new ServiceCheckInput(2, true, folder, [], new Playlist { Name = "수요 예배" }), library);

        // One screen, a missing media folder and no plan each give a finding, and the check stops
        // there.
        Assert.Equal(["외부 디스플레이가 없습니다", "미디어 폴더를 찾을 수 없습니다", "플레이리스트가 선택되지 않았습니다"], none.Select(f => f.Title));
        // An empty plan gives only its own finding, even with two screens and the output on.
        Assert.Equal(["'수요 예배'이(가) 비어 있습니다"], empty.Select(f => f.Title));
    }

    /// The stream is slow only over five seconds of readings with more than 5% of frames late; a
    /// reconnect restarts the counters and the old readings go.
    [Fact]
    public void StreamPaceIsSlowAfterFiveSecondsOfLateFrames()
    {
        var pace = new StreamPace();
        var start = DateTimeOffset.UnixEpoch;

        pace.Add(start, 0, 0);
        pace.Add(start.AddSeconds(4), 90, 10);
        Assert.Equal(0.1, pace.LateShare, 6);
        // Four seconds of readings is under five, so 10% late is not yet slow.
        Assert.False(pace.IsSlow);
        pace.Add(start.AddSeconds(5), 190, 10);
        // At five seconds the late count has not grown, so the pace is still not slow.
        Assert.False(pace.IsSlow);
        pace.Add(start.AddSeconds(6), 280, 20);
        Assert.True(pace.IsSlow);

        // The counters dropped below the last reading (30 < 280), which marks a reconnect. The old
        // readings are dropped and the share goes back to 0.
        pace.Add(start.AddSeconds(7), 30, 0);
        Assert.Equal(0, pace.LateShare);
        Assert.False(pace.IsSlow);
    }


    /// J1, J24: at the first start the stage layouts are seeded with the preset the settings name, which
    /// ApplyStageLayout hands to the stage, and kept for the next start.
    [Fact]
    public void FirstStartSeedsTheStageLayoutTheSettingsName()
    {
        var file = Path.Combine(folder, "stage-layouts.json");
        using (var layouts = new StageLayouts(file))
        {
            // A new file starts with one layout, the leader preset. It is written out so the
            // second StageLayouts reads it back.
            var seeded = Assert.Single(layouts.Layouts);
            Assert.Same(seeded, layouts.Layouts.FirstOrDefault(l => l.Name == StageLayouts.PresetName("leader")));
            Assert.NotEmpty(seeded.ToScene()["widgets"]!.AsArray());
        }
        Assert.Equal(StageLayouts.PresetName("leader"), Assert.Single(new StageLayouts(file).Layouts).Name);
    }

    /// J24: the settings' stage layouts — a copy made, the original deleted but never the last one,
    /// what is left read back at the next start and handed to the stage as its scene.
    [Fact]
    public void StageLayoutsAreCopiedDeletedAndReadBack()
    {
        var file = Path.Combine(folder, "stage-layouts.json");
        File.WriteAllText(file, """[{"id":"A","name":"예배","widgets":[{"id":"w","kind":"clock","frame":{"column":0,"row":6,"width":4,"height":2}}]}]""");
        string copyId;
        using (var layouts = new StageLayouts(file))
        {
            var copy = layouts.Duplicate(layouts.Find("A")!, "예배 사본");
            copyId = copy.Id;
            // A copy gets fresh widget ids, so its widgets never share ids with the original's.
            Assert.NotEqual("w", copy.Widgets[0].Id);
            Assert.True(layouts.Delete("A"));
            // The copy is now the last layout, so deleting it is refused.
            Assert.False(layouts.Delete(copyId));
        }

        using var again = new StageLayouts(file);

        var scene = Assert.Single(again.Layouts).ToScene();
        Assert.Equal((copyId, "예배 사본"), (again.Layouts[0].Id, (string)scene["name"]!));
        Assert.Equal(("clock", 6), ((string)scene["widgets"]![0]!["kind"]!, (int)scene["widgets"]![0]!["frame"]!["row"]!));
    }

    /// J24: a widget added where the layout has room (the top-left when it has none), moved onto
    /// another and marked overlapping, the edit saved and read back at the next start.
    [Fact]
    public void StageWidgetIsPlacedMovedAndFoundOverlapping()
    {
        var file = Path.Combine(folder, "stage-layouts.json");
        File.WriteAllText(file, """[{"id":"A","name":"예배","widgets":[{"id":"w","kind":"clock","frame":{"column":0,"row":0,"width":4,"height":2}}]}]""");
        string added;
        using (var layouts = new StageLayouts(file))
        {
            var layout = layouts.Find("A")!;
            var widget = StageLayouts.Placed(layout, "nextSlide");
            added = widget.Id;
            // With the clock at columns 0–3, the new widget goes right beside it, the same 4×2
            // size.
            Assert.Equal(new GridSpot(4, 0, 4, 2), widget.Frame);
            // A clock covering the whole 12×8 grid leaves no room, so the new widget falls back to
            // the top-left.
            Assert.Equal(new GridSpot(0, 0, 4, 2), StageLayouts.Placed(layout with { Widgets = [new("x", "clock", new(0, 0, 12, 8))] }, "clock").Frame);

            // Moved to column 2, row 1, the widget overlaps the clock's columns 2–3 on row 1.
            var edited = layout with { Widgets = [.. layout.Widgets, widget with { Frame = new(2, 1, 4, 2) }] };
            Assert.True(edited.Overlapping.SetEquals(["w", added]));
            layouts.Update(edited);
        }

        using var again = new StageLayouts(file);

        var read = again.Find("A")!;
        Assert.Equal(("nextSlide", new GridSpot(2, 1, 4, 2)), (read.Widgets[1].Kind, read.Widgets[1].Frame));
        Assert.Equal(2, read.Overlapping.Count);
    }

    /// J30: the multiview's saved tiles, mended as the window opens (unknown, overlapping and off-grid ones
    /// dropped, the standard board when none is left), then a tile folded and put back on a free cell.
    [Fact]
    public void MultiviewKeepsSoundTilesAndPutsBackWhatFits()
    {
        // Only program survives. Clock is a kind the board does not know, preview overlaps program
        // at columns 6–7, and stage runs to column 13.
        var board = new MultiviewLayout([new("program", 6, 0, 6, 5), new("clock", 0, 0, 2, 2), new("preview", 5, 0, 3, 3), new("stage", 10, 6, 3, 2)]);

        Assert.Equal(["program"], board.Tiles.Select(t => t.Kind));
        // A board with no tile left after mending gets the standard one, and so does null. An
        // explicit empty list stays empty.
        Assert.Equal(MultiviewLayout.Standard, new MultiviewLayout([new("clock", 0, 0, 2, 2)]).Tiles);
        Assert.Equal(MultiviewLayout.Standard, new MultiviewLayout(null).Tiles);
        Assert.Empty(new MultiviewLayout([]).Tiles);

        Assert.True(board.Place("stage", 4, 6));                 // 3×3 runs off the grid: the 3×2 goes in
        Assert.Equal(new MultiviewTile("stage", 4, 6, 3, 2), board.Tiles[^1]);
        // A kind already on the board is refused.
        Assert.False(board.Place("stage", 0, 0));
        Assert.True(board.Place("preview", 5, 5));               // next to the stage only 2×1 is free
        Assert.Equal(new MultiviewTile("preview", 5, 5, 2, 1), board.Tiles[^1]);
        // Cell 11,4 lies inside program (columns 6–11, rows 0–4), so program is removed.
        Assert.True(board.Remove(board.Tiles.First(t => t.Covers(11, 4)).Kind));
        Assert.Equal(["program", "broadcast", "youtube"], board.Missing);
    }

    /// J30: a tile dragged onto free cells moves, or grows over its own; onto cells another tile
    /// takes, or left where it was, it is refused.
    [Fact]
    public void MultiviewTileMovesOnlyOntoFreeCells()
    {
        var board = new MultiviewLayout(MultiviewLayout.Standard);

        // Cell 9,5 is free on the standard board before youtube is moved there.
        Assert.True(board.IsFree(9, 5));
        Assert.True(board.Commit(new("youtube", 9, 5, 3, 3)));
        Assert.False(board.IsFree(9, 5));
        Assert.False(board.Commit(new("stage", 0, 5, 4, 3)));    // the broadcast tile takes column 3
        Assert.True(board.Commit(new("broadcast", 3, 5, 6, 3))); // over its own cells and the ones youtube left
        // A tile committed where it already is counts as a refusal.
        Assert.False(board.Commit(board.Tiles[0]));
        Assert.Equal(new MultiviewTile("broadcast", 3, 5, 6, 3), board.Tiles.Single(t => t.Kind == "broadcast"));
    }

    /// The desk's message values, noting each time a step reads one.
    private sealed class MessageValues(List<string> heard) : IReadOnlyDictionary<string, string>
    {
        /// <summary>
        /// The only value is the one {교회} asks for. Every read through TryGetValue is noted as
        /// "message".
        /// </summary>
        private readonly Dictionary<string, string> values = new() { ["교회"] = "사랑의교회" };

        public bool TryGetValue(string key, [MaybeNullWhen(false)] out string value)
        {
            heard.Add("message");
            return values.TryGetValue(key, out value);
        }

        public string this[string key] => values[key];
        public IEnumerable<string> Keys => values.Keys;
        public IEnumerable<string> Values => values.Values;
        public int Count => values.Count;
        public bool ContainsKey(string key) => values.ContainsKey(key);
        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => values.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => values.GetEnumerator();
    }
}
