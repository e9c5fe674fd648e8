using Fenneza.Media;

namespace Fenneza;

/// <summary>
/// STAND-IN: a camera is a device, and reading its frames needs a Media Foundation capture path
/// that this build does not carry. This class keeps the shape the share shelf drives — it finds
/// the named camera among <see cref="CaptureSources.Cameras"/> and would push its frames to
/// <c>frames:camera-&lt;name&gt;</c> with <see cref="Engine.FrameSources.Push"/> — but starting one
/// only says, through <see cref="Problem"/>, that the picture cannot be taken.
/// </summary>
public sealed class CameraFeed : IDisposable
{
    /// <summary>The camera running now, or null.</summary>
    public string? Name { get; private set; }

    /// <summary>Why the last start did not give a picture.</summary>
    public string? Problem { get; private set; }

    public Task<bool> Start(string camera)
    {
        Name = null;
        Problem = CaptureSources.Cameras().Any(c => c.Name == camera)
            ? $"카메라 영상을 가져오지 못했습니다 — 이 빌드는 카메라를 열 수 없습니다 ({camera})"
            : $"카메라를 찾을 수 없습니다 — {camera}";
        return Task.FromResult(false);
    }

    public Task Stop()
    {
        Name = null;
        Problem = null;
        return Task.CompletedTask;
    }

    public void Dispose() => Name = null;
}
