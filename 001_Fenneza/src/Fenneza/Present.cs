namespace Fenneza;

using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

/// <summary>What the monitor receives after Fenneza's frame leaves the process.</summary>
/// <remarks>
/// CPU completion points only prove where software entered composition.  The
/// DWM schedule gives the next vertical blank and refresh period; its timestamps
/// share a clock with QueryPerformanceCounter.  Adding the calibrated display
/// module turns that corrected GPU-leave instant into glass-emission latency.
/// Formats without a measured latency field report zero instead.
/// </remarks>
static class PresentTiming {
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct TimingInfo {
        public uint Size;
        public uint RefreshNumerator, RefreshDenominator;
        public ulong RefreshPeriod;
        public uint ComposeNumerator, ComposeDenominator;
        public ulong VBlank, Refresh;
        public uint DxRefresh;
        public ulong Compose, Frame;
        public uint DxPresent;
        public ulong RefreshFrame, FrameSubmitted;
        public uint DxPresentSubmitted;
        public ulong FrameConfirmed;
        public uint DxPresentConfirmed;
        public ulong RefreshConfirmed;
        public uint DxRefreshConfirmed;
        public ulong FramesLate;
        public uint FramesOutstanding;
        public ulong FrameDisplayed, QpcFrameDisplayed, RefreshFrameDisplayed;
        public ulong FrameComplete, QpcFrameComplete, FramePending, QpcFramePending;
        public ulong FramesDisplayed, FramesComplete, FramesPending, FramesAvailable,
            FramesDropped, FramesMissed, RefreshNextDisplayed, RefreshNextPresented,
            RefreshesDisplayed, RefreshesPresented, RefreshStarted, PixelsReceived,
            PixelsDrawn, BuffersEmpty;
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetCompositionTimingInfo(
        nint window, ref TimingInfo info);

    /// <summary>CPU submission is evidence, not the end you experience.</summary>
    public static void Drawn(PresentLag lag) {
        double host = Stopwatch.GetTimestamp();
        var info = new TimingInfo { Size = (uint)Marshal.SizeOf<TimingInfo>() };
        if (DwmGetCompositionTimingInfo(0, ref info) != 0
            || info.RefreshPeriod == 0 || info.VBlank == 0) return;
        double qpc = Stopwatch.Frequency, period = info.RefreshPeriod;
        double late = host - info.VBlank;
        double next = info.VBlank + Math.Ceiling(Math.Max(0, late) / period) * period;
        lag.Report(host / qpc, (next + period) / qpc);
    }

    /// <summary>The display's latency as its EDID reports it.  Zero means the
    /// connection supplies no measurement.</summary>
    public static double DisplayMilliseconds(DisplayInfo display) {
        var edid = Edid(display);
        return edid is null ? 0 : DisplayLatency.HdmiVideoLatency(edid) ?? 0;
    }

    private static byte[]? Edid(DisplayInfo? display) {
        var key = display?.Key;
        if (key is not { Length: > 0 } || !key.StartsWith(@"\\?\", StringComparison.Ordinal)) return null;
        var parts = key[4..].Split('#');
        if (parts.Length < 3) return null;
        try {
            using var parameters = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Enum\" + parts[0] + @"\" + parts[1] +
                @"\" + parts[2] + @"\Device Parameters");
            return parameters?.GetValue("EDID") as byte[];
        } catch (Exception f) when (f is System.Security.SecurityException or
            UnauthorizedAccessException or System.IO.IOException) { return null; }
    }
}
