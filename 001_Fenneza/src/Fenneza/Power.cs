using System.Runtime.InteropServices;

namespace Fenneza;

/// How the PC is powered, for the status card: on battery, or held back by the power-saver plan.
internal static class Power
{
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

    [DllImport("powrprof.dll")]
    private static extern uint PowerGetActiveScheme(nint root, out nint scheme);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    private static readonly Guid PowerSaver = new("a1841308-3541-4fab-bc81-f71556f20b4a");

    public sealed record State(string Text, bool Danger, bool Warning);

    /// Null while the PC is plugged in on a plan that does not hold it back.
    public static State? Now()
    {
        if (GetSystemPowerStatus(out var status) && status.ACLineStatus == 0)
        {
            var percent = status.BatteryLifePercent;
            return percent <= 100
                ? new State($"배터리 {percent}% — 전원을 연결하십시오", percent < 20, true)
                : new State("배터리로 실행 중 — 전원을 연결하십시오", false, true);
        }
        if (PowerGetActiveScheme(0, out var scheme) == 0)
        {
            var saver = Marshal.PtrToStructure<Guid>(scheme) == PowerSaver;
            LocalFree(scheme);
            if (saver) return new State("절전 전원 계획 — 화면이 느려질 수 있습니다", false, true);
        }
        return null;
    }
}
