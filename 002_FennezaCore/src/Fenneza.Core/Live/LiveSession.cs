using System.Text.Json.Nodes;
using Fenneza.Captions;
using Fenneza.Diagnostics;
using Fenneza.Library;
using Fenneza.Media;
using Fenneza.Text;
using Fenneza.Engine;

namespace Fenneza.Live;

// The song, where we are in it, what a cue says, and how to change it.
//
// EngineLive is a fine-grained state store: each slice notifies alone (ADR-0030) and
// exposes no collections, so the session keeps only what is not state, keeps its mirror
// in step in one place, and leaves no command path that edits the record unnotified.

public sealed partial class LiveSession(SongLibrary library, Func<DateTimeOffset>? clock = null)
{
    SongLibrary library = library;
    /// <summary>
    /// Every time sent to the engine comes from this clock; the timeline uses DateTimeOffset.Now
    /// instead.
    /// </summary>
    readonly Func<DateTimeOffset> now = clock ?? (() => DateTimeOffset.UtcNow);
    readonly EngineLive core = new();
    string transitionStyle = "dissolve";
    /// <summary>
    /// This is the slide on the air, cloned at arrival. The tuple below names its deck path and its
    /// row in Song.Slides, not a position in Order.
    /// </summary>
    JsonNode? sentSlide;
    (string Deck, int Row)? sent;
    (SongDetail Song, IReadOnlyList<int> Order, int Time)? sentFrom;
    /// <summary>
    /// Resolved at each arrival; transitionStyle is only the settings' fallback.
    /// </summary>
    string transition = "dissolve";
    double? songSeconds;
    CountdownLook serviceLook = new();
    public const string ServiceCountdown = "시작까지";
    /// <summary>
    /// Set while an auto-advance tick sends, so that send does not reschedule.
    /// </summary>
    bool autoTicking;
    public const string KoreanEnglishLineId = "6B0E1A2D-0000-4E1D-8000-0000000000E1";
    string? sentTranslation;
    ClockLook clockStyle = new();
    /// <summary>
    /// The last scene the engine built, handed out again when a build fails.
    /// </summary>
    JsonObject lastScene = new() { ["black"] = false };
    /// <summary>
    /// Layers in constructor order: background, media, words, props, message, clock, logo.
    /// </summary>
    public static readonly IReadOnlyList<(string Name, Layers Layers)> Looks = new[]
    {
        ("기본", new Layers(true, true, true, true, true, true, true)),
        ("가사 숨김", new Layers(true, true, false, true, true, true, true)),
        ("배경 끄기", new Layers(false, true, true, true, true, true, true)),
        ("가사만", new Layers(false, false, true, false, true, true, false)),
    };

    /// <summary>
    /// This is the closed set that TransitionStyle and lyric cues are checked against; anything
    /// else falls back.
    /// </summary>
    static readonly HashSet<string> Transitions = new() { "dissolve", "rise", "push", "zoom" };

    /// Which transitions the service offers (ADR-0069). Removing one requires every saved
    /// song that uses it to be re-saved: the schema's closed set rejects an unknown name
    /// outright, and an order filed under an invalid value is skipped until it is saved again.
    public string TransitionStyle { get => transitionStyle; set => transitionStyle = Transitions.Contains(value) ? value : "dissolve"; }
    public SongDetail? Song { get; private set; }

    /// <summary>
    /// Positions map to slide rows; a row appears more than once when the arrangement repeats it.
    /// </summary>
    public IReadOnlyList<int> Order { get; private set; } = Array.Empty<int>();
    public Arrangement? Arrangement { get; private set; }

    /// Lifted from a lyric when it is the one on the air (ADR-0002): Show builds its scene
    /// from this lyric, so the layers can change without the audience moving on.
    public int? LivePosition
    {
        get => core.State.Live;
        private set
        {
            var before = core.State.Live;
            // An unchanged value sends nothing and does not reschedule.
            if (before == value) return;
            core.Send(new { live = value });
            RescheduleAutoAdvance();
        }
    }

    /// One surface moves at a time, and it is shared rather than running apart (ADR-0029):
    /// switching a desk moves the cue the staged mix would change, so it can never be picked
    /// on a desk nobody is seeing, and the mix always refers to a cue its desk is showing.
    public bool PreviewMode { get => core.State.PreviewMode; set => core.Send(new { previewMode = value }); }
    public int? PreviewPosition { get => core.State.Preview; private set => core.Send(new { preview = value }); }
    /// The clear spray belongs to the deck being built, not to the one on the air: stripping
    /// the stage for the next service clears the clear spray too (ADR-0066).
    public bool PreviewBlank { get => core.State.PreviewBlank; private set => core.Send(new { previewBlank = value }); }
    public bool IsCleared { get => core.State.Cleared; private set => core.Send(new { cleared = value }); }
    public bool IsBlack { get => core.State.Black; private set => core.Send(new { black = value }); }

    public bool IsOutputLocked { get => core.State.Locked; private set => core.Send(new { locked = value }); }

    // Locking kept deck edits out of the air live set, so a stray Enter cannot disturb it.
    // Every send and every look rule consults the same flag now.
    public void ToggleOutputLock() => core.Send("toggleLock");

    public event Action? LockRefused;

    /// <summary>
    /// This is not a plain read: a locked output raises LockRefused every time it is asked.
    /// </summary>
    bool Locked()
    {
        if (!IsOutputLocked) return false;
        LockRefused?.Invoke();
        return true;
    }

    public bool ShowsLogo { get => core.State.ShowsLogo; private set => core.Send(new { showsLogo = value }); }

    /// The logo corner image (ADR-0039), and the surface the scene paints it on.

    public string? Logo { get; set; }

    /// The photo behind the song (ADR-0020): outlives a verse but not a song, and belongs
    /// to no verse (ADR-0015). A video is allowed, looping and muted.
    public Fenneza.Library.MediaCue? Background => core.State.Background;

    public Fenneza.Library.MediaCue? Clip => core.State.Clip;

    /// What a browser played raw asked for, until it is published to the stage (ADR-0039).
    public Fenneza.Library.MediaCue? Foreground => core.State.Foreground;

    public bool ShowsClock => core.State.ShowsClock;

    /// The countdown: a target in wall-clock time (ADR-0005). Comparisons stay on the
    /// engine's millisecond line (ADR-0033); these present back as clock times and spans.
    public DateTimeOffset? CountdownTarget =>
        core.State.CountdownTarget is double t ? DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(t * 1000)) : null;

    /// While paused, the seconds it would stop on. `TimeSpan.MaxValue` parks it (ADR-0036).
    public TimeSpan? CountdownPaused =>
        core.State.CountdownPaused is double s ? TimeSpan.FromSeconds(s) : null;

    /// The message laid over the image (ADR-0021); present until cleared. It may be
    /// Korean and is not typed (IBus, ADR-0017).
    public string? Message
    {
        get => core.State.Message;
        private set => core.Send(new { message = value });
    }

    /// The stage's layout (ADR-0052): the shipped blocks the song's role resolves to
    /// (Output.json's "stages"), or a per-song override — a full arrangement
    /// the settings stage designer made instead of any block.
    public string StageLayout { get; set; } = "leader";
    /// The per-song override layout, when there is one.
    public JsonObject? StageLayoutMade { get; set; }
    /// The band's message (ADR-0062): typed on Show's Messages side, shown on the
    /// stage for every surface whose layout asks for it (the shipped
    /// "leader" has a full-width band).
    public string? StageMessage { get; set; }
    public string? MessageStyle => core.State.MessageStyle;

    /// The image corner watermark over a transition (ADR-0037) — settings, not state.
    public bool Watermark { get; set; }
    public double TransitionSeconds { get; set; } = 0.4;
    public IReadOnlyList<string> Problems { get; private set; } = Array.Empty<string>();
    public bool AnythingSent => sentSlide != null;

    public void Open(string path)
    {
        // Auto-advance and the timeline stop before the song changes. The arrangement resets so
        // the new song opens in its own slide order.
        AutoAdvanceOn = false;
        StopTimeline();
        Song = library.Song(path);
        Arrangement = null;
        Reorder();
        // In preview the first lyric is staged, or none for an empty song.
        if (PreviewMode) { PreviewPosition = Order.Count > 0 ? 0 : null; PreviewBlank = false; }
    }

    /// Re-read the song from disk, keeping what is on the air where the edit left it: the
    /// slide by id, the time it is in (so a repeat keeps its place), and its arrangement by
    /// id. An edit must change what the open song is, never what the audience sees.
    public void Reload()
    {
        if (Song == null) return;
        // The sent slide's id and the live occurrence are taken before re-reading, because rows
        // may shift in the new file.
        var shown = sent is (var deck, var row) && deck == Song.Path && row < Song.Slides.Count
            ? Song.Slides[row].Id : null;
        // This is which time the live row is being read: order [0, 1, 0, 2] live at position 2
        // gives 2. With nothing live it is 1.
        var time = LivePosition is int at && at < Order.Count ? TimeAt(at) : 1;
        var arrangement = Arrangement?.Id;
        Song = library.Song(Song.Path);
        if (shown != null && sent is (var currentDeck, _) && currentDeck == Song.Path)
        {
            var found = Song.Slides.Select((slide, index) => (slide, index)).FirstOrDefault(p => p.slide.Id == shown);
            // If the id is gone, the sent row stays as it was.
            if (found.slide != null) sent = (Song.Path, found.index);
        }
        Arrangement = Song.Arrangements.FirstOrDefault(a => a.Id == arrangement);
        Reorder();
        // Reorder linked the live lyric to the row's first occurrence. This moves it to the same
        // repeat, and leaves it at the first when the new order has fewer.
        if (time > 1 && sent is (var backDeck, var backRow) && backDeck == Song.Path)
        {
            var occurrences = Order.Select((index, position) => (index, position))
                .Where(p => p.index == backRow).Select(p => p.position).ToList();
            if (occurrences.Count >= time) LivePosition = occurrences[time - 1];
        }
        // The sent song view and translation are refreshed only when that row still holds the same
        // slide.
        if (shown != null && sent is (var sd, var sr) && sr < Song.Slides.Count && Song.Slides[sr].Id == shown && LivePosition is int sp)
        {
            sentFrom = (Song, Order, sp);
            sentTranslation = Song.Slides[sr].Translation;
        }
    }

    /// Push what Live believes about the open song into the engine (ADR-0030): the order,
    /// which lyric is on the air, the blanks, and the look cue that names a lyric.
    void SyncSong()
    {
        // With no song open, close is sent so the engine drops its copy too.
        if (Song == null) { core.Send("close"); return; }
        core.Send(new { open = new { song = EngineSong(Song), order = Order } });
    }

    /// The song as the engine has it (ADR-0063): slides as ids and text and nothing
    /// else — groups only to be counted, the media and hotkeys it never read.
    static object EngineSong(SongDetail song) => new
    {
        slides = song.Slides.Select(s => new { id = s.Id, text = s.Text, group = s.Group,
            background = s.Background, clip = s.Clip, hotKey = s.HotKey }),
        groups = song.Groups.Select(g => g.Name),
        path = song.Path,
    };

    /// 1 when `position` is the first time this song reads it (a repeat answers 2).
    int TimeAt(int position) =>
        Order.Take(position + 1).Count(i => i == Order[position]);

    /// <summary>
    /// Returns the position of the time-th occurrence of a slide id, counted from 1 and clamped to
    /// the last. Order [0, 1, 0], row 0, time 5 gives position 2. An id not found, or not in the
    /// order, gives null. Song must be open.
    /// </summary>
    int? Find(string id, int time)
    {
        var index = Song!.Slides.ToList().FindIndex(slide => slide.Id == id);
        var occurrences = Order.Select((at, position) => (at, position))
            .Where(p => p.at == index).Select(p => p.position).ToList();
        return index >= 0 && occurrences.Count > 0 ? occurrences[Math.Min(time, occurrences.Count) - 1] : null;
    }

    /// ADR-0028 case-insensitive path equality: `old` may be the casing the bus captured
    /// while `new` carries the filesystem's own, and ordinal compare would drop the session.
    static bool SamePath(string? a, string? b) =>
        a != null && b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// A song was renamed on disk (ADR-0028). Follow it: a session that lost its path
    /// keeps nothing of the song — the staged pick, the sent lyric, the arrangement, and
    /// the engine's live id all named the old path. `sent` is a tuple the record would
    /// not carry alone, so its path travels with the Moved notification. Re-open the
    /// song under its new path and find the arrangement and the live lyric by id, the way
    /// Reload does; the staged mix and the key hold ride here the way Close wipes them.
    public void Moved(string from, string to)
    {
        // sent is renamed even when the open song is another, since it can name a deck no longer
        // open.
        if (sent is (var sentDeck, var sentRow) sd && SamePath(sentDeck, from)) sent = (to, sentRow);
        core.Send(new { moved = new { from, to } });
        // Nothing else changes when the open song is not the one moved.
        if (Song == null || !SamePath(Song.Path, from)) return;
        var arrangement = Arrangement?.Id;
        var live = LivePosition;
        var back = PreviewPosition;
        Song = library.Song(to);
        Arrangement = Song.Arrangements.FirstOrDefault(a => a.Id == arrangement);
        // Order is set directly rather than through Reorder, so the live position carries over by
        // index instead of being looked up from sent.
        Order = Arrangement?.Order ?? Enumerable.Range(0, Song.Slides.Count).ToList();
        // The engine holds the song under its old path: resend the new path with the same
        // order before the live id is looked up in it.
        SyncSong();
        // Order is the arrangement's now: the surviving position may sit where it no
        // longer meant anything, so the ADR-0036 amendments apply again.
        LivePosition = live is int sp && sp < Order.Count ? sp : null;
        // The staged position is kept under the same bound.
        PreviewPosition = back is int pp && pp < Order.Count ? pp : null;
        // sentFrom follows only when it named the moved song.
        if (sentFrom is (var deck, var order, var time) sf && SamePath(deck.Path, from))
            sentFrom = (Song, Order, time);
    }

    public void Close()
    {
        // Auto-advance and the timeline stop first, and the engine hears close before the
        // positions are cleared. sent and sentFrom are left as they are.
        AutoAdvanceOn = false;
        StopTimeline();
        Song = null;
        Arrangement = null;
        Order = Array.Empty<int>();
        SyncSong();
        LivePosition = null;
        PreviewPosition = null;
        PreviewBlank = false;
    }

    public void UseArrangement(string id)
    {
        if (Song == null) return;
        // An id the song lacks falls back to the plain slide order.
        Arrangement = Song.Arrangements.FirstOrDefault(a => a.Id == id);
        Reorder();
    }

    void Reorder()
    {
        // Without an arrangement, the order is every slide once, 0 to Count - 1. Song must be
        // open.
        Order = Arrangement?.Order ?? Enumerable.Range(0, Song!.Slides.Count).ToList();
        SyncSong();
        // A staged position past the end moves to the last one, or to none when the order is
        // empty.
        if (PreviewPosition is int p && p >= Order.Count) PreviewPosition = Order.Count > 0 ? Order.Count - 1 : null;
        // The live lyric is found again by its row, at its first occurrence: order [2, 0, 1] with
        // row 0 sent gives position 1. A row the order lacks clears it.
        LivePosition = sent is (var d, var r) s && d == Song!.Path && Order.Contains(r)
            ? Order.ToList().IndexOf(r) : null;
    }

    public event Action<SlideInfo>? Arrived;

    /// A song goes on the air: its detail carries the people under the right headings
    /// (ADR-0015).
    public event Action<SongDetail>? Sung;

    /// Go Live (ADR-0004, ADR-0023): called from Preview and lifts the lyric to the air.
    public bool GoLive(int position) => Send(position, false);

    bool Send(int position, bool resent)
    {
        // No song, or a position out of range, answers false before the engine hears anything.
        if (Song == null || position < 0 || position >= Order.Count) return false;
        // The engine owns the output lock; a refusal shows as a change in its count.
        var refusals = core.State.LockRefusals;
        // This keeps an unchanged position from rescheduling auto-advance.
        var was = core.State.Live;
        core.Send(new { send = position });
        if (core.State.LockRefusals != refusals)
        {
            // A resend stays silent on refusal; only an operator's send raises LockRefused.
            if (!resent) LockRefused?.Invoke();
            return false;
        }
        if (was != position) RescheduleAutoAdvance();

        return Arrive(position, resent);
    }

    /// Put the lyric up. The send drove the engine already; this keeps Live's bookkeeping
    /// step for step as ADR-0036 worked it.
    bool Arrive(int position, bool resent)
    {
        if (Song == null || position < 0 || position >= Order.Count) return false;
        var row = Order[position];
        var (slide, problems) = library.Scene(Song.Path, row);
        var slideInfo = Song.Slides[row];
        // People are folded in only on arrival (ADR-0015): a repeat sends what was left,
        // because the deck may have been edited since.
        var fresh = !(sent is (var deck, var at) && deck == Song.Path && at == row);
        // fresh is worked out before sent is overwritten below. The slide node is cloned so what
        // is on the air does not follow the library's copy, and it is stamped with the lyric's id.
        sentSlide = slide["slide"]?.DeepClone();
        if (sentSlide is JsonObject sentObject) sentObject["id"] = slideInfo.Id;
        sentTranslation = slideInfo.Translation;
        sent = (Song.Path, row);
        sentFrom = (Song, Order, position);
        // A lyric cue names the look here ("the prayer goes up in bold"), the transition
        // between songs sits on the song, and the rest falls back on the settings.
        transition = slideInfo.Transition is string cued && Transitions.Contains(cued) ? cued
            : Song.Transition?.Style is string songStyle && Transitions.Contains(songStyle) ? songStyle
            : TransitionStyle;
        // Song seconds are clamped to 0..3, so 5 becomes 3. A song without its own seconds leaves
        // null, and the scene then uses TransitionSeconds.
        songSeconds = Song.Transition?.Seconds is double seconds ? Math.Clamp(seconds, 0, 3) : null;
        Problems = problems;
        // Songs in the 성경 category and image decks raise no Sung.
        if (Song.Category != "성경" && !Song.IsImageDeck) Sung?.Invoke(Song);
        // This fires only for a fresh lyric with audio or a music action, so a resend of the same
        // row does not replay it.
        if (fresh && (slideInfo.Audio != null || slideInfo.MusicAction != null)) Arrived?.Invoke(slideInfo);
        // A resend is not a new cue for the timeline.
        if (!resent) TimelineSawSlide(position);
        return true;
    }

    /// An explicit command from the deck window: move only when the output takes it.
    /// The engine runs the rule (ADR-0064) and answers whether the lyric moved; this
    /// keeps Preview's bookkeeping and announces what is on the air now.
    bool Rule(object command)
    {
        // The whole state is taken before the command so each counter can be compared after it.
        var before = core.State;
        core.Send(command);
        // The engine counts refusals in its own slice: name the refusal separately
        // so the deck window says it rather than re-deriving the lock.
        if (core.State.LockRefusals != before.LockRefusals) LockRefused?.Invoke();
        if (core.State.Live != before.Live) RescheduleAutoAdvance();
        // Moved means the engine counted a send, not that the position differs, so sending the
        // same lyric again still arrives.
        var moved = core.State.Sends != before.Sends;
        if (moved && core.State.Live is int on) Arrive(on, false);
        return moved;
    }

    public bool Select(int position) => Rule(new { select = position });

    public void StageBlank()
    {
        if (PreviewMode) core.Send("stageBlank");
    }

    /// What is staged on the air, across the window's round trips (ADR-0040).
    public Fenneza.Library.MediaCue? StagedBackground => core.State.StagedBackground;

    public Fenneza.Library.MediaCue? StagedMedia => core.State.StagedMedia;
    /// The staged countdown, across its round trip (ADR-0040): length when it is a span,
    /// target when it is a time — at most one of the two.
    public (TimeSpan? Length, DateTimeOffset? Until)? StagedCountdown
    {
        get
        {
            var c = core.State.StagedCountdown;
            if (c is null) return null;
            TimeSpan? length = c.Length is double s ? TimeSpan.FromSeconds(s) : null;
            DateTimeOffset? until = c.Until is double u ? DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(u * 1000)) : null;
            return (length, until);
        }
    }

    /// A background rule (ADR-0003): outlives verses, belongs to no verse. The engine
    /// keeps the staged layer (ADR-0040).
    public void StageBackground(Fenneza.Library.MediaCue cue) => core.Send(new { stageBackground = cue });

    public void StageMedia(Fenneza.Library.MediaCue cue) => core.Send(new { stageMedia = cue });

    public void StageCountdown(TimeSpan length) => core.Send(new { stageCountdown = new { length = length.TotalSeconds } });

    public void StageCountdown(DateTimeOffset until) => core.Send(new { stageCountdown = new { until = Seconds(until) } });

    /// The word the audience sees beside the service countdown (ADR-0045); it starts
    /// as 시작까지, and an empty word sends no label. The staged + live mirrors stay
    /// (ADR-0048): a change to the word restarts the shown countdown so it paints at once.
    public string ServiceCountdownLabel { get; set; } = ServiceCountdown;

    /// Stage the service countdown: either a distinct length ("start in N") or a word
    /// and an end time ("시작까지") — never both (ADR-0074).
    public void StageServiceCountdown(DateTimeOffset until, TimeSpan? length = null)
    {
        var word = ServiceCountdownLabel.Trim();
        string? label = word != "" ? word : null;
        core.Send(length is { } s
            ? new { stageCountdown = new { length = (double?)s.TotalSeconds, until = (double?)null, label, service = true } }
            : new { stageCountdown = new { length = (double?)null, until = (double?)Seconds(until), label, service = true } });
    }

    /// Whether the staged countdown is the service's (ADR-0045): both stages read it
    /// so the countdown shows in every window, and either may undo a staging
    /// (ADR-0048 · F33).
    public bool IsServiceCountdownStaged => core.State.StagedCountdown?.Service == true;

    /// Whether the countdown running (or paused) is the service's own.
    public bool IsServiceCountdown => core.State.CountdownService;

    /// Whether a countdown is up, running or paused.
    public bool ShowsCountdown => core.State.CountdownTarget is not null || core.State.CountdownPaused is not null;

    /// The service countdown's size and corners (ADR-0073): audience and stage each
    /// their own. Read when the service countdown is toggled onto the air or staged;
    /// a live one updates as the fields move.
    public CountdownLook ServiceLook { get => serviceLook; set => serviceLook = CountdownLook.Sane(value); }

    /// Undo the staged cue.
    public void ClearStaged() => core.Send("clearStaged");

    /// The stage's slide layer is the reservation (ADR-0072) — clearing it frees the
    /// half of the surface it held for free, in the preview and on the stage both.
    public void ClearStagedSlide()
    {
        PreviewPosition = null;
        PreviewBlank = false;
    }

    /// What the staged cue plays and whether it should cover the stage: the media
    /// layer's clip when there is one (full cover), else the background's (looping,
    /// under the slides). Both surfaces mirror it — a cued video is something the
    /// audience gets to see, not just a preview thumbnail.
    public (string Path, bool Full)? StagedClip
    {
        get
        {
            var cue = StagedMedia ?? StagedBackground;
            return cue is { Kind: "video" } ? (cue.Path, (cue.Fit ?? "fill") == "fill") : null;
        }
    }

    /// GO: within the preview, the staged slide (or blank) becomes what the audience sees.
    /// TAKE does what GO does (ADR-0002 as amended, ADR-0038): a client's ⏎ must mean the one
    /// thing the operator's ⏎ means, so both enter the one door below rather than each
    /// rebuilding it from notifications.
    public bool Take()
    {
        // Outside preview there is nothing staged to take.
        if (!PreviewMode) return false;
        var takes0 = core.State.Takes;
        // Any change to the staged pick counts a take (ADR-0030) — countdown,
        // stage, slide, blank — so the engine compares states, not whether the
        // lyric moved.
        if (Rule(new { take = new { at = Seconds(now()) } }))
            return true;
        // A take that changed only staged state, without moving the lyric, still answers true
        // through the Takes counter.
        return core.State.Takes != takes0;
    }

    /// The "다음" key drives wherever it stands (ADR-0040 · C1): preview follows
    /// the script (TAKE); otherwise it moves the lyric on the air forward.
    public bool Advance() => PreviewMode ? Take() : Rule("next");

    // -- Walk the deck (ADR-0069) ---------------------------------------------

    /// Jump to the nearest occurrence of a part; answers whether a jump happened.
    public bool JumpTo(PartKind part)
    {
        // A verse jump names its number, while any other part goes by its kind string. The answer
        // is whether the engine counted a jump.
        object? kind = part.Kind == "verse" ? new { verse = part.Verse } : part.Kind;
        var j = core.State.Jumps;
        Rule(new { jump = kind });
        return core.State.Jumps != j;
    }

    /// A part's shortcut letter: forward first; behind only when nothing sits
    /// ahead, so a cut's letter still answers at the end of a walk (ADR-0069,
    /// amended). A letter naming no part says nothing — first letter wins.
    public bool PartKey(char key)
    {
        var j = core.State.Jumps;
        Rule(new { partKey = key.ToString() });
        return core.State.Jumps != j;
    }

    /// A lyric's 핫키 (ADR-0042): jump forward first; behind only when nothing
    /// sits ahead (ADR-0069, amended), so the letter still answers at the end
    /// of a walk. A repeat belongs to the one being watched (ADR-0036).
    public bool GoToHotKey(string letter)
    {
        var j = core.State.Jumps;
        Rule(new { hotKey = letter });
        return core.State.Jumps != j;
    }

    public bool Retreat() => Rule("prev");

    public void ToggleClear() => Rule("toggleClear");

    public void ToggleBlack() => Rule("toggleBlack");

    public void ClearAll()
    {
        Rule("clearAll");
        // These are dropped after the command, so credit, chyron, stage and SentText have no
        // lyric.
        sent = null;
        sentFrom = null;
    }

    public void ToggleLogo() => Rule("toggleLogo");

    /// What to transport while a video is up: the clip under the messages, else the one on
    /// top of them (ADR-0039/0070) — the same one the scene plays.
    public Fenneza.Library.MediaCue? PlayingVideo =>
        Clip is { } c ? c : Foreground is { Kind: "video" } f ? f : null;

    /// The transport's controls (F22 as amended): the window's volume slider and
    /// speaker button. The library level is what the engine starts a clip at; the
    /// committed transport level is what it plays at now, which is why the fallback
    /// reads the clip's own level.
    public double TransportVolume =>
        PlayingVideo is { } item ? core.State.TransportLevel?.Volume ?? item.Volume : 1;

    public bool TransportMuted => PlayingVideo is not null && core.State.TransportLevel?.Muted == true;

    /// <summary>
    /// Because Locked() raises LockRefused when it answers true, asking here already tells the
    /// window.
    /// </summary>
    public bool AllowTransport() => PlayingVideo is not null && !Locked();

    public void SetTransportLevel(double volume, bool muted) =>
        core.Send(new { transportLevel = new { volume, muted } });

    /// The transport's end tool (ADR-0067). False when nothing changed.
    public bool SetForegroundEnd(string end)
    {
        var before = Foreground;
        Rule(new { foregroundEnd = end });
        return Foreground != before;
    }

    /// A raw photo or clip played on its own, above what is staged beneath (ADR-0039/0067).
    /// The service command of ADR-0064; it refuses while locked, which an honest local click
    /// respects rather than overwrites.
    public void PlayMedia(MediaCue media) => Rule(new { playMedia = media });

    /// The gallery's fit of a played image or video (ADR-0039), by path.
    public Func<string, string> MediaFit { get; set; } = _ => "fit";

    /// What is queued, in order, with the cue in the first slot (ADR-0071).
    public IReadOnlyList<Fenneza.Library.MediaCue> MediaQueue => core.State.Queue;

    /// Several raw photos or clips, played in order and advanced on their own
    /// endings (ADR-0071): what the deck selection asks for. The gallery's fit
    /// rides the same ride the single play gets (ADR-0039).
    public void PlayInSequence(IReadOnlyList<string> clips, int from)
    {
        // Clips before from are dropped: five paths with from 2 queue the last three. Kind comes
        // from each file, and each cue takes the gallery's fit for its path.
        var cues = clips.Skip(from).Select(path => new Fenneza.Library.MediaCue(
            path, File.Exists(path), MediaStore.KindOf(path) == MediaStore.Kind.Clip ? "video" : "image", false, 1.0, "black", MediaFit(path))).ToList();
        Rule(new { playQueue = cues });
    }

    /// The raw clip reached its end: pick the sequence up where the queue says,
    /// belonging to no verse — a leftover ending cannot overwrite the next lyric.
    public void ForegroundEnded() => core.Send("foregroundEnded");

    public void ClearMedia() => Rule("clearMedia");

    // -- Capture behind the words (ADR-0064, amended) -------------------------

    /// On, the ground behind tonight's words is the capture (ADR-0039) as their backdrop:
    /// the engine carries the flag into every scene. The setter reports whether the flag
    /// reached where its window reads it — the checkbox rides on the answer rather than assuming.
    public bool CaptureBehindWords => core.State.CaptureBehind;

    public bool SetCaptureBehindWords(bool on)
    {
        // No command is sent when the flag already matches. The return is false whenever the
        // engine's flag did not follow.
        if (CaptureBehindWords != on) Rule(new { captureBehind = on });
        return CaptureBehindWords == on;
    }

    /// A newly delivered capture offered under the words (ADR-0064, amended): the engine
    /// adopts it where the settings ask, and refuses while the output is locked.
    public void Share(Fenneza.Library.MediaCue cue) => Rule(new { share = cue });

    /// The shared capture on the air: the foreground's when it is one, else the background's.
    public string? SharedUp => CaptureSources.IsCapture(Foreground?.Path) ? Foreground!.Path
        : CaptureSources.IsCapture(Background?.Path) ? Background!.Path : null;

    /// <summary>
    /// The length counts from the session clock's now.
    /// </summary>
    public void StartCountdown(TimeSpan length) => StartCountdown(now() + length);

    /// Optional label for audience lower line (ADR-0042): e.g. 시작까지.
    /// The service countdown's own word hands over to the **service countdown** (its own
    /// target and label, ADR-0043), separate from the plain countdown.
    public void StartCountdown(DateTimeOffset until, string? label = null)
    {
        // A label equal to ServiceCountdown reroutes to the service countdown, which uses
        // ServiceCountdownLabel instead of the label passed.
        if (label == ServiceCountdown) { StartServiceCountdown(until); return; }
        Rule(new { startCountdown = new { until = Seconds(until), label, service = false } });
    }

    /// Start the service countdown with its word. Comparisons are double 초 to the
    /// millisecond, the one unit both wires carry (ADR-0033).
    public void StartServiceCountdown(DateTimeOffset until)
    {
        // A blank or all-space word sends no label.
        var word = ServiceCountdownLabel.Trim();
        string? label = word != "" ? word : null;
        Rule(new { startCountdown = new { until = Seconds(until), label, service = true } });
    }

    /// What the service countdown counts down into — the audience's lower line
    /// names it: beside the target the number answers "how long."
    public string? CountdownLabel => core.State.CountdownLabel;

    /// Keep CountdownLabel aligned with the service countdown's word while it runs.
    /// Not a stopped countdown: mid-stop the mirror is null while the engine idles (ADR-0048 · F32).
    public void RelabelServiceCountdown() { if (IsServiceCountdown && !core.State.Locked && CountdownTarget is { } target) StartServiceCountdown(target); }

    /// The three-state automatic start the main app walks (ADR-0043): running → false;
    /// paused → true; stopped → stage a look, and hold the advance while it stands.
    public bool ServiceBegins()
    {
        // The flag is read before the engine call. The method answers true only when the service
        // countdown was the one and it has no target afterwards; auto-advance is then held off.
        var was = IsServiceCountdown;
        core.Send(new { serviceBegins = new { at = Seconds(now()), service = was } });
        if (!was || CountdownTarget is not null) return false;
        AutoAdvanceOn = false;
        return true;
    }

    /// Time left to the countdown's target, or its frozen remainder while paused.
    public TimeSpan? CountdownLeft =>
        CountdownPaused is { } frozen ? frozen : CountdownTarget is { } target ? target - now() : null;

    public void PauseCountdown() => Rule(new { pauseCountdown = new { at = Seconds(now()) } });

    /// Continue from the frozen remainder: a new target exactly that far away.
    public void ResumeCountdown() => Rule(new { resumeCountdown = new { at = Seconds(now()) } });

    /// End the countdown (ADR-0036): settled seconds discarded, no hold — the corner clock
    /// comes back automatically whenever nothing else owns it (ADR-0037).
    public void StopCountdown() => Rule("stopCountdown");

    /// The clock belongs to no lyric's look (ADR-0037): it is on, or it is not, until the
    /// operator says otherwise.
    public void ToggleClock() => Rule("toggleClock");

    /// The message overlay (ADR-0021): `style` is a name the settings stage designer
    /// owns, and `placement` a slot, both passed through to the stage window's
    /// base rule for single messages and Messages' rotation.
    public void ShowMessage(string text, string style, string? placement = null) =>
        Rule(new { showMessage = new { text, style, placement } });

    public void HideMessage() => Rule(new { hideMessage = (string?)null });

    public void SetBackground(Fenneza.Library.MediaCue? cue) => Rule(new { setBackground = cue });

    public void AdoptBackground(int index) => Rule(new { adoptBackground = index });

    public void Refit(string path, string fit) => core.Send(new { refit = new { path, fit } });

    /// A lyric was edited: re-read the song, and put the lyric up again when it is the one on the air.
    public void Edited(int index)
    {
        // Reload comes first so the resend reads the edited text. Nothing goes out while the words
        // are cleared or when another lyric is up.
        Reload();
        if (sent is (var deck, var row) && Song != null && deck == Song.Path && row == index && LivePosition is int at && !IsCleared)
            Resend(at);
    }

    void Resend(int position)
    {
        // Whatever the send does to black, it ends as it was before.
        var black = IsBlack;
        Send(position, true);
        IsBlack = black;
    }

    /// The song's slides were reflowed on disk: the engine maps the lyric on the air into the
    /// new order and says whether it must go out again.
    public void Reflowed()
    {
        if (Song == null) return;
        var song = library.Song(Song.Path);
        var arrangement = song.Arrangements.FirstOrDefault(a => a.Id == Arrangement?.Id);
        IReadOnlyList<int> order = arrangement?.Order ?? Enumerable.Range(0, song.Slides.Count).ToList();
        var before = LivePosition;
        // The engine maps the live position into the new order before the session switches to it.
        // Its resend answer is read at once, before anything else sends.
        core.Send(new { reflow = new { song = EngineSong(song), order } });
        var resend = core.State.Resend;
        Song = song;
        Arrangement = arrangement;
        Order = order;
        if (LivePosition != before) RescheduleAutoAdvance();
        // The sent row follows the live position into the new order, keeping the deck path.
        if (LivePosition is int at && sent is (var deck, _))
        {
            sent = (deck, order[at]);
            sentFrom = (Song, Order, at);
            sentTranslation = Song.Slides[order[at]].Translation;
        }
        // Resend runs last, once Song and Order hold the reflowed song, so Arrive reads the new
        // rows.
        if (resend is int position) Resend(position);
    }

    /// Auto-advance: the engine keeps the schedule; these only pass the operator's settings and the time.
    public bool AutoAdvanceOn
    {
        get => core.State.AutoOn;
        // Each setting carries the moment it changed, so the engine counts the next advance from
        // then.
        set => core.Send(new { auto = new { on = value, at = Seconds(now()) } });
    }

    public double AutoAdvanceSeconds
    {
        get => core.State.AutoSeconds;
        set => core.Send(new { auto = new { seconds = value, at = Seconds(now()) } });
    }

    public bool AutoAdvanceLoops
    {
        get => core.State.AutoLoops;
        set => core.Send(new { auto = new { loops = value, at = Seconds(now()) } });
    }

    public DateTimeOffset? AutoAdvanceDue =>
        core.State.AutoDue is double d ? DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(d * 1000)) : null;

    /// <summary>
    /// A tick's own send skips this, leaving the timing the engine set during that tick.
    /// </summary>
    void RescheduleAutoAdvance()
    {
        if (!autoTicking) core.Send(new { reschedule = new { at = Seconds(now()) } });
    }

    /// The timer's tick: true when the engine said the next lyric is due and it was sent.
    public bool AutoAdvanceTick()
    {
        core.Send(new { autoTick = new { at = Seconds(now()) } });
        // The engine names the due position in AutoGo; without one nothing is sent.
        if (core.State.AutoGo is not int position) return false;
        // The flag is cleared in finally, so a throwing send cannot leave rescheduling off.
        autoTicking = true;
        try { Send(position); }
        finally { autoTicking = false; }
        return true;
    }

    /// Go live, and in preview stage the lyric after it.
    public bool Send(int position)
    {
        if (!GoLive(position)) return false;
        if (PreviewMode)
        {
            // In preview the next position is staged; on the last position the same one stays
            // staged.
            PreviewPosition = position + 1 < Order.Count ? position + 1 : position;
            PreviewBlank = false;
        }
        return true;
    }

    /// The running Props table; the scene carries it (F25). A prop is a bare file
    /// path — the wire's identity for what belongs in the table.
    public IReadOnlyList<string> Props => core.State.Props;

    public void ToggleProp(string path) => Rule(new { toggleProp = path });

    public void ClearProps() => Rule("clearProps");

    /// The wall stopwatch (ADR-0036): off the line through the engine so pausing
    /// and elapsing work from any call site (ADR-0052).
    public DateTimeOffset? StopwatchStarted => core.State.StopwatchStarted is double s ? DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(s * 1000)) : null;
    public TimeSpan StopwatchBanked => TimeSpan.FromSeconds(core.State.StopwatchBanked);
    public void StartStopwatch() => core.Send(new { startStopwatch = new { at = Seconds(now()) } });
    public void PauseStopwatch() => core.Send(new { pauseStopwatch = new { at = Seconds(now()) } });
    public void ResetStopwatch() => core.Send("resetStopwatch");

    /// <summary>
    /// Unix seconds to the millisecond: 1700000000123 ms becomes 1700000000.123.
    /// </summary>
    static double Seconds(DateTimeOffset at) => at.ToUnixTimeMilliseconds() / 1000.0;

    /// The clock total (main app structure): banked seconds plus the run in progress —
    /// non-destructive, so the audience total keeps counting while the operator resets
    /// their view. Null only when the clock never ran and is not running.
    public TimeSpan? StopwatchElapsed => StopwatchStarted is { } s || StopwatchBanked != TimeSpan.Zero
        ? StopwatchBanked + (StopwatchStarted is { } a ? now() - a : TimeSpan.Zero)
        : null;

    /// Language pass (ADR-0054): the caption layer's toggle decides whether the
    /// translation accompanies the words the audience sees.
    public bool ShowsTranslation { get; set; }

    /// Whether the translation is laid out as lines beside the words rather than as a
    /// second block; the Korean–English line template always asks for lines.
    public bool TranslationInLines { get; set; }

    /// The SongSelect copyright's place in the song (ADR-0055): none,
    /// on the first lyric, the last, both, or every lyric.
    /// Settings stage designer (ADR-0052) chose which of them every song's audience surface
    /// draws.
    public enum CreditPlacement { Off, First, Last, FirstAndLast, Every }
    public CreditPlacement Credit { get; set; } = CreditPlacement.Last;

    public string? CreditLine()
    {
        // The third item of sentFrom is a position in the sent order: 0 is first and Count - 1 is
        // last, so an order of one position is both.
        if (IsCleared || sentSlide == null || sentFrom is not (var deck, var order, var time)) return null;
        var text = deck.Copyright?.Line();
        if (text == null) return null;
        var first = time == 0;
        var last = time == order.Count - 1;
        return Credit switch
        {
            CreditPlacement.First when first => text,
            CreditPlacement.Last when last => text,
            CreditPlacement.FirstAndLast when first || last => text,
            CreditPlacement.Every => text,
            _ => null,
        };
    }

    /// The layer toggles (ADR-0027). The scene reads these layers.
    public Layers Look { get; set; } = new();
    public sealed record Layers(bool Background = true, bool Media = true, bool Words = true, bool Props = true,
        bool Message = true, bool Clock = true, bool Logo = true);

    public ClockLook ClockStyle { get => clockStyle; set => clockStyle = ClockLook.Sane(value); }

    /// The digital clock's display look (ADR-0037): 24-hour or not, seconds, a corner for
    /// the clock and one for the countdown, what an elapsed countdown shows, and the scale
    /// (0.04–0.35 of a surface's height).
    public sealed record ClockLook
    {
        public bool Uses24Hour { get; init; }
        public bool ShowsSeconds { get; init; }
        public string Corner { get; init; } = "topRight";
        public string CountdownCorner { get; init; } = "center";
        public string Zero { get; init; } = "hold";
        public double Scale { get; init; } = 0.12;

        static readonly string[] Places = { "topLeft", "top", "topRight", "left", "center", "right", "bottomLeft", "bottom", "bottomRight" };

        /// <summary>
        /// Only places, zero mode and scale are checked; the two flags pass through. A NaN scale
        /// becomes 0.12, and 0.5 becomes 0.35.
        /// </summary>
        public static ClockLook Sane(ClockLook? look)
        {
            var d = new ClockLook();
            if (look is null) return d;
            return look with
            {
                Corner = Places.Contains(look.Corner) ? look.Corner : d.Corner,
                CountdownCorner = Places.Contains(look.CountdownCorner) ? look.CountdownCorner : d.CountdownCorner,
                Zero = look.Zero is "hold" or "hide" or "countUp" ? look.Zero : d.Zero,
                Scale = double.IsFinite(look.Scale) ? Math.Clamp(look.Scale, 0.04, 0.35) : d.Scale,
            };
        }
    }

    public (double Top, double Bottom, double Left, double Right) Mask { get; set; }

    /// The broadcast chyron (ADR-0056): the operator's picks — the key color, its
    /// position, and the band's size.
    public sealed record BroadcastStyle(string Key = "green", string Position = "bottom", string Size = "medium");
    public BroadcastStyle Broadcast { get; set; } = new();

    /// The typed lower-third template (ADR-0071), pushed beside every chyron the session builds.
    public JsonObject? BroadcastTemplate { get; set; }

    /// The chyron's words: the lyric on the air and the operator's own line, weighed by
    /// CaptionPriority.
    public string BroadcastText()
    {
        // The lyric part is empty while black, cleared, or with nothing sent. It comes from the
        // song as it was sent, not the one now open.
        var lyric = IsBlack || IsCleared || sentSlide == null || sentFrom is not (var song, var order, var at) ? ""
            : song.Slides[order[at]].Text.Trim();
        return Fenneza.Captions.BroadcastWords.Of(lyric, LiveCaption, CaptionPriority).Text;
    }

    /// The operator's own line, piped in by a prompter or a hand's write (ADR-0056):
    /// what displaces the lyric in the chyron when the priority points the box that way.
    public string LiveCaption { get; set; } = "";

    /// Which of the two read the chyron — a prefer, not a fence (ADR-0057 amended).
    public Fenneza.Captions.CaptionPriority CaptionPriority { get; set; }

    /// Whether the caption line reaches the audience window: off by default.
    public bool CaptionsOnAudience { get; set; }

    /// Whether the caption line keeps its backing (ADR-0072): on by default, words go up
    /// with their plate; off, they ride the backdrop alone.
    public bool CaptionPlate { get; set; } = true;

    /// Whether the caption line mirrors onto the stage (formerly 성도용): default off.
    public bool CaptionsOnStage { get; set; }

    /// The words a remote app sees for the lyric target: the deck's own lyric, sent or not.
    public string? SentText()
    {
        if (sentFrom is not (var song, var order, var at)) return null;
        return song.Slides[order[at]].Text;
    }

    /// The pictures staged for what is coming: Preview browses the open song by its own
    /// positions; Show follows the live one.
    public IReadOnlyList<string> UpcomingPictures()
    {
        // The coming lyric is the staged one in preview. Otherwise it is the one after the live
        // position (none at the end), or the first when nothing is live.
        var after = PreviewMode && PreviewPosition is int staged ? (int?)staged
            : LivePosition is int at ? (at + 1 < Order.Count ? at + 1 : null)
            : Order.Count > 0 ? 0 : null;
        if (Song is null || after is not int position || position >= Order.Count) return Array.Empty<string>();
        var pictures = new List<string>();
        try
        {
            // A scene the engine fails to build adds no element pictures, but the backdrop below
            // is still checked.
            foreach (var picture in SceneAt(position)?["slide"]?["elements"]?.AsArray() ?? new())
                if (picture?["kind"]?.GetValue<string>() == "picture" && picture["path"]?.GetValue<string>() is { } p) pictures.Add(p);
        }
        catch (EngineException) { }
        // The lyric's background picture follows its own pictures.
        if (Song.Slides[Order[position]].Background is { Kind: "image" } backdrop) pictures.Add(backdrop.Path);
        // Duplicates that differ only in case collapse, and files missing on disk are dropped.
        return pictures.Distinct(StringComparer.OrdinalIgnoreCase).Where(File.Exists).ToList();
    }

    /// The videos staged to go with the coming lyric, across background and media alike.
    /// One already on the surface is not waited on.
    public IReadOnlyList<string> UpcomingClips()
    {
        // Staged cues count even with no song open. The coming lyric's background and clip join
        // only when its row lies inside the song.
        var cues = new List<Fenneza.Library.MediaCue?> { StagedMedia, StagedBackground };
        var after = PreviewMode && PreviewPosition is int staged ? (int?)staged
            : LivePosition is int at ? (at + 1 < Order.Count ? at + 1 : null)
            : Order.Count > 0 ? 0 : null;
        if (Song is not null && after is int position && position < Order.Count && Order[position] < Song.Slides.Count)
        {
            var slide = Song.Slides[Order[position]];
            cues.Add(slide.Background);
            cues.Add(slide.Clip);
        }
        // A path already playing as background or foreground is left out, compared without case.
        string?[] onScreen = [Background?.Path, Foreground?.Path];
        var list = new List<string>();
        list.AddRange(cues.OfType<Fenneza.Library.MediaCue>().Where(c => c.Kind == "video").Select(c => c.Path)
            .Where(p => !onScreen.Contains(p, StringComparer.OrdinalIgnoreCase) && File.Exists(p))
            .Distinct(StringComparer.OrdinalIgnoreCase));
        return list;
    }

    /// A song lyric's scene alone (ADR-0002, ADR-0045): content only — the live editor reads
    /// layout and media through this.
    public JsonObject? SceneAt(int position)
    {
        if (Song == null || position < 0 || position >= Order.Count) return null;
        return library.Scene(Song.Path, Order[position]).Scene;
    }

    public JsonObject Scene()
    {
        // Duration takes the song's own seconds only while a lyric is up and not cleared;
        // otherwise it uses TransitionSeconds. When translation shows, lines layout is forced for
        // songs whose TemplateId is KoreanEnglishLineId.
        var scene = new JsonObject
        {
            ["slide"] = sentSlide?.DeepClone(),
            ["transition"] = transition,
            ["duration"] = (sentSlide == null || IsCleared ? null : songSeconds) ?? TransitionSeconds,
            ["translation"] = ShowsTranslation ? sentTranslation : null,
            ["translationPlace"] = ShowsTranslation && (TranslationInLines || sentFrom is (var song, _, _) && song.TemplateId == KoreanEnglishLineId) ? "lines" : null,
            ["credit"] = CreditLine(),
            ["caption"] = LiveCaption,
            ["captionsOnAudience"] = CaptionsOnAudience,
            ["captionPlate"] = CaptionPlate,
            ["logo"] = Logo,
            ["watermark"] = Watermark,
            // The chyron is one shape of box (ADR-0056's monitor work): its own configured
            // key over the whole window.
            ["broadcast"] = new JsonObject
            {
                ["text"] = BroadcastText(), ["key"] = Broadcast.Key, ["position"] = Broadcast.Position,
                ["size"] = Broadcast.Size, ["template"] = BroadcastTemplate?.DeepClone(),
            },
            ["look"] = new JsonObject
            {
                ["background"] = Look.Background, ["media"] = Look.Media, ["words"] = Look.Words,
                ["props"] = Look.Props, ["message"] = Look.Message, ["clock"] = Look.Clock,
                ["logo"] = Look.Logo,
            },
            ["clock"] = ClockInputs(true),
        };
        scene["mask"] = new JsonObject { ["top"] = Mask.Top, ["bottom"] = Mask.Bottom, ["left"] = Mask.Left, ["right"] = Mask.Right };
        // The Core builds the surface all three windows mirror (ADR-0030): what Show
        // draws is the scene, never a copy rebuilt node by node. When it cannot, the
        // last good scene stays.
        try { lastScene = core.Scene(scene); }
        catch (EngineException e) { AppLog.Note("live", $"장면을 만들지 못함 · {e.Message}"); }
        // A clone goes out, so callers cannot change the stored scene. After a failed build this
        // is the previous good scene, or the initial one with black false.
        return (JsonObject)lastScene.DeepClone();
    }

    /// The one digital clock's inputs, shared by every surface: mode from whichever
    /// timer runs, destination and size from the look. The service countdown's look
    /// (ADR-0073) sits over the look while it runs.
    public JsonObject ClockInputs(bool audience)
    {
        JsonObject inputs = new()
        {
            ["uses24Hour"] = ClockStyle.Uses24Hour, ["showsSeconds"] = ClockStyle.ShowsSeconds,
            ["corner"] = ClockStyle.Corner,
            ["countdownCorner"] = ClockStyle.CountdownCorner, ["zero"] = ClockStyle.Zero, ["scale"] = ClockStyle.Scale,
        };
        // The service look is laid over only while the engine's countdown is the service's own;
        // Apply writes into these inputs.
        return core.State.CountdownService ? ServiceLook.Apply(inputs, audience) : inputs;
    }

    /// The stage presentation (ADR-0040 · 비상 패치): the layout the operator made
    /// (Output.json's "stages") lays the current cell, the next preview, and
    /// the clock around words.
    public JsonObject Stage()
    {
        // The block's cell (ADR-0052): a per-song override, else the caller's.

        var stage = new JsonObject
        {
            ["layout"] = StageLayoutMade?.DeepClone() ?? (JsonNode)StageLayout,
            ["message"] = StageMessage ?? "",
        };
        // The stage's caption: the operator's line, trimmed.
        if (CaptionsOnStage && LiveCaption.Trim() is { Length: > 0 } line) stage["caption"] = line;
        // The stage's countdown (ADR-0073): where the service look narrows it to the
        // audience, the stage leaves it out.
        if (!(core.State.CountdownService && ServiceLook.Screens == "audience"))
        {
            // The stage always holds at zero, whatever the clock style says. A paused countdown
            // sends its remainder instead of a target.
            if (CountdownTarget is { } target)
                stage["countdown"] = new JsonObject { ["target"] = target.ToUnixTimeMilliseconds() / 1000.0, ["zero"] = "hold", ["label"] = CountdownLabel };
            else if (CountdownPaused is { } paused)
                stage["countdown"] = new JsonObject { ["pausedRemaining"] = paused.TotalSeconds, ["zero"] = "hold", ["label"] = CountdownLabel };
        }
        // The session stopwatch rides with its own running state (ADR-0052): a paused run
        // must not look live and must not keep counting.
        if (StopwatchStarted is not null || StopwatchBanked > TimeSpan.Zero)
            stage["stopwatch"] = new JsonObject
            {
                ["started"] = StopwatchStarted?.ToUnixTimeMilliseconds() / 1000.0,
                ["banked"] = StopwatchBanked.TotalSeconds,
            };
        SlideInfo? current = null;
        if (sentFrom is (var song, var order, var at))
        {
            current = song.Slides[order[at]];
            // The next panel follows the order as it was sent; the last position has none.
            if (at + 1 < order.Count)
                if (StagePanel(song.Slides[order[at + 1]]) is { } next) stage["next"] = next;
            // The cue beside the face (ADR-0017 · F9): the lyric's notes for the service,
            // its chords for whoever holds the guitar part (ADR-0049).
            stage["notes"] = current.Notes.Trim();
            stage["chords"] = current.Chords?.Trim() ?? "";
        }
        // While black, the stage keeps the next lyric, notes and chords, but gets no current
        // picture or video.
        if (IsBlack) return stage;
        // The current panel is chosen in this order: the live lyric unless cleared, then a
        // foreground image, then a background image when no clip plays. Only when all are missing
        // does a playing clip show as showsVideo.
        var image = !IsCleared && current is not null ? StagePanel(current) : null;
        var clip = Clip is not null || Foreground is { Kind: "video" };
        if (image == null && Foreground is { Kind: "image" } overlay)
            image = new JsonObject { ["picture"] = overlay.Path };
        else if (image == null && !clip && Background is { Kind: "image" } photo)
            image = new JsonObject { ["picture"] = photo.Path };
        if (image is not null) stage["current"] = image;
        else if (clip) stage["showsVideo"] = true;
        return stage;
    }

    /// <summary>
    /// Text wins. A blank lyric falls back to its picture, and one with neither gives no panel.
    /// </summary>
    static JsonObject? StagePanel(SlideInfo slide) =>
        string.IsNullOrWhiteSpace(slide.Text)
            ? slide.Picture is { } only ? new JsonObject { ["picture"] = only } : null
            : new JsonObject { ["text"] = slide.Text };

    /// What the main screen shows and `P` sends (ADR-0040): auditions never put text up.
    public JsonObject PreviewScene()
    {
        // The lyric shows only when there is no staged blank, no staged media and no plain staged
        // countdown; a staged service countdown still lets it through. Otherwise the scene starts
        // empty.
        var slide = !PreviewBlank && StagedMedia == null
            && (StagedCountdown == null || IsServiceCountdownStaged)
            && Song != null && PreviewPosition is int at && at < Order.Count
            ? library.Scene(Song.Path, Order[at]).Scene
            : new JsonObject();
        // Staged media wins over a staged background. A video goes in as video with fill as its
        // default fit; anything else goes in as the background picture.
        if ((StagedMedia ?? StagedBackground) is { } staged)
        {
            var media = StagedMedia is not null;
            if (staged.Kind == "video") slide["video"] = new JsonObject { ["path"] = staged.Path, ["fit"] = staged.Fit ?? "fill",
                ["layer"] = media ? "media" : null };
            else { slide["background"] = staged.Path; slide["backgroundFit"] = staged.Fit ?? "fill"; if (media) slide["backgroundLayer"] = "media"; }
        }
        if (StagedCountdown is (var length, var until))
        {
            // Seconds left are the staged length, else the time to the target, else 0, floored at
            // 0. A target 90 s away shows 90, and one already passed shows 0.
            var seconds = length?.TotalSeconds ?? (until is { } u ? (u - now()).TotalSeconds : 0);
            JsonObject digits = new()
            {
                ["pausedRemaining"] = Math.Max(0, seconds),
                ["zero"] = ClockStyle.Zero, ["corner"] = ClockStyle.CountdownCorner,
            };
            JsonObject clock = new() { ["countdown"] = digits, ["scale"] = ClockStyle.Scale,
                ["color"] = new JsonArray(1, 1, 1, 1), ["shadow"] = true };
            // For the service countdown, its own look replaces the clock style's corner, scale and
            // colour, with the same end-text and warn rules Apply writes.
            if (core.State.StagedCountdown is { Service: true } service)
            {
                var look = ServiceLook;
                digits["corner"] = look.Corner;
                digits["label"] = service.Label;
                digits["labelPlace"] = look.LabelPlace;
                if (look.EndText.Trim() is { Length: > 0 } end)
                {
                    digits["endText"] = end;
                    digits["zero"] = "hold";
                }
                if (look.WarnSeconds > 0)
                {
                    digits["warnBelow"] = (double)look.WarnSeconds;
                    digits["warnColor"] = new JsonArray(look.WarnColor.Select(v => (JsonNode)v).ToArray());
                }
                clock["scale"] = look.Size;
                clock["color"] = new JsonArray(look.Color.Select(v => (JsonNode)v).ToArray());
                // A stage-only service look takes the digits out of this scene but leaves the
                // scale and colour.
                if (look.Screens == "stage") clock.Remove("countdown");
            }
            slide["clock"] = clock;
        }
        return slide;
    }

    /// The lyric's scene alone, by its index in the open song.
    public JsonObject Thumbnail(int index) => library.Scene(Song!.Path, index).Scene;

    /// A macro's step list, played in order on Show (ADR-0047): background
    /// sets, media plays, clears, blacks, the logo corner, the props table. Paths the
    /// library no longer reaches are skipped — a macro is a convenience over what is
    /// indexed, never a command that dies on a stale path.
    public void Run(Macro macro, Action? stopMusic = null, IReadOnlyDictionary<string, string>? messageValues = null)
    {
        // Steps run in list order through the same commands an operator uses. An unknown kind, or
        // a case whose condition fails, is passed over without stopping the macro.
        foreach (var step in macro.Steps)
        {
            switch (step.Kind)
            {
                case "clearAll": ClearAll(); break;
                case "clearWords": IsCleared = true; break;
                case "clearBackground": SetBackground(null); break;
                case "blackOn": IsBlack = true; break;
                case "blackOff": IsBlack = false; break;
                // With no logo set, logoOn does nothing.
                case "logoOn" when Logo != null: ShowsLogo = true; break;
                case "logoOff": ShowsLogo = false; break;
                case "clearProps": ClearProps(); break;
                case "stopMusic": stopMusic?.Invoke(); break;
                case "hideMessage": HideMessage(); break;
                // A step whose file is gone is skipped. The cue's kind comes from the file, so a
                // background step naming a clip loops it as a video.
                case "background" or "video" or "prop" when step.Path is string path && File.Exists(path):
                    var kind = step.Kind;
                    if (kind == "background") SetBackground(new Fenneza.Library.MediaCue(path, File.Exists(path), MediaStore.KindOf(path) == MediaStore.Kind.Clip ? "video" : "image", true, 1, "loop", MediaFit(path)));
                    else if (kind == "video") PlayMedia(new Fenneza.Library.MediaCue(path, File.Exists(path), MediaStore.KindOf(path) == MediaStore.Kind.Clip ? "video" : "image", false, 1, "black", MediaFit(path)));
                    else if (!Props.Contains(path)) ToggleProp(path);
                    break;
                // A macro's message step is an app-caused message the way a cue's is
                // (ADR-0056): the token table rides.
                case "message" when MessageTokens.Fill(step.Text ?? "", messageValues ?? new Dictionary<string, string>()).Trim() is { Length: > 0 } text:
                    ShowMessage(text, "overlay");
                    break;
                // Zero or negative minutes start no countdown.
                case "countdown" when step.Minutes > 0:
                    StartCountdown(TimeSpan.FromMinutes(step.Minutes));
                    break;
            }
        }
    }

    // -- 스크립트 재생 타임라인 (ADR-0070) ------------------------------------

    public enum TimelineModes { Idle, Recording, Playing }
    public TimelineModes TimelineMode { get; private set; } = TimelineModes.Idle;
    public IReadOnlyList<Fenneza.Library.TimelineCue> RecordedCues => recorded;
    /// What the timeline clock follows while a track is loaded (TransportCore); null or
    /// not-loaded: the wall clock.
    public Func<string, double?>? TrackPosition { get; set; }

    readonly List<Fenneza.Library.TimelineCue> recorded = new();
    DateTimeOffset timelineStart;
    string? recordingAudio;
    int timelineNext;
    bool timelineDriving;

    /// Record: call it at the count-in's downbeat (the one moment it means 0:00).
    /// The lyric already on the air is the first cue, at 0:00.
    public void StartTimelineRecording(string? audioPath, DateTimeOffset? now = null)
    {
        // Works only with a song open and from idle. A second call while recording is ignored and
        // keeps the cues so far.
        if (Song == null || TimelineMode != TimelineModes.Idle) return;
        TimelineMode = TimelineModes.Recording;
        // Without an argument the start is DateTimeOffset.Now. This is the same default
        // TimelineElapsed uses, so the two measure on one clock.
        timelineStart = now ?? DateTimeOffset.Now;
        recordingAudio = audioPath;
        recorded.Clear();
        // With nothing live the recording starts empty, and the first lyric sent becomes its first
        // cue.
        if (LivePosition is int at) recorded.Add(new Fenneza.Library.TimelineCue(0, at));
    }

    /// Stop recording: the cue list to save beside the song and audio.
    public Fenneza.Library.SongTimeline? FinishTimelineRecording()
    {
        if (TimelineMode != TimelineModes.Recording) return null;
        TimelineMode = TimelineModes.Idle;
        // An empty recording yields null rather than an empty timeline.
        return recorded.Count > 0 ? new Fenneza.Library.SongTimeline(recorded.ToArray(), Arrangement?.Id, recordingAudio) : null;
    }

    /// Play the open song's timeline. Its arrangement goes back on the air first
    /// when the open song has one of that id — a saved timeline that never knew
    /// its order plays against the one on the air.
    public bool PlayTimeline(DateTimeOffset? now = null)
    {
        if (Song?.Timeline is not { Cues.Count: > 0 } tl || TimelineMode != TimelineModes.Idle) return false;
        // The saved arrangement is restored only when the open song still has one of that id.
        if (tl.ArrangementId is { } id && Arrangement?.Id != id && Song.Arrangements.Any(a => a.Id == id))
            UseArrangement(id);
        TimelineMode = TimelineModes.Playing;
        timelineStart = now ?? DateTimeOffset.Now;
        timelineNext = 0;
        return true;
    }

    public void StopTimeline() => TimelineMode = TimelineModes.Idle;

    /// How far the timeline has travelled: the track is the true clock while it
    /// plays or records. With no track, the session's own clock.
    public double TimelineElapsed(DateTimeOffset? now = null)
    {
        var track = TimelineMode == TimelineModes.Recording ? recordingAudio : Song?.Timeline?.AudioPath;
        // A track that answers a position is the clock. Otherwise it counts seconds since the
        // start, never below 0.
        if (track != null && TrackPosition?.Invoke(track) is double position) return position;
        return Math.Max(0, ((now ?? DateTimeOffset.Now) - timelineStart).TotalSeconds);
    }

    /// The timer's tick during playback: send every cue that has come due. True
    /// when a slide moved (the arrival plumbing has already run behind the send).
    public bool TimelineTick(double elapsed)
    {
        if (TimelineMode != TimelineModes.Playing || Song?.Timeline is not { } tl) return false;
        // Once playback has started, blanking the output ends it rather than sending
        // silently behind the operator's back.
        if (timelineNext > 0 && (IsBlack || IsCleared)) { StopTimeline(); return false; }
        var moved = false;
        // Every cue already due goes out in one tick, in order. At elapsed 12 with cues at 5, 8
        // and 11, all three are sent and the one at 11 stays on the air. A cue whose position no
        // longer fits Order is consumed without a send.
        while (timelineNext < tl.Cues.Count && tl.Cues[timelineNext].At <= elapsed)
        {
            var cue = tl.Cues[timelineNext++];
            if (cue.Index < 0 || cue.Index >= Order.Count) continue;
            // Marks these sends as the timeline's own, so TimelineSawSlide does not take them for
            // an operator's move and stop playback.
            timelineDriving = true;
            // This is the public Send, so in preview the following position is staged as well.
            try { moved |= Send(cue.Index); }
            finally { timelineDriving = false; }
        }
        if (timelineNext >= tl.Cues.Count) StopTimeline();
        return moved;
    }

    // Recording: every lyric that goes up becomes a cue (auto-advance, arrangement
    // changes, and repeats alike). Playback: a keypress off the timeline cancels it.
    void TimelineSawSlide(int position)
    {
        // A cue records the position in Order, not the slide row, timed by TimelineElapsed.
        if (TimelineMode == TimelineModes.Recording)
            recorded.Add(new Fenneza.Library.TimelineCue(TimelineElapsed(), position));
        else if (TimelineMode == TimelineModes.Playing && !timelineDriving)
            StopTimeline();
    }
}
