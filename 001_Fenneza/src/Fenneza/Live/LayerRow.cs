using System.ComponentModel;
using System.Runtime.CompilerServices;
using Fenneza.Media;

namespace Fenneza;

/// <summary>One row of the layers card: a layer of the output (<see cref="Key"/>), whether
/// the look lets it show (<see cref="Allowed"/>), whether it holds something now
/// (<see cref="Visible"/>) and what that is (<see cref="Detail"/>).</summary>
public sealed class LayerRow(string key, string title) : INotifyPropertyChanged
{
    /// <summary>
    /// A new row is allowed and empty until the live state fills it.
    /// </summary>
    bool allowed = true, visible;
    string detail = "";

    public string Key { get; } = key;
    public string Title { get; } = title;

    public bool Allowed { get => allowed; set => Set(ref allowed, value); }
    public bool Visible { get => visible; set => Set(ref visible, value); }

    public string Detail
    {
        get => detail;
        // Summary is built from detail, so a real change here also raises Summary. Without this, a
        // bound summary would go stale.
        set { if (Set(ref detail, value)) PropertyChanged?.Invoke(this, new(nameof(Summary))); }
    }

    /// <summary>What the row says it holds: a shared screen, window or camera by its kind and
    /// name, anything else by its file name.</summary>
    public string Summary =>
        CaptureSources.CameraOf(detail) is not null ? "카메라 · " + CaptureSources.Label(detail)
        : CaptureSources.WindowOf(detail) is not null ? "창 · " + CaptureSources.Label(detail)
        : CaptureSources.IsScreenOrWindow(detail) ? "화면 · " + CaptureSources.Label(detail)
        : detail;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns false and raises nothing when the value is unchanged. Callers can then raise
    /// dependent properties only on a real change.
    /// </summary>
    bool Set<T>(ref T field, T value, [CallerMemberName] string? property = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        return true;
    }
}
