/*
 * Runs a check supplied by the caller and shows its findings, first when the window loads and
 * again on each Again click. Each refresh counts failures and warnings to set the summary text and
 * colour, then fills the rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Fenneza.Diagnostics;
using Fenneza.Live;

namespace Fenneza;

/// <summary>
/// 예배 전 점검 — 고칠 것과 확인할 것이 따로 보이게.
/// </summary>
public partial class ServiceCheckWindow : Window
{
    /// <summary>
    /// Called anew on every refresh, so each click re-runs the whole check.
    /// </summary>
    private readonly Func<Task<List<CheckFinding>>> check;

    public ServiceCheckWindow(Func<Task<List<CheckFinding>>> run, string scope)
    {
        InitializeComponent();
        check = run;
        Scope.Text = scope;
        Loaded += async (_, _) => await Refresh();
    }

    private async Task Refresh()
    {
        // Disabled while a check runs so clicks cannot start overlapping refreshes.
        Again.IsEnabled = false;
        Summary.Text = "점검하는 중…";
        List<CheckFinding> findings;
        try { findings = await check(); }
        catch (Exception ex)
        {
            AppLog.Error("check", ex);
            // A thrown check becomes one Failure finding, so the summary reads "1 to fix" and the
            // button still re-enables.
            findings = [new CheckFinding(CheckSeverity.Failure, "점검을 끝내지 못했습니다", ex.Message)];
        }
        var errors = findings.Count(f => f.Severity == CheckSeverity.Failure);
        var warnings = findings.Count(f => f.Severity == CheckSeverity.Warning);
        // For example, 2 failures and 1 warning give "고칠 것 2개 · 확인할 것 1개".
        Summary.Text = errors + warnings == 0 ? "문제 없음 — 예배를 시작해도 됩니다"
            : errors > 0 ? $"고칠 것 {errors}개{(warnings > 0 ? $" · 확인할 것 {warnings}개" : "")}"
            : $"확인할 것 {warnings}개";
        Summary.Foreground = (Brush)FindResource(errors > 0 ? "Danger" : warnings > 0 ? "Warning" : "Accent");

        // Rows are sorted by the severity enum value, highest first.
        Rows.ItemsSource = findings.Count == 0
            ? [new CheckRow("\uE73E", (Brush)FindResource("Accent"),
                "모두 있습니다", "화면·미디어 폴더·플레이리스트의 파일·배경·글꼴")]
            : findings.OrderByDescending(f => f.Severity)
                .Select(f => new CheckRow(f.Severity == CheckSeverity.Failure ? "\uEA39" : "\uE7BA",
                    (Brush)FindResource(f.Severity == CheckSeverity.Failure ? "Danger" : "Warning"),
                    f.Title, f.Detail)).ToList();
        Again.IsEnabled = true;
    }

    private async void OnAgain(object sender, RoutedEventArgs e) => await Refresh();
}
