using System.Runtime.InteropServices;

namespace Fenneza;

/// Keeps the PC and its screens awake while something is on the air: no sleep, no screen saver, no monitor power-off.
internal static class KeepAwake
{
    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    private const uint Continuous = 0x80000000, SystemRequired = 0x1, DisplayRequired = 0x2;
    private const int SysCommand = 0x0112;
    private const int ScreenSave = 0xF140, MonitorPower = 0xF170;

    private static bool holding;

    /// Asks Windows to stay awake while `on`, and lets it rest again when not.
    public static void Hold(bool on)
    {
        holding = on;
        SetThreadExecutionState(on ? Continuous | SystemRequired | DisplayRequired : Continuous);
    }

    /// The window's message hook: while holding, the screen saver and monitor power-off are refused.
    public static nint Hook(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (holding && message == SysCommand && ((int)wParam & 0xFFF0) is ScreenSave or MonitorPower)
        {
            handled = true;
            return 0;
        }
        return 0;
    }
}
