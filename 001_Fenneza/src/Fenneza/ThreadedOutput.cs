using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Fenneza.Diagnostics;
using Fenneza.Engine;

namespace Fenneza;

/// What a live output asks of whatever draws its frames. The output calls both
/// members on its own thread.
internal interface IOutputPainter
{
    bool Wants(double at, double frameInterval, bool force);

    void Paint(System.Windows.Media.Imaging.WriteableBitmap target);
}

/// A live output that draws itself on its own thread.
///
/// The window is built on its own STA thread with its own dispatcher, and each 
/// frame is chosen there, on `CompositionTarget.Rendering`. The painter decides
/// whether a frame is wanted; only then is the picture locked and painted.
internal sealed class ThreadedOutput : IOutput
{
    private readonly IOutputPainter painter;
    private readonly string name;
    private readonly Func<bool> onAir;
    private readonly Action<EngineException>? onProblem;
    private readonly Action? onFault;

    private readonly RepeatedFault fault = new();
    private readonly RepeatedFault problems = new();

    /// <summary>
    /// Captured on the constructing thread so `Closed` is raised there, not on the output thread.
    /// With no context, `Closed` is never raised.
    /// </summary>
    private readonly SynchronizationContext owner = SynchronizationContext.Current!;
    private readonly ManualResetEventSlim ready = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly Thread thread;

    private readonly FrameTimes frameTimes = new();
    private bool force = true; // before the first frame is worth fetching
    private double frameInterval = 1000.0 / 60;
    private Dispatcher? dispatcher;
    private OutputWindow? window;
    private WriteableBitmap? bitmap;
    private Exception? startFailure;
    private volatile bool stopping;
    private volatile DisplayInfo display;
    private volatile bool lost;
    private volatile bool aside;

    private long frames;
    private long failed;
    private long calls;
    private long drawTicks;

    private double lastFrame;
    private double frameMinute;
    private long failedAtMinute;

    private static int failNextDraws;

    public ThreadedOutput(IOutputPainter painter, DisplayInfo display, int width, int height,
                          string name = "출력", bool aside = true, Func<bool>? onAir = null,
                          Action<EngineException>? fail = null, Action? lost = null)
    {
        this.onFault = lost;
        this.painter = painter;
        this.display = display;
        this.name = name;
        // With no `onAir` given, the output is always on air, so frame times are always logged.
        this.onAir = onAir ?? (() => true);
        this.onProblem = fail;
        this.aside = aside;

        thread = new Thread(() => Run(display, width, height, aside))
        {
            Name = "output " + name, IsBackground = true
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // `Run` sets `ready` in its `finally`, so this returns after setup either succeeds or
        // records `startFailure`.
        ready.Wait();

        if (startFailure is not null)
            throw new InvalidOperationException("출력 창을 만들지 못했습니다: " + startFailure.Message,
                startFailure);
    }

    public DisplayInfo Display => display;
    public bool IsLost => lost;
    public bool IsAside => aside;
    public long Frames => Interlocked.Read(ref frames);

    /// Makes the next `count` draws fail, for a test of the fail path.
    internal static void FailNextDraws(int count) => Volatile.Write(ref failNextDraws, count);
    public long Failed => Interlocked.Read(ref failed);

    /// The renders WPF asked this output for — drawn or not. A frame that was
    /// asked for and not made is counted here and not in `Frames`.
    public long Calls => Interlocked.Read(ref calls);

    public double MeanDrawMilliseconds
    {
        get
        {
            long n = Frames;
            // With no frames this is 0. For example, 10 frames whose draws total 50 ms of ticks
            // give 5 ms.
            return n == 0
                ? 0
                : Interlocked.Read(ref drawTicks) * 1000.0 / Stopwatch.Frequency / n;
        }
    }

    public event EventHandler? Closed;

    /// Runs on the output's own thread, which owns the window and its
    /// dispatcher. The picture is allocated here too, so its pixels end up on
    /// the thread that writes them.
    private void Run(DisplayInfo placed, int width, int height, bool aside)
    {
        try
        {
            dispatcher = Dispatcher.CurrentDispatcher;

            // An exception that escapes a dispatcher callback ends the loop.
            // Handled, the loop carries on.
            dispatcher.UnhandledException += (_, error) =>
            {
                Fault(error.Exception);
                error.Handled = true;
            };

            bitmap = NewPicture(width, height);
            window = new OutputWindow(placed, bitmap, name, aside);
            window.Closed += (_, _) =>
            {
                stopping = true;
                dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
                var closed = Closed;
                if (closed is not null)
                    owner?.Post(_ => closed(this, EventArgs.Empty), null);
            };
            CompositionTarget.Rendering += OnRendering;
        }
        catch (Exception error)
        {
            startFailure = error;
        }
        finally
        {
            ready.Set();
        }

        // The loop runs only after a clean setup. The handler is removed once the loop ends.
        if (startFailure is null)
            Dispatcher.Run();

        CompositionTarget.Rendering -= OnRendering;
    }

    private static WriteableBitmap NewPicture(int width, int height) =>
        new(width, height, 96, 96, PixelFormats.Pbgra32, null);

    /// One dispatcher item per thing to do, in the order it was asked for.
    private void Post(Action action)
    {
        // After stopping, requests are dropped without notice.
        if (stopping)
            return;
        dispatcher!.BeginInvoke(action);
    }

    public void Show() => Post(() => window!.Show());

    public void MoveTo(DisplayInfo to)
    {
        lost = false;
        display = to;
        Post(() => window!.MoveTo(to));
    }

    // Flags first: they take effect now, on the caller's thread, before the
    // window is told.
    public void Lose()
    {
        lost = true;
        // Unlike the lambdas elsewhere, this method group reads `window` now, on the caller's
        // thread, not when the dispatcher item runs.
        Post(window!.Lose);
    }

    public void StepAside(bool on)
    {
        aside = on;
        Post(() => window!.StepAside(on));
    }

    public void Resize(int width, int height) => Post(() =>
    {
        // The old picture is replaced, not resized. `force` makes the next render draw regardless
        // of the painter.
        bitmap = NewPicture(width, height);
        window!.ShowPicture(bitmap);
        force = true;
    });

    /// Waited for, unlike everything else here, so the picture is on disk when
    /// this returns.
    public void SavePicture(string path)
    {
        if (stopping)
            return;
        dispatcher!.Invoke(() => SmokeWindows.Save(window!, path), DispatcherPriority.Normal,
            CancellationToken.None, TimeSpan.FromSeconds(10));
    }

    public void SetBackdrop(Color color) => Post(() => window!.SetBackdrop(color));

    /// Waited for, up to three seconds, so the output thread has ended when
    /// this returns.
    public void Close()
    {
        if (stopping)
            return;
        var d = dispatcher!;
        // Set before the close is posted, so later `Post` calls and `SavePicture` do nothing.
        stopping = true;
        d.BeginInvoke(() => window!.Close());

        // `Close` returns after three seconds even if the thread is still running.
        if (!thread.Join(TimeSpan.FromSeconds(3)))
            AppLog.Note("output", "출력 스레드가 3초 안에 끝나지 않음 · " + name);
    }

    /// Every render WPF asks this window for. Each that is not drawn is
    /// `Calls − Frames`. While on air, frame times are gathered and logged
    /// once a minute.
    private void OnRendering(object? sender, EventArgs e)
    {
        if (stopping)
            return;
        Interlocked.Increment(ref calls);
        double elapsedMs = clock.Elapsed.TotalMilliseconds;

        // The interval between renders, smoothed and held between 4 and 40 ms.
        frameInterval = Math.Clamp(frameInterval * 0.9 + (elapsedMs - lastFrame) * 0.1,
            4, 40);

        bool drew = Draw(elapsedMs);

        if (onAir())
        {
            // Draw time is given only for a frame that was drawn. A skipped frame adds just its
            // gap.
            frameTimes.Add(elapsedMs - lastFrame, drew ? clock.Elapsed.TotalMilliseconds - elapsedMs : null);
            if (elapsedMs - frameMinute >= 60_000)
            {
                frameMinute = elapsedMs;
                long failedThisMinute = Failed - failedAtMinute;
                // Moves the mark to the count just read, so each failure is reported in one minute
                // only.
                failedAtMinute += failedThisMinute;
                string? line = frameTimes.Take();
                if (line is not null)
                    AppLog.Note("frames", failedThisMinute > 0 ? $"{name} {line} · 실패 {failedThisMinute}" : name + " " + line);
            }
        }
        else
        {
            // Off air the minute starts over and what was gathered is dropped.
            frameMinute = elapsedMs;
            // `Take` here only empties what was gathered.
            failedAtMinute = Failed;
            frameTimes.Take();
        }
        lastFrame = elapsedMs;
    }

    private void Fault(Exception error)
    {
        var (logged, dead) = fault.Failed(error.GetType().Name + " · " + error.Message, clock.Elapsed);
        if (logged)
            AppLog.Note("output", $"출력 스레드 오류 · {name} · {error.GetType().Name} · {error.Message}");
        if (dead)
            onFault?.Invoke();
    }

    /// Draws a frame if the painter wants one at this render's time; true when
    /// a frame was drawn.
    private bool Draw(double at)
    {
        try
        {
            if (!painter.Wants(at, frameInterval, force))
                return false;
        }
        catch (ObjectDisposedException)
        {
            // A disposed object is taken as shutdown: rendering stops with no fault and no failed
            // frame.
            stopping = true;
            return false;
        }
        catch (Exception error) when (error is not EngineException)
        {
            Fault(error);
            return false;
        }

        // Cleared before painting; a failed paint sets it again below.
        force = false;
        var target = bitmap!;
        long start = Stopwatch.GetTimestamp();
        bool drew = false;
        target.Lock();
        try
        {
            // Before the paint, so a test's failure takes the same path as a
            // real one.
            if (Volatile.Read(ref failNextDraws) > 0 && Interlocked.Decrement(ref failNextDraws) >= 0)
                throw new EngineException("시험: 일부러 실패한 그리기");

            painter.Paint(target);
            // The whole picture is marked changed, whatever the painter touched.
            target.AddDirtyRect(new Int32Rect(0, 0, target.PixelWidth, target.PixelHeight));
            fault.Drew();
            problems.Drew();
            drew = true;
        }
        catch (EngineException error)
        {
            // The problem is passed on only when the first flag from `Failed` is set, as `Fault`
            // does for logging.
            if (problems.Failed(error.Message, clock.Elapsed).Item1)
                onProblem?.Invoke(error);
        }
        catch (ObjectDisposedException)
        {
            stopping = true;
        }
        catch (Exception error)
        {
            Fault(error);
        }
        finally
        {
            target.Unlock();
        }

        if (!drew)
        {
            // A frame lost to stopping is not counted as failed and forces no retry.
            if (!stopping)
            {
                Interlocked.Increment(ref failed);
                force = true; // try again on the next render
            }
            return false;
        }

        Interlocked.Add(ref drawTicks, Stopwatch.GetTimestamp() - start);
        Interlocked.Increment(ref frames);
        return true;
    }
}
