using System.Diagnostics;
using System.Reflection;
using System.Windows;
using Fenneza.Diagnostics;
using Fenneza.Text;

namespace Fenneza;

/// <summary>정보 창 — 판과 라이선스, 업데이트 확인, 문제 보고, 처음 화면.</summary>
public partial class AboutWindow : Window
{
    /// <summary>What the window needs from the update check the main window runs.</summary>
    public sealed record UpdateHooks(Func<bool> GetAuto, Action<bool> SetAuto, Func<DateTimeOffset?> LastCheck, Func<Task<string>> CheckNow);

    private readonly UpdateHooks hooks;

    /// <summary>The welcome window was asked for; the owner shows it once this one is closed.</summary>
    public bool WelcomeAsked { get; private set; }

    public AboutWindow(string? licenceSummary, bool onAir, UpdateHooks hooks)
    {
        InitializeComponent();
        this.hooks = hooks;
        Version.Text = "Fenneza " + (Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "");
        Licence.Text = KoreanText.KeepAll(licenceSummary ?? "라이선스를 읽지 못했습니다");
        AutoCheck.IsChecked = hooks.GetAuto();
        ShowLastCheck();
        // 송출 중에는 예배를 흔들 일을 하지 않는다 — 문제 보고와 처음 화면은 예배 뒤에.
        Report.IsEnabled = Welcome.IsEnabled = !onAir;
        if (onAir) Note.Text = KoreanText.KeepAll("송출 중에는 문제 보고와 처음 화면을 열지 않습니다. 예배 뒤에 누릅니다.");
    }

    private void ShowLastCheck() =>
        LastCheck.Text = hooks.LastCheck() is { } at ? $"마지막 확인 {at.ToLocalTime():yyyy-MM-dd HH:mm}" : "아직 확인하지 않았습니다";

    private void OnAutoCheck(object sender, RoutedEventArgs e) => hooks.SetAuto(AutoCheck.IsChecked == true);

    private async void OnCheckNow(object sender, RoutedEventArgs e)
    {
        CheckNow.IsEnabled = false;
        CheckResult.Text = "확인하는 중…";
        try { CheckResult.Text = KoreanText.KeepAll(await hooks.CheckNow()); }
        finally { CheckNow.IsEnabled = true; }
        ShowLastCheck();
    }

    /// <summary>Opens the log folder, to be sent to support with the files in it.</summary>
    private void OnReport(object sender, RoutedEventArgs e)
    {
        AppLog.Flush();
        Note.Text = KoreanText.KeepAll($"이 폴더의 기록 파일을 support@helpdesk.example 으로 보냅니다: {AppLog.Folder}");
        if (AppLog.Folder is not { } folder) return;
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true }); }
        catch (Exception x) when (x is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }

    private void OnWelcome(object sender, RoutedEventArgs e)
    {
        WelcomeAsked = true;
        Close();
    }
}
