/*
 * Captures microphone audio, or replays a WAV file at real-time pace, converts it to 16 kHz mono
 * floats and passes the chunks through a bounded channel to one long-running reader task. The
 * reader feeds a speech segmenter, queues finished pieces with their stream offset and arrival
 * time, and transcribes them one at a time with a Whisper processor. When nothing is waiting, it
 * transcribes the piece still being spoken as a provisional result. Start loads the model before
 * opening the audio source and starting the reader. Stop cancels the shared token and disposes the
 * processor and factory only after the reader has finished.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Channels;
using Fenneza.Captions;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Whisper.net;
using Whisper.net.LibraryLoader;

namespace Fenneza;

/// <summary>
/// 마이크 소리를 로컬 Whisper로 받아적고, 말 조각이 확정될 때마다 보냅니다.<para>
/// 마이크는 설정에서 고른 입력 장치를 WASAPI로 엽니다(없거나 쓸 수 없으면 윈도우 기본 장치).
/// 설교 낱말은 Whisper의 시작 문구로 실어 정확도를 높입니다. 말하는 중인 조각은 미리 받아적어 보내고,
/// 확정 조각이 밀리면 앞부분을 건너뜁니다.</para></summary>
public sealed class WhisperListener : ISermonListener
{
    /// <summary>
    /// When more than three finished pieces are waiting, the reader drops all but the newest.
    /// </summary>
    const int Behind = 3;

    /// <summary>불러온 런타임 — 그래픽인지 CPU인지, 아직 불러오지 않았으면 null.</summary>
    public static string? Runtime => Whisper.net.LibraryLoader.RuntimeOptions.LoadedLibrary switch
    {
        null => null,
        RuntimeLibrary.Cuda or RuntimeLibrary.Vulkan => "그래픽",
        _ => "CPU",
    };

    /// <summary>런타임 선택 순서.<para>AVX를 쓸 수 없는 CPU는 AVX 없는 런타임만 씁니다.
    /// 그래픽을 켜면 Vulkan을 먼저 시도하고, 그 뒤로 CPU, AVX 없는 CPU 순으로 내려옵니다.</para></summary>
    public static IReadOnlyList<RuntimeLibrary> RuntimeOrder(bool graphics, bool modernCpu)
    {
        // Without a modern CPU the graphics flag is ignored and only the no-AVX library is
        // offered; with both flags true the order is Vulkan, Cpu, CpuNoAvx.
        if (!modernCpu) return [RuntimeLibrary.CpuNoAvx];
        if (graphics) return [RuntimeLibrary.Vulkan, RuntimeLibrary.Cpu, RuntimeLibrary.CpuNoAvx];
        return [RuntimeLibrary.Cpu, RuntimeLibrary.CpuNoAvx];
    }

    /// <summary>
    /// Static, so only the first Start in the process sets the runtime order; later listeners with
    /// a different graphics choice keep that first order.
    /// </summary>
    private static readonly object Choosing = new();
    private static bool chosen;

    private readonly string model;
    private readonly string? device;
    private readonly bool graphics;
    private readonly string? replay;
    private WasapiCapture? capture;
    private WhisperFactory? factory;
    private WhisperProcessor? processor;
    private CancellationTokenSource? running;
    private Task? worker;

    /// <summary>
    /// Holds at most 400 chunks, about 40 seconds of the replay's tenth-of-a-second chunks. With
    /// DropOldest a stalled reader loses the oldest audio instead of making the capture callback
    /// wait.
    /// </summary>
    private readonly Channel<float[]> sound = Channel.CreateBounded<float[]>(new BoundedChannelOptions(400)
    {
        FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true,
    });

    /// <summary>마이크를 받아적을 준비를 합니다. <paramref name="replay"/>를 주면 마이크 대신 WAV 파일을 실제 속도로 흘려 넣습니다.
    /// <paramref name="deviceId"/>는 고른 입력 장치의 WASAPI ID(없거나 쓸 수 없으면 윈도우 기본).
    /// <paramref name="useGraphics"/> = 그래픽 런타임을 먼저 시도합니다. 못 쓰면 CPU로 내려옵니다.</summary>
    public WhisperListener(string modelPath, string? deviceId, bool useGraphics, string? replay = null)
    {
        model = modelPath;
        device = deviceId;
        graphics = useGraphics;
        this.replay = replay;
    }

    public async Task Start(Action<Heard> heard, CancellationToken cancel)
    {
        // Checked first so a missing model gives this message rather than a load failure.
        if (!File.Exists(model)) throw new InvalidOperationException("음성인식 모델이 없습니다 — 설정에서 먼저 받아 주세요");

        lock (Choosing) if (!chosen)
        {
            RuntimeOptions.RuntimeLibraryOrder = RuntimeOrder(graphics,
                CpuSupport.Modern && Environment.GetEnvironmentVariable("FENNEZA_CAPTION_NOAVX") != "1").ToList();
            Diagnostics.AppLog.Note("captions", $"CPU {CpuSupport.Describe()} · 런타임 순서 {string.Join(" → ", RuntimeOptions.RuntimeLibraryOrder)}");
            chosen = true;
        }
        // Loading runs on the thread pool and may take a while; any failure except cancellation is
        // rewrapped with a message for the user.
        await Task.Run(() =>
        {
            try
            {
                factory = WhisperFactory.FromPath(model);
                // 설교 낱말은 시작 문구로 실어 줍니다. 조각 사이로 맥락을 넘기지는 않습니다 — 틀린 낱말이 다음 조각까지 따라가지 않도록.
                processor = factory.CreateBuilder()
                    .WithLanguage("ko")
                    .WithThreads(Math.Max(2, Environment.ProcessorCount / 2))
                    .WithPrompt("설교 말씀입니다. 요한복음, 마태복음, 로마서, 시편, 성령님, 은혜, 성도 여러분, 독생자, 영생, 하나님, 예수 그리스도, 아멘.")
                    .WithNoContext().WithSingleSegment().WithAudioContextSize(768).WithNoSpeechThreshold(0.6f)
                    .Build();
            }
            catch (Exception x) when (x is not OperationCanceledException)
            { throw new InvalidOperationException("음성인식 모델을 열지 못했습니다 — 다시 받아 보세요 (" + x.Message + ")", x); }
        }, cancel);

        // The caller's token covers only the model load; the replay task and the reader share this
        // one, which Stop cancels.
        running = new CancellationTokenSource();
        var token = running.Token;
        if (replay is not null) _ = Task.Run(() => Replay(replay, token), token);
        else OpenMicrophone(heard);
        // LongRunning gives the reader its own thread, and Unwrap makes worker complete when Read
        // finishes rather than at its first await.
        worker = Task.Factory.StartNew(() => Read(heard, token), token, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
    }

    private void OpenMicrophone(Action<Heard> heard)
    {
        try
        {
            using var hardware = new MMDeviceEnumerator();
            MMDevice? chosen = null;
            // An unknown device ID (COM error) or a device that is not active leaves chosen null,
            // so the default capture endpoint is used instead.
            if (device is not null)
                try { chosen = hardware.GetDevice(device); if (chosen.State != DeviceState.Active) chosen = null; }
                catch (System.Runtime.InteropServices.COMException) { chosen = null; }
            chosen ??= hardware.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia);
            capture = new WasapiCapture(chosen, useEventSync: true, audioBufferMillisecondsLength: 100);
        }
        catch (Exception x) when (x is System.Runtime.InteropServices.COMException or InvalidOperationException)
        { throw new InvalidOperationException("마이크를 열지 못했습니다 — 윈도우 설정에서 데스크톱 앱의 마이크 접근이 켜져 있는지 확인해 주세요", x); }
        var format = capture.WaveFormat;
        // The resampler carries its position between buffers, so one instance serves the whole
        // capture.
        var resample = new Resampler(format.SampleRate, 16000);
        capture.DataAvailable += (_, e) => sound.Writer.TryWrite(resample.Mono16k(e.Buffer, e.BytesRecorded, format));
        capture.RecordingStopped += (_, e) =>
        {
            // A normal Stop cancels running before stopping the capture, so only an unexpected
            // stop with an error is reported.
            if (e.Exception is not null && running is { IsCancellationRequested: false })
                heard(new Heard.Failed("마이크가 끊겼습니다 — 연결을 확인하고 다시 켜 주세요"));
        };
        try { capture.StartRecording(); }
        catch (Exception x) when (x is System.Runtime.InteropServices.COMException or InvalidOperationException or UnauthorizedAccessException)
        { throw new InvalidOperationException("마이크를 열지 못했습니다 — 다른 프로그램이 쓰고 있거나 윈도우 설정에서 마이크 접근이 꺼져 있습니다", x); }
    }

    async Task Replay(string path, CancellationToken cancel)
    {
        try
        {
            using var wav = new WaveFileReader(path);
            var resample = new Resampler(wav.WaveFormat.SampleRate, 16000);
            // Reads a tenth of a second of source audio per pass.
            var buffer = new byte[wav.WaveFormat.AverageBytesPerSecond / 10];
            var clock = Stopwatch.StartNew();
            long sent = 0;
            int read;
            while ((read = wav.Read(buffer, 0, buffer.Length)) > 0 && !cancel.IsCancellationRequested)
            {
                sound.Writer.TryWrite(resample.Mono16k(buffer, read, wav.WaveFormat));
                sent += read;
                // Pacing: after sending 2 s of audio with 1.5 s elapsed, ahead is 0.5 s and the
                // loop waits that long, so audio arrives at speaking speed.
                var ahead = TimeSpan.FromSeconds((double)sent / wav.WaveFormat.AverageBytesPerSecond) - clock.Elapsed;
                if (ahead > TimeSpan.Zero) await Task.Delay(ahead, cancel);
            }
            // 마지막 말도 조각으로 끝나도록 뒤에 3초의 무음을 덧붙입니다.
            for (int i = 0; i < 30 && !cancel.IsCancellationRequested; i++)
            { sound.Writer.TryWrite(new float[1600]); await Task.Delay(100, cancel); }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Each pass drains available audio first, then trims a backlog, then transcribes one finished
    /// piece, then previews the unfinished one, and otherwise waits for audio.
    /// </summary>
    async Task Read(Action<Heard> heard, CancellationToken cancel)
    {
        // 받아적기 일꾼은 다른 일을 밀어내지 않도록 낮은 우선순위로 돕니다.
        Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
        var segmenter = new SpeechSegmenter();
        // Each entry keeps the piece, its start offset in stream samples and the clock time it was
        // queued.
        var waiting = new Queue<(SpeechPiece piece, long atSample, double atSeconds)>();
        var lag = new LagWatch();
        var clock = Stopwatch.StartNew();
        // unfinished holds only the latest non-final piece; lastFinished is the utterance number
        // of the last finished piece sent.
        SpeechPiece? unfinished = null; int lastFinished = 0;
        long heardSamples = 0;
        int levelEvery = 0;
        try
        {
            while (!cancel.IsCancellationRequested)
            {
                if (sound.Reader.TryRead(out var part))
                {
                    heardSamples += part.LongLength;
                    // A finished piece's start is taken as heardSamples minus its length: with
                    // 48000 samples heard and a 32000-sample piece it starts at sample 16000, or
                    // 1.0 s.
                    foreach (var piece in segmenter.Push(part))
                        if (piece.Final) { waiting.Enqueue((piece, heardSamples - piece.Samples.Length, clock.Elapsed.TotalSeconds)); unfinished = null; }
                        else unfinished = piece;
                    // A level reading goes out on every second chunk.
                    if (++levelEvery % 2 == 0) heard(new Heard.Level(segmenter.Level));
                    // Returning to the top drains all queued audio before any transcription
                    // starts.
                    continue;
                }
                if (waiting.Count > Behind)
                {
                    // 확정 조각이 쌓이면 마지막 하나만 남기고 건너뛰어 말을 다시 따라잡습니다.
                    double behind = clock.Elapsed.TotalSeconds - waiting.Peek().atSeconds;
                    int skipped = 0;
                    while (waiting.Count > 1) { waiting.Dequeue(); skipped++; }
                    Diagnostics.AppLog.Note("captions", $"따라가지 못해 앞 조각 {skipped}개를 건너뜀 — 이 PC에는 더 작은 모델이나 그래픽 사용이 맞음");
                    // report only posts a Slow message when the lag watch returns a value.
                    report(lag.Dropped(behind));
                }
                if (waiting.TryDequeue(out var done))
                {
                    var words = await Recognise(done.piece.Samples, cancel);
                    lastFinished = done.piece.Utterance;
                    // The offset becomes seconds at 16000 samples per second; Math.Max keeps it
                    // from going below zero.
                    heard(new Heard.Words(words, true, TimeSpan.FromSeconds(Math.Max(0, done.atSample) / 16000d)));
                    // Latency runs from queueing to the end of recognition.
                    report(lag.Add(clock.Elapsed.TotalSeconds - done.atSeconds));
                    continue;
                }
                // 기다리는 확정 조각이 없으면 말하는 중인 조각을 미리 받아적어 보냅니다 — 그사이 확정 조각이 들어왔으면 버립니다.
                if (unfinished is { } current && current.Utterance > lastFinished)
                {
                    // Cleared before the await, so the same piece is not previewed again unless
                    // the segmenter sends a newer one.
                    unfinished = null;
                    var words = await Recognise(current.Samples, cancel);
                    // The preview is dropped if a finished piece arrived meanwhile or its
                    // utterance has already been finalised.
                    if (waiting.Count > 0 || current.Utterance <= lastFinished) continue;
                    heard(new Heard.Words(words, false, null));
                    continue;
                }
                // Cancellation makes this wait throw, which ends the loop silently below.
                await sound.Reader.WaitToReadAsync(cancel);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception x)
        {
            Diagnostics.AppLog.Error("captions", x);
            heard(new Heard.Failed("음성인식이 멈췄습니다 — 다시 켜 주세요 (" + x.Message + ")"));
        }

        void report(double? behind)
        {
            if (behind is not { } s) return;
            Diagnostics.AppLog.Note("captions", $"자막이 말보다 {s:0.0}초 늦음 · 더 가벼운 모델 권장");
            heard(new Heard.Slow(s));
        }
    }

    async Task<string> Recognise(float[] samples, CancellationToken cancel)
    {
        // Returns an empty string once Stop has cleared the processor.
        if (processor is null) return "";
        var text = new System.Text.StringBuilder();
        await foreach (var segment in processor.ProcessAsync(samples, cancel))
            // 말이 없을 확률이 높은 조각은 모델이 지어낸 말이라 걸러냅니다.
            if (segment.NoSpeechProbability < 0.6f) text.Append(segment.Text);
        return text.ToString().Trim();
    }

    public Task Stop()
    {
        // Cancelling first lets the RecordingStopped handler see the stop as intended.
        running?.Cancel();
        try { capture?.StopRecording(); } catch (Exception x) when (x is System.Runtime.InteropServices.COMException or InvalidOperationException) { }
        capture?.Dispose(); capture = null;
        // 쓰는 도중 음성인식을 없애지 않도록 일꾼이 끝난 뒤에 비웁니다.
        // 모델을 내려놓는 데 시간이 걸릴 수 있어, 멈추는 쪽은 기다리지 않습니다.
        var (reading, model, going) = (processor, factory, worker);
        processor = null; factory = null;
        // Waits for the reader, then disposes the processor before the factory; errors are logged,
        // not thrown.
        _ = Task.Run(async () => { try { if (going is not null) await going.ConfigureAwait(false); if (reading is not null) await reading.DisposeAsync().ConfigureAwait(false); model?.Dispose(); } catch (Exception x) { Diagnostics.AppLog.Error("captions", x); } });
        return Task.CompletedTask;
    }

    /// <summary>받은 소리를 한 채널로 모으고 16kHz로 바꿉니다 — 묶음 사이에서도 위치가 이어집니다.</summary>
    sealed class Resampler
    {
        private readonly double step;
        private double position;
        private float last;

        /// <summary>
        /// The step is input frames per output sample: 48000 to 16000 gives 3, taking every third
        /// frame.
        /// </summary>
        public Resampler(int from, int to) => step = (double)from / to;

        public float[] Mono16k(byte[] buffer, int bytes, WaveFormat format)
        {
            int channels = Math.Max(1, format.Channels);
            // IEEE float, or the extensible format at 32 bits, is read as float; other widths are
            // read as integers.
            bool floating = format.Encoding == WaveFormatEncoding.IeeeFloat
                || (format.Encoding == WaveFormatEncoding.Extensible && format.BitsPerSample == 32);
            int width = format.BitsPerSample / 8;
            int frames = bytes / (width * channels);
            var mono = new float[frames];
            for (int f = 0; f < frames; f++)
            {
                float sum = 0f;
                for (int c = 0; c < channels; c++)
                {
                    int at = (f * channels + c) * width;
                    // Three-byte samples are placed in the top of an int and shifted back by 8 to
                    // keep the sign, then divided by 2^23.
                    sum += floating ? BitConverter.ToSingle(buffer, at) : width switch
                    {
                        3 => ((buffer[at] << 8 | buffer[at + 1] << 16 | buffer[at + 2] << 24) >> 8) / 8388608f,
                        2 => BitConverter.ToInt16(buffer, at) / 32768f,
                        _ => BitConverter.ToInt32(buffer, at) / 2147483648f,
                    };
                }
                mono[f] = sum / channels;
            }
            var output = new List<float>((int)(frames / step) + 2);
            // Stops when the next frame would lie past the buffer. With 480 frames and a step of 3
            // the positions run 0 to 477, then 480 is carried over as 0.
            while (frames > 0 && Math.Floor(position) + 1 < frames)
            {
                int i = (int)Math.Floor(position);
                // After the carry the position can be as low as -1; index -1 uses the previous
                // buffer's last sample.
                float from = i < 0 ? last : mono[i];
                float to = mono[i + 1];
                output.Add(Lerp(from, to, (float)(position - i)));
                position += step;
            }
            // Subtracting the frame count keeps the position relative to the next buffer.
            position -= frames;
            if (frames > 0) last = mono[frames - 1];
            return output.ToArray();
        }

        static float Lerp(float a, float b, float t) => a + (b - a) * t;
    }
}
