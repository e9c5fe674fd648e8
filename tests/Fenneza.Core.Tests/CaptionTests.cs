/*
 * Drives the live-caption pipeline with fakes the test controls. A Microphone pushes Heard events
 * straight into SermonCaptions, whose clock is the mutable `now` field, so each line's time and
 * SRT cue is set by assigning `now` before calling Say. Translator, Stuck and Held model
 * translators that fail a set number of times, never answer, or answer only when released, which
 * drives retries, timeouts and restarts. Relay opens an HttpListener on a loopback port, so the
 * share, the translators and the model download all talk to a local server scripted by the test.
 * Until polls for results of background work.
 */
using System.Net;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Fenneza.Captions;
using Fenneza.Library;

namespace Fenneza.Core.Tests;

/// <summary>Live captions, their translation, subtitles, phone reading and lyric translation, on the engine stand-in.</summary>
public sealed class CaptionTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder for transcripts,
    /// catalogues and songs, and Dispose deletes it with everything in it.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("fenneza-captions-").FullName;
    private static readonly DateTimeOffset Began = new(2026, 3, 1, 11, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Captions read this through `() =&gt; now`, so an assignment counts from the next event or
    /// Tick onward.
    /// </summary>
    private DateTimeOffset now = Began;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>A microphone the test speaks into.</summary>
    private sealed class Microphone : ISermonListener
    {
        /// <summary>
        /// Start replaces this with the captions' handler; until then, anything said is dropped.
        /// </summary>
        public Action<Heard> Say = _ => { };
        /// <summary>
        /// Runs inside Start before the handler is taken, so a test can move the clock as if
        /// opening the microphone took time.
        /// </summary>
        public Action Loading = () => { };
        public Task Start(Action<Heard> heard, CancellationToken cancel) { Loading(); Say = heard; return Task.CompletedTask; }
        /// <summary>
        /// Stop returns this task, so a test can leave it pending to act like a listener that is
        /// slow to shut down.
        /// </summary>
        public Task Stopping = Task.CompletedTask;
        public Task Stop() => Stopping;
    }

    /// <summary>Puts "EN:" before the Korean, after failing as often as it is told to.</summary>
    private sealed class Translator(int failures = 0, Exception? failure = null) : ISermonTranslator
    {
        public int Calls;
        public async Task<string> Translate(string korean, TranslationLanguage language, CancellationToken cancel)
        {
            await Task.Yield();
            // Every attempt is counted, failed ones included: with failures 1, call 1 throws and
            // call 2 answers, leaving Calls at 2. The increment is interlocked because retries may
            // run on other threads.
            if (Interlocked.Increment(ref Calls) <= failures) throw failure ?? new TranslationFailure("번역 서버가 바쁨");
            return "EN:" + korean;
        }
    }

    /// <summary>
    /// The `run =&gt; run()` dispatcher runs posted work inline on the calling thread, so caption
    /// state can be asserted right after Say.
    /// </summary>
    private async Task<(SermonCaptions, Microphone)> Listening()
    {
        var captions = new SermonCaptions { TranscriptFolder = folder };
        var microphone = new Microphone();
        await captions.Start(microphone, run => run(), () => now);
        return (captions, microphone);
    }

    private static async Task Until(Func<bool> done)
    {
        // Tries up to 200 times, 25 ms apart, which is about 5 seconds. It then checks once more,
        // so a timeout fails with the condition still false.
        for (int wait = 0; wait < 200 && !done(); wait++) await Task.Delay(25);
        Assert.True(done());
    }

    [Fact]
    public async Task HeardWordsBecomeLinesAndTheTranscript()
    {
        var (captions, microphone) = await Listening();
        Assert.Equal(CaptionPhase.Listening, captions.Phase);

        // A non-final guess only fills Pending; no line is made yet.
        microphone.Say(new Heard.Words("오늘 말씀은", false));
        Assert.Equal("오늘 말씀은", captions.Pending);
        Assert.Empty(captions.Lines);

        now = Began.AddSeconds(4);
        // The bracketed tag and the extra spaces are gone from the stored line, as the assertion
        // below shows.
        microphone.Say(new Heard.Words(" [음악]  오늘 말씀은   요한복음입니다 ", true));
        now = Began.AddSeconds(7);
        // This final repeats the previous line's tail, and only the new words become a line. The
        // next final repeats that line whole and adds nothing.
        microphone.Say(new Heard.Words("요한복음입니다 하나님이 세상을", true));
        microphone.Say(new Heard.Words("하나님이 세상을", true));

        Assert.Equal(["오늘 말씀은 요한복음입니다", "하나님이 세상을"], captions.Lines.Select(l => l.Text));
        Assert.Equal("", captions.Pending);
        // The first line ends at the clock reading when its final arrived: 4 s after Began.
        Assert.Equal(TimeSpan.FromSeconds(4), captions.Lines[0].End);

        await captions.Stop();
        Assert.Equal(CaptionPhase.Off, captions.Phase);
        // Stopping writes the transcript with one caption line per file line.
        Assert.Equal(["오늘 말씀은 요한복음입니다", "하나님이 세상을"], File.ReadAllLines(captions.TranscriptPath!));

        // A lost connection started again before its listener has stopped keeps the new service's transcript.
        var stopping = new TaskCompletionSource();
        var lost = new Microphone { Stopping = stopping.Task };
        // The new session's listener leaves its Stop pending.
        await captions.Start(lost, run => run(), () => now);
        lost.Say(new Heard.Failed("연결 끊김"));
        now = Began.AddMinutes(5);
        // The session is started again while the lost listener is still stopping. When that stop
        // finishes afterwards, the transcript must still hold only the new session's line.
        await captions.Start(microphone, run => run(), () => now);
        stopping.SetResult();
        microphone.Say(new Heard.Words("다시 시작합니다", true));
        await captions.Stop();
        Assert.Equal(["다시 시작합니다"], File.ReadAllLines(captions.TranscriptPath!));
    }

    [Fact]
    public async Task CaptionWrapsHeardWordsToItsWidthAndClearsAfterSilence()
    {
        var (captions, microphone) = await Listening();
        // With 14 characters per row and 2 rows, the caption shows only the last two wrapped rows
        // of the words heard.
        captions.CharactersPerLine = 14;
        captions.LineCount = 2;

        microphone.Say(new Heard.Words("하나님이 세상을 이처럼", false));
        Assert.Equal("하나님이 세상을 이처럼", captions.Caption);
        microphone.Say(new Heard.Words("하나님이 세상을 이처럼 사랑하사 독생자를 주셨으니 이는 그를 믿는 자마다", true));
        Assert.Equal("사랑하사 독생자를 주셨으니\n이는 그를 믿는 자마다", captions.Caption);

        // One second short of SilenceSeconds after the last words, the caption stays; at exactly
        // SilenceSeconds, Tick clears it.
        captions.Tick(now.AddSeconds(captions.SilenceSeconds - 1));
        Assert.NotEqual("", captions.Caption);
        captions.Tick(now.AddSeconds(captions.SilenceSeconds));
        Assert.Equal("", captions.Caption);
    }

    [Fact]
    public async Task TranslatorFailureIsShownAndRetried()
    {
        var (captions, microphone) = await Listening();

        // One failure, one retry: the line still gets its translation.
        var flaky = new Translator(failures: 1);
        // Timeout of 5 s, 1 retry, inline dispatcher. One failure plus one retry means the second
        // call answers.
        captions.UseTranslator(flaky, TranslationLanguage.English, TimeSpan.FromSeconds(5), 1, run => run());
        microphone.Say(new Heard.Words("주님은 나의 목자시니", true));
        await Until(() => captions.Lines[0].Translation is not null);
        Assert.Equal(("EN:주님은 나의 목자시니", 2), (captions.Lines[0].Translation, flaky.Calls));
        // A success leaves no status for the operator.
        Assert.Null(captions.TranslationStatus);
        Assert.Contains("EN:주님은 나의 목자시니", captions.TranslatedSrt());

        // Out of retries: the operator is told why.
        captions.UseTranslator(new Translator(failures: 9, new TranslationFailure("DeepL 키가 맞지 않습니다")),
            TranslationLanguage.English, TimeSpan.FromSeconds(5), 1, run => run());
        // With 9 failures and 1 retry, both attempts throw, and the failure's own message becomes
        // TranslationStatus unchanged.
        microphone.Say(new Heard.Words("내게 부족함이 없으리로다", true));
        await Until(() => captions.TranslationStatus is not null);
        Assert.Equal("DeepL 키가 맞지 않습니다", captions.TranslationStatus);

        // A translator that never answers is given up on within its time.
        captions.UseTranslator(new Stuck(), TranslationLanguage.English, TimeSpan.FromMilliseconds(100), 0, run => run());
        // Stuck never answers. With a 100 ms timeout and no retries, the status becomes the
        // TimedOut message.
        microphone.Say(new Heard.Words("그가 나를 푸른 풀밭에 누이시며", true));
        await Until(() => captions.TranslationStatus == TranslationFailure.TimedOut.Message);

        // Asked for with no key: nothing is sent, and the reason stands.
        captions.UseTranslator(null, TranslationLanguage.English, TimeSpan.FromSeconds(4), 0, run => run(), "API 키를 넣어 주세요");
        // With no translator and a reason given, the reason is the status at once, asserted
        // without polling, and the line gets no translation.
        microphone.Say(new Heard.Words("쉴 만한 물가로 인도하시는도다", true));
        Assert.Equal("API 키를 넣어 주세요", captions.TranslationStatus);
        Assert.Null(captions.Lines[^1].Translation);
    }

    private sealed class Stuck : ISermonTranslator
    {
        public async Task<string> Translate(string korean, TranslationLanguage language, CancellationToken cancel)
        {
            // Returns only by throwing once the token is cancelled, so the timeout is reached only
            // if the queue cancels the call.
            await Task.Delay(Timeout.Infinite, cancel);
            return "";
        }
    }

    /// <summary>Answers only when let go.</summary>
    private sealed class Held : ISermonTranslator
    {
        /// <summary>
        /// Asked tells the test the request has arrived; Go holds back the answer until the test
        /// releases it.
        /// </summary>
        public readonly TaskCompletionSource Asked = new(), Go = new();
        public async Task<string> Translate(string korean, TranslationLanguage language, CancellationToken cancel)
        {
            // TrySetResult, so a second request does not throw.
            Asked.TrySetResult();
            await Go.Task;
            return "EN:" + korean;
        }
    }

    [Fact]
    public async Task RestartDropsTranslationsInFlight()
    {
        // Both submissions use index 0, so a stale answer could only be told apart by its text.
        var queue = new TranslationQueue(run => run());
        var arrived = new List<(int, string)>();
        queue.Translated += (index, text) => { lock (arrived) arrived.Add((index, text)); };
        var held = new Held();
        queue.Use(held, TranslationLanguage.English, TimeSpan.FromSeconds(5), 0);

        queue.Submit("지난 예배의 문장", 0);
        // Waits until the old sentence is inside the translator before restarting.
        await held.Asked.Task;
        // Restarting before the old answer is released means that answer arrives afterwards and
        // must be dropped.
        queue.Restart();
        held.Go.SetResult();
        queue.Submit("새 예배의 문장", 0);

        await Until(() => { lock (arrived) return arrived.Count > 0; });
        Assert.Equal([(0, "EN:새 예배의 문장")], arrived);
    }

    [Fact]
    public async Task SubtitlesAreWrittenAsSrt()
    {
        var (captions, microphone) = await Listening();
        now = Began.AddSeconds(5);
        // The optional time is where the cue starts, counted from when the microphone opened. The
        // cue ends at the clock reading: 5 s.
        microphone.Say(new Heard.Words("은혜와 평강이 있기를", true, TimeSpan.FromSeconds(2)));
        now = Began.AddSeconds(13);
        // This final spans 5 s to 13 s. Split into two frames of 45 and 17 characters (the first
        // counting the space joining its rows), the 8 s divide as 45/62 × 8 ≈ 5.806 s, which puts
        // the cut at 10.806.
        microphone.Say(new Heard.Words("하나님이 세상을 이처럼 사랑하사 독생자를 주셨으니 이는 그를 믿는 자마다 멸망하지 않고 영생을 얻게 하려 하심이라", true));

        // Each line is a cue for as long as it stood, split two lines to a frame, its time shared by length.
        Assert.Equal("""
            1
            00:00:02,000 --> 00:00:05,000
            은혜와 평강이 있기를

            2
            00:00:05,000 --> 00:00:10,806
            하나님이 세상을 이처럼 사랑하사 독생자를
            주셨으니 이는 그를 믿는 자마다 멸망하지

            3
            00:00:10,806 --> 00:00:13,000
            않고 영생을 얻게 하려 하심이라

            """.ReplaceLineEndings("\n"), captions.Srt());
        // No translator was set, so the translated subtitles are empty.
        Assert.Equal("", captions.TranslatedSrt());
        Assert.False(captions.HasTranslations);
    }

    [Fact]
    public async Task SubtitleTimesCountFromWhenTheMicrophoneOpened()
    {
        var captions = new SermonCaptions();
        // Moving the clock inside Start makes 5 s after Began the zero point for subtitle times.
        var microphone = new Microphone { Loading = () => now = Began.AddSeconds(5) };   // the speech model takes 5 s to load
        await captions.Start(microphone, run => run(), () => now);
        now = Began.AddSeconds(8);
        microphone.Say(new Heard.Words("은혜와 평강이 있기를", true, TimeSpan.FromSeconds(1)));
        // The cue starts at the given 1 s and ends at 8 − 5 = 3 s.
        Assert.StartsWith("1\n00:00:01,000 --> 00:00:03,000\n", captions.Srt());
    }

    [Fact]
    public void SegmenterCutsSpeechAtPauses()
    {
        // A sine of the given loudness at SpeechSegmenter.Rate samples a second; loudness 0 is
        // silence.
        static float[] Sound(double seconds, float loudness) =>
            [.. Enumerable.Range(0, (int)(seconds * SpeechSegmenter.Rate)).Select(i => loudness * MathF.Sin(i * 0.2f))];

        var segmenter = new SpeechSegmenter();
        // One second of silence, two seconds of speech, one second of silence, pushed in a single
        // call.
        var pieces = segmenter.Push([.. Sound(1, 0), .. Sound(2, 0.3f), .. Sound(1, 0)]);

        // A guess while speaking, then the phrase once the pause has lasted.
        Assert.Equal([false, true], pieces.Select(p => p.Final));
        var phrase = pieces[^1];
        Assert.Equal(1, phrase.Utterance);
        // The phrase holds roughly the 2 s of speech, with up to 0.6 s more allowed around it.
        Assert.InRange(phrase.Samples.Length / (double)SpeechSegmenter.Rate, 2.0, 2.6);

        // Speech without a pause is cut at the longest a phrase may be.
        var running = segmenter.Push(Sound(13, 0.3f));
        // Thirteen seconds of unbroken speech must still give a final piece no longer than 12 s.
        Assert.Contains(running, p => p.Final && p.Samples.Length <= 12 * SpeechSegmenter.Rate);
        // Flushing a segmenter that holds nothing gives null.
        Assert.Null(new SpeechSegmenter().Flush());
    }

    [Fact]
    public void LagWatchTellsOnceWhenCaptionsFallBehind()
    {
        var watch = new LagWatch();
        // Seven Adds of 5 report nothing, and the eighth returns 5. After that, neither a larger
        // Add nor Dropped reports again.
        Assert.All(Enumerable.Range(0, 7), _ => Assert.Null(watch.Add(5)));
        Assert.Equal(5, watch.Add(5));
        Assert.Null(watch.Add(9));
        Assert.Null(watch.Dropped(9));

        var quick = new LagWatch();
        // After eight Adds of 1, Dropped returns LagWatch.SlowAfter rather than the value passed
        // to it.
        Assert.All(Enumerable.Range(0, 8), _ => Assert.Null(quick.Add(1)));
        Assert.Equal(LagWatch.SlowAfter, quick.Dropped(1));
    }

    [Fact]
    public async Task ShareSendsTheSnapshotToTheRelay()
    {
        var (listener, port) = Relay();
        using var _ = listener;
        var identity = ShareIdentity.Make();
        using var share = new LiveCaptionShare(identity, $"127.0.0.1:{port}");
        // The reading address is the relay host followed by the identity's code.
        Assert.Equal(new Uri($"http://127.0.0.1:{port}/{identity.Code}"), share.Address);

        var heard = new List<JsonObject>();
        var relay = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            // The share must open its socket at /{code}/mac and send the identity key in
            // X-Live-Key.
            Assert.Equal($"/{identity.Code}/mac", context.Request.Url!.AbsolutePath);
            Assert.Equal(identity.Key, context.Request.Headers["X-Live-Key"]);
            using var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            var buffer = new byte[4096];
            // Reads until a "line" message has come in. A ping is answered with pong and then a
            // viewers count of 3, which the share must show as Viewers.
            while (!heard.Any(m => (string?)m["t"] == "line"))
            {
                var got = await socket.ReceiveAsync(buffer, CancellationToken.None);
                string text = Encoding.UTF8.GetString(buffer, 0, got.Count);
                if (text == "ping")
                {
                    await socket.SendAsync(Encoding.UTF8.GetBytes("pong"), WebSocketMessageType.Text, true, CancellationToken.None);
                    await socket.SendAsync(Encoding.UTF8.GetBytes("""{"t":"viewers","n":3}"""), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                else lock (heard) heard.Add(JsonNode.Parse(text)!.AsObject());
            }
        });

        // The snapshot is offered before Start, so the first connection sends an info message and
        // then the line.
        share.Offer(new ShareSnapshot("은혜교회", "English", true, [("주님은 나의 목자시니", "The Lord is my shepherd")], ""));
        share.Start();
        // WaitAsync throws after 20 s, so a relay that hears nothing fails the test instead of
        // hanging it.
        await relay.WaitAsync(TimeSpan.FromSeconds(20));
        await Until(() => share.Viewers == 3);

        Assert.Equal(LiveCaptionShare.State.Connected, share.Status);
        Assert.Contains(heard, m => (string?)m["t"] == "info" && (string?)m["title"] == "은혜교회" && (string?)m["lang"] == "English");
        // A line message carries its index in i, the Korean in ko and the translation in tr.
        Assert.Contains(heard, m => (string?)m["t"] == "line" && (int?)m["i"] == 0 && (string?)m["ko"] == "주님은 나의 목자시니" && (string?)m["tr"] == "The Lord is my shepherd");
    }

    [Fact]
    public async Task ShareSaysWhenAnotherComputerHoldsTheAddress()
    {
        var (listener, port) = Relay();
        using var _ = listener;
        using var share = new LiveCaptionShare(ShareIdentity.Make(), $"127.0.0.1:{port}");
        var refusing = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            // Refusing the upgrade with 403 stands for another computer holding the address.
            context.Response.StatusCode = 403;
            context.Response.Close();
        });

        share.Start();
        await refusing;
        await Until(() => share.Status == LiveCaptionShare.State.Failed);
        // The 403 is shown as Failed with this message for the operator.
        Assert.Equal("다른 컴퓨터가 이 주소를 쓰고 있습니다", share.Problem);
    }

    /// <summary>A phone-reading relay on this machine, at a port that was free.</summary>
    private static (HttpListener, int) Relay()
    {
        // Port 0 lets the system pick a free port. The probe is stopped so that HttpListener can
        // bind that port.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        return (listener, port);
    }

    /// <summary>Sends what a translator asks of its service to the listener on this machine.</summary>
    private sealed class ToThisMachine(int port) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            // Only scheme, host and port are replaced. Each service's own path is kept, so the
            // listener sees the paths asserted further down.
            request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = "http", Host = "127.0.0.1", Port = port }.Uri;
            return base.SendAsync(request, cancel);
        }
    }

    /// <summary>J40: DeepL and OpenAI through the app's connection, Claude through its SDK's base address, each
    /// against a listener here: the request carries the key, the language and the Korean, the reply's words come
    /// back, and a refused key is told in the operator's words.</summary>
    [Fact]
    public async Task EachTranslatorAsksItsServiceAndReadsTheReply()
    {
        var (listener, port) = Relay();
        using var _ = listener;
        using var http = new HttpClient(new ToThisMachine(port));
        var asked = new List<(string Path, string Key, string Body)>();
        // One reply per request, in order: a DeepL success, an OpenAI success, an OpenAI 401, then
        // an Anthropic success.
        var replies = new Queue<(int, string)>([
            (200, """{"translations":[{"detected_source_language":"KO","text":"The Lord is my shepherd"}]}"""),
            (200, """{"id":"c","object":"chat.completion","created":0,"model":"gpt-4o-mini","choices":[{"index":0,"message":{"role":"assistant","content":"I shall not want"},"finish_reason":"stop"}]}"""),
            (401, """{"error":{"message":"Incorrect API key","type":"invalid_request_error"}}"""),
            (200, """{"id":"m","type":"message","role":"assistant","model":"claude-haiku","content":[{"type":"text","text":"He makes me lie down"}],"stop_reason":"end_turn","stop_sequence":null,"usage":{"input_tokens":1,"output_tokens":1}}"""),
        ]);
        var serving = Task.Run(async () =>
        {
            while (replies.TryDequeue(out var reply))
            {
                var context = await listener.GetContextAsync();
                var request = context.Request;
                // The body is URL-decoded so the form-encoded DeepL request can be searched as
                // plain text.
                asked.Add((request.Url!.AbsolutePath, request.Headers["Authorization"] ?? "",
                    WebUtility.UrlDecode(await new StreamReader(request.InputStream).ReadToEndAsync())));
                (context.Response.StatusCode, context.Response.ContentType) = (reply.Item1, "application/json");
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply.Item2));
                context.Response.Close();
            }
        });

        Assert.Equal("The Lord is my shepherd", await new DeepLTranslator(http, "deepl-key").Translate("여호와는 나의 목자시니", TranslationLanguage.English, default));
        Assert.Equal("I shall not want", await new OpenAITranslator(http, "openai-key", null).Translate("내게 부족함이 없으리로다", TranslationLanguage.English, default));
        // The 401 reply becomes a TranslationFailure carrying the operator's message.
        var refused = await Assert.ThrowsAsync<TranslationFailure>(() => new OpenAITranslator(http, "old-key", null).Translate("그가 나를", TranslationLanguage.English, default));
        Assert.Equal("OpenAI 키가 맞지 않습니다", refused.Message);
        // The Anthropic translator takes no HttpClient, so it is pointed at the listener through
        // ANTHROPIC_BASE_URL. The finally clears the variable so later tests are not affected.
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", $"http://127.0.0.1:{port}");
        try { Assert.Equal("He makes me lie down", await new AnthropicTranslator("claude-key", null).Translate("푸른 풀밭에 누이시며", TranslationLanguage.English, default)); }
        finally { Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", null); }
        await serving;

        Assert.Equal(["/v2/translate", "/v1/chat/completions", "/v1/chat/completions", "/v1/messages"], asked.Select(a => a.Path));
        Assert.Equal(["DeepL-Auth-Key deepl-key", "Bearer openai-key", "Bearer old-key", "Bearer claude-key"], asked.Select(a => a.Key));
        // DeepL gets target_lang=en-US; both chat services get "into English" in their request
        // body.
        Assert.All(asked, a => Assert.Contains(a.Path == "/v2/translate" ? "target_lang=en-US" : "into English", a.Body));
        Assert.Contains("여호와는 나의 목자시니", asked[0].Body);
        Assert.Contains("내게 부족함이 없으리로다", asked[1].Body);
        Assert.Contains("푸른 풀밭에 누이시며", asked[3].Body);
    }

    /// <summary>
    /// Bound to libc so the variable is set in the process environment that native getenv reads.
    /// </summary>
    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc")] private static extern int unsetenv(string name);

    /// <summary>Sets a variable the engine reads with getenv, which .NET's own setter leaves alone on Linux.</summary>
    private static void EngineVariable(string name, string? value) { if (value is null) unsetenv(name); else setenv(name, value, 1); }

    /// J1/J39: the engine's catalogue offers turbo, small and base, heaviest first, so the start has a model and the
    /// lag advice a lighter one; with FENNEZA_SPEECH_MODELS naming a catalogue of a model served here, a download whose
    /// bytes are not the catalogue's is refused with the engine's reason and its .part removed, and the right one is kept.
    [Fact]
    public async Task SpeechModelIsKeptOnlyWhenTheEngineFindsTheCatalogueBytes()
    {
        Assert.Equal(["turbo", "small", "base"], SpeechModels.All.Select(m => m.Id));
        // DefaultFor(true) gives turbo and DefaultFor(false) gives base, and the model lighter
        // than turbo is small.
        Assert.Equal(("turbo", "base", "small"), (SpeechModels.DefaultFor(true).Id, SpeechModels.DefaultFor(false).Id, SpeechModels.Lighter(SpeechModels.All[0])!.Id));

        var (listener, port) = Relay();
        using var _ = listener;
        // The wrong bytes are the right ones reversed: the same length but a different SHA-256, so
        // only the hash check can refuse them.
        byte[] right = "말씀"u8.ToArray(), wrong = [.. right.Reverse()];
        // A copy of the base entry pointing at the local server, with the size and hash of the
        // right bytes.
        var model = SpeechModels.Find("base")! with { Size = right.Length, Sha256 = Convert.ToHexStringLower(SHA256.HashData(right)),
            FileName = "ggml-test.bin", Url = new Uri($"http://127.0.0.1:{port}/ggml-test.bin") };
        var catalogue = Path.Combine(folder, "models.json");
        // The engine's catalogue, written with the same values, is what the download is checked
        // against.
        File.WriteAllText(catalogue, $$"""[{"id":"base","name":"가벼움","note":"","bytes":{{model.Size}},"sha256":"{{model.Sha256}}","file":"{{model.FileName}}","url":"{{model.Url}}"}]""");
        var serving = Task.Run(async () =>
        {
            // The first download gets the wrong bytes and the second gets the right ones.
            foreach (var body in new[] { wrong, right })
            {
                var context = await listener.GetContextAsync();
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        using var http = new HttpClient();
        var models = new SpeechModels(Path.Combine(folder, "음성인식"), http);
        // The previous value is saved so the finally can put it back.
        var before = Environment.GetEnvironmentVariable("FENNEZA_SPEECH_MODELS");
        EngineVariable("FENNEZA_SPEECH_MODELS", catalogue);
        try
        {
            var refused = await Assert.ThrowsAsync<InvalidDataException>(() => models.Download(model));
            Assert.Equal("받은 파일의 SHA-256이 모델과 다릅니다 — 다시 받아 보세요", refused.Message);
            // After the refusal, neither the .part file nor the model is left behind.
            Assert.False(File.Exists(models.PathOf(model) + ".part") || models.Has(model));
            await models.Download(model);
            Assert.True(models.Has(model));
        }
        finally { EngineVariable("FENNEZA_SPEECH_MODELS", before); }
        await serving;
    }

    // J44: each song's slides with words are translated and written back as their translation line,
    // the file copied aside first; a song with no words says there was nothing.
    [Fact]
    public async Task LyricJobTranslatesEverySongAndWritesItsSlides()
    {
        // All the library's folders point at the test folder.
        using var library = new SongLibrary(new LibrarySettings(folder, folder, [], folder));
        // The first song has two blocks separated by a blank line; the second has no words at all.
        var songs = new[] { ("주 하나님 지으신 모든 세계", "주 하나님 지으신\n모든 세계\n\n내 마음 속에"), ("빈 곡", "") }
            .Select(song => library.NewSong(new NewSongRequest(song.Item1, song.Item2))).ToList();
        // A blank line starts a new slide, while the rows within a slide stay joined by a newline.
        Assert.Equal(["주 하나님 지으신\n모든 세계", "내 마음 속에"], library.TranslationSources(songs[0]).Select(s => s.Text));
        var job = new LyricTranslationJob(library, songs, Path.Combine(folder, "백업"));
        var translator = new Translator();

        await job.Run(translator, TranslationLanguage.English, CancellationToken.None);

        Assert.Equal(new LyricTranslationState.Done(2), job.States[0]);
        Assert.IsType<LyricTranslationState.Nothing>(job.States[1]);
        // The fake translator only prefixes what it receives, so this shows each slide's rows were
        // sent joined by " / ".
        Assert.Equal(["EN:주 하나님 지으신 / 모든 세계", "EN:내 마음 속에"], library.Song(songs[0]).Slides.Select(s => s.Translation));
        // Only the song with words is written back.
        Assert.Equal([songs[0]], job.Written);
        // The song's file is copied into the backup folder under its own name before it is
        // written.
        Assert.True(File.Exists(Path.Combine(folder, "백업", Path.GetFileName(songs[0]))));
        // The summary counts one song and two slides.
        Assert.Equal("1곡 2장에 번역 줄을 넣었습니다.", job.Summary(false));
    }
}
