using System.Windows.Media.Imaging;
using Fenneza.Engine;

namespace Fenneza;

/// Paints the stage monitor with the engine's stage scene, when the stage has
/// changed (its version moved), a frame is forced, or a clip it shows is moving —
/// that last about 15 times a second, as the multiview tile is.
internal sealed class StagePainter : IOutputPainter
{
    private readonly EngineSession engine;
    private readonly Func<long> version;
    private readonly Func<bool> showsVideo;
    private long seen = -1;
    private double drawnAt;

    public StagePainter(EngineSession engine, Func<long> version, Func<bool> showsVideo)
    {
        this.engine = engine;
        this.version = version;
        this.showsVideo = showsVideo;
    }

    public bool Wants(double nowMilliseconds, double frameInterval, bool forced)
    {
        var now = version();
        var moving = showsVideo() && engine.Animating == EngineSession.Motion.Moving && nowMilliseconds - drawnAt >= 66;
        if (!forced && now == seen && !moving) return false;
        seen = now;
        drawnAt = nowMilliseconds;
        return true;
    }

    /// The stage's text is sized for 1080 lines and scaled to the picture's height.
    public void Paint(WriteableBitmap picture) =>
        engine.RenderStage(picture.PixelWidth, picture.PixelHeight, (float)(picture.PixelHeight / 1080.0),
                           picture.BackBuffer, picture.BackBufferStride);
}

/// Paints the broadcast lower third, when it has changed, a frame is forced, or
/// its layers are moving (and once more after they stop, for the last frame).
internal sealed class BroadcastPainter : IOutputPainter
{
    private readonly EngineSession engine;
    private readonly Func<long> version;
    private long seen = -1;
    private bool wasMoving;

    public BroadcastPainter(EngineSession engine, Func<long> version)
    {
        this.engine = engine;
        this.version = version;
    }

    public bool Wants(double nowMilliseconds, double frameInterval, bool forced)
    {
        var now = version();
        var moving = engine.BroadcastAnimating;
        if (!forced && now == seen && !moving && !wasMoving) return false;
        seen = now;
        wasMoving = moving;
        return true;
    }

    public void Paint(WriteableBitmap picture) =>
        engine.RenderBroadcast(picture.PixelWidth, picture.PixelHeight, picture.BackBuffer, picture.BackBufferStride);
}
