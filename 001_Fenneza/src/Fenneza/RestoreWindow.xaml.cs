using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Fenneza.Backup;
using Fenneza.Diagnostics;
using Fenneza.Engine;

namespace Fenneza;

/// <summary>
/// 무엇을 받을지 고르고 복원합니다.
/// <para>
/// 송출 중에는 시작을 막습니다. 받는 동안엔 복원 버튼이 잠깁니다.
/// </para>
/// </summary>
public partial class RestoreWindow
{
    /// <summary>받을 부품. 기본은 곡과 설정 둘 다입니다.</summary>
    private readonly HashSet<string> parts = ["songs", "settings"];

    /// <summary>
    /// Every Drive call made here goes through google.Service: listing, previews, free space and
    /// the restore itself. The window also uses google.Report to announce a result when it has
    /// already been closed.
    /// </summary>
    private readonly GoogleBackup google;

    /// <summary>송출 중이면 참입니다 — 그동안은 복원을 시작하지 않습니다.</summary>
    private readonly Func<bool> onAir;

    /// <summary>읽어 온 목록 — <see cref="Refresh"/>가 다시 읽지 않도록 둡니다.</summary>
    private List<DriveEntry> available = [];

    /// <summary>받는 중이면 걸려 있는 취소. 받는 동안엔 버튼이 잠깁니다.</summary>
    private CancellationTokenSource? fetching;

    /// <param name="google">Google Drive 백업.</param>
    /// <param name="onAir">송출 중이면 참입니다.</param>
    internal RestoreWindow(GoogleBackup google, Func<bool> onAir)
    {
        InitializeComponent();
        this.google = google;
        this.onAir = onAir;

        // Listing only starts once the window has loaded, so the text and panels that Read changes
        // already exist.
        Loaded += async (_, _) => await Read();
    }

    private async Task Read()
    {
        // The choice panel stays collapsed in this case, so later Refresh calls from the version
        // list or the overwrite box return at once.
        if (google.Service.IsRestoring)
        {
            // 앞선 일이 끝나기 전에 다른 일을 시작하면 서로 빼앗습니다.
            Reading.Text = "복원이 아직 받는 중입니다. 끝나면 상태 줄에 알려 드립니다.";
            return;
        }

        (List<DriveEntry> current, List<DriveEntry> earlier) listed;
        // Only Drive and sign-in errors are caught here. Their message replaces the loading text
        // and nothing else is shown.
        try { listed = await google.Service.LoadAvailable(); }
        catch (Exception e) when (e is DriveException or GoogleAuthException)
        {
            Reading.Text = e.Message;
            return;
        }

        // Only the current backup's entries are kept for previews and the restore. Earlier
        // versions become rows in the version list only.
        available = listed.current;

        Reading.Visibility = Visibility.Collapsed;
        // The empty notice needs both lists to be empty. A backup with only earlier versions still
        // shows the choices.
        if (available.Count == 0 && listed.earlier.Count == 0)
        {
            Empty.Visibility = Visibility.Visible;
            return;
        }

        // 앞선 판에서 받을 수 있는 것은 설정뿐입니다.
        List<VersionChoice> rows = [new("최신 백업", null)];
        // The first row has a null entry and stands for the latest backup. Each earlier version is
        // titled by its VersionDate, or by its Name when VersionDate gives null.
        rows.AddRange(listed.earlier.Select(v => new VersionChoice(BackupService.VersionDate(v) is { } at
            ? $"{at:yyyy년 M월 d일 HH:mm}" : v.Name, v)));
        Version.ItemsSource = rows;
        Version.SelectedIndex = 0;
        // With index 0 selected, ChosenVersion starts out null. The row is hidden when there are
        // no earlier versions.
        VersionRow.Visibility = listed.earlier.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // This preview asks for every part with overwrite off. It only supplies each part's count
        // and bytes for the row labels, whatever is checked.
        RestorePreview preview = google.Service.Preview(available, BackupPlan.AllParts, false);
        foreach ((string part, string name) in BackupWindow.PartNames)
        {
            // A part missing from the preview gets no checkbox. If it is one of the defaults, it
            // still stays in parts.
            if (!preview.Parts.TryGetValue(part, out var total)) { continue; }

            TextBlock size = new()
            {
                Text = $"{total.Count}개 · {Sizes.Bytes(total.Bytes)}",
                FontSize = 11,
                Foreground = (Brush)FindResource("SecondaryText"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            CheckBox box = new()
            {
                Content = name,
                Tag = part,
                IsChecked = parts.Contains(part),
                Margin = new Thickness(0, 2, 0, 2),
                Foreground = (Brush)FindResource("Text"),
            };
            // The click updates the shared parts set first, so the Refresh that follows previews
            // the new selection.
            box.Click += (_, _) =>
            {
                if (box.IsChecked == true) { parts.Add(part); }
                else { parts.Remove(part); }
                Refresh();
            };
            Parts.Children.Add(BackupWindow.Row(box, size));
        }

        // The panel must be visible before this Refresh, because Refresh returns early while it is
        // collapsed.
        Choice.Visibility = Visibility.Visible;
        Refresh();
    }

    /// <summary>
    /// 고른 앞선 판입니다. 판은 설정에만 걸리므로 설정을 받지 않으면 <c>null</c>입니다.
    /// </summary>
    private DriveEntry? ChosenVersion
        => parts.Contains("settings")
           && Version.SelectedItem is VersionChoice r ? r.Entry : null;

    private void Refresh()
    {
        // Selection and check events can fire before listing finishes, for example when
        // SelectedIndex is set during Read. This guard keeps those calls from previewing an empty
        // list.
        if (Choice.Visibility != Visibility.Visible) { return; }

        bool overwrite = Overwrite.IsChecked == true;

        RestorePreview preview = google.Service.Preview(available, parts, overwrite);
        DriveEntry? version = ChosenVersion;

        VersionRow.IsEnabled = parts.Contains("settings");
        // version is non-null only when SelectedItem is a VersionChoice, so the cast holds.
        VersionNote.Text = version is null
            ? ""
            : $"설정은 {((VersionChoice)Version.SelectedItem).Title} 판으로 바뀝니다 (덮어쓰기와 상관없이).";
        VersionNote.Visibility = version is null ? Visibility.Collapsed : Visibility.Visible;

        OverwriteNote.Text = overwrite
            ? "지금 PC에 있는 같은 이름의 파일이 백업본으로 바뀝니다. 크기가 같은 미디어는 그대로 둡니다."
            : "지금 PC에 있는 파일은 건드리지 않고, 없는 것만 가져옵니다.";
        OverwriteNote.Foreground = (Brush)FindResource(overwrite ? "Warning" : "SecondaryText");

        Totals.Text = $"받을 것 {preview.Download.Count}개 · {Sizes.Bytes(preview.Bytes)}{(preview.Unchanged > 0 ? $" · 같은 파일 {preview.Unchanged}개는 건너뜀" : "")}";

        // When FreeSpace gives null, the space line keeps whatever text it had.
        long? free = google.Service.FreeSpace();
        if (free is { } space)
        {
            // The amount left is free space minus download size. For example, 10 GB free and a 3
            // GB download shows 7 GB left.
            Space.Text = preview.Fits
                ? $"받은 뒤 남는 공간 {Sizes.Bytes(space - preview.Bytes)}"
                : $"디스크 공간 부족 — 받은 뒤에도 {Sizes.Bytes(preview.SpareBytes)}는 남아야 합니다 (지금 {Sizes.Bytes(space)})";
            Space.Foreground = (Brush)FindResource(preview.Fits ? "SecondaryText" : "Warning");
        }

        // Picking an earlier settings version alone can enable restore even when there are no
        // files to download.
        RestoreButton.IsEnabled =
            fetching is null
            && preview.Fits
            && (preview.Download.Count > 0 || version is not null);
    }

    /// <summary>판을 고르면 안내를 다시 씁니다.</summary>
    private void OnVersion(object sender, SelectionChangedEventArgs e) => Refresh();

    /// <summary>덮어쓰기를 고르면 크기·표를 다시 셉니다.</summary>
    private void OnOverwrite(object sender, RoutedEventArgs e) => Refresh();

    /// <summary>
    /// 복원을 시작해 끝날 때까지 기다립니다.
    /// <para>
    /// 진행은 서비스가 올리는 <c>onProgress</c>로 받고,
    /// 취소는 여기서 건 <see cref="CancellationToken"/>로 합니다.
    /// </para>
    /// </summary>
    private async void OnRestore(object sender, RoutedEventArgs e)
    {
        // Going on air is only checked here at click time. onAir is also passed to Restore so the
        // service can check it while it runs.
        if (onAir())
        {
            Result.Text = "송출 중에는 복원하지 않습니다. 송출을 끝낸 뒤 다시 누릅니다.";
            Result.Foreground = (Brush)FindResource("Warning");
            Result.Visibility = Visibility.Visible;
            return;
        }

        // While this is non-null, Refresh keeps the restore button disabled and OnCancel has
        // something to cancel.
        fetching = new CancellationTokenSource();

        // Locking the choices stops parts, overwrite or version from changing while the restore
        // uses them.
        Choice.IsEnabled = false;
        Fetching.Visibility = Visibility.Visible;
        Result.Visibility = Visibility.Collapsed;
        RestoreButton.Visibility = Visibility.Collapsed;
        CancelButton.Visibility = Visibility.Visible;

        RestoreResult result;
        try
        {
            // [.. parts] hands the service a new array, so later changes to the set do not reach a
            // running restore.
            result = await google.Service.Restore(
                available,
                overwrite: Overwrite.IsChecked == true,
                settingsVersion: ChosenVersion,
                parts: [.. parts],
                progress: (file, done, total) => Dispatcher.BeginInvoke(() =>
                {
                    // Progress may arrive off the UI thread, hence BeginInvoke. 3 of 12 files
                    // gives 0.25, and a total of 0 gives 0 instead of dividing by zero.
                    Bar.Value = total > 0 ? (double)done / total : 0;
                    FetchText.Text = $"받는 중 {done}/{total} · {file}";
                }),
                cancel: fetching.Token,
                onAir: onAir);
        }
        catch (Exception error) when (error is DriveException or GoogleAuthException or EngineException
                                           or IOException)
        {
            // A caught error becomes a single failure labelled "복원", so it is reported through the
            // same Said path as a normal result.
            result = new RestoreResult();
            result.Failed.Add(("복원", error.Message));
        }
        finally
        {
            // Clearing the source lets Refresh enable the button again and turns OnCancel into a
            // no-op.
            fetching.Dispose();
            fetching = null;
        }

        Fetching.Visibility = Visibility.Collapsed;
        CancelButton.Visibility = Visibility.Collapsed;
        RestoreButton.Visibility = Visibility.Visible;
        CloseButton.IsEnabled = true;
        Choice.IsEnabled = true;

        Result.Text = Said(result, google.Service.Summary);
        Result.Foreground = (Brush)FindResource(result.Failed.Count > 0 || result.NotEnoughSpace ? "Warning" : "Text");
        Result.Visibility = Visibility.Visible;
        // Newlines are replaced so the note stays on one log line.
        AppLog.Note("backup", "복원 · " + Result.Text.Replace('\n', ' '));

        // 창이 이미 닫혔으면 결과만 알리고 끝냅니다.
        if (!IsVisible) { google.Report("복원 끝 · " + Result.Text.Replace('\n', ' ')); return; }

        // Files on this PC have changed, so the preview is computed again; already restored files
        // may now count as unchanged.
        Refresh();
    }

    /// <summary>복원의 결과를 한 줄로 풉니다.</summary>
    private static string Said(RestoreResult result, string summary)
    {
        // When space ran out, no other counts are reported.
        if (result.NotEnoughSpace) { return "디스크 공간이 모자라 시작하지 않았습니다."; }

        List<string> line = [$"{result.Restored.Count}개 복원"];
        if (result.Unchanged > 0) { line.Add($"같은 파일 {result.Unchanged}개 건너뜀"); }
        if (result.Skipped.Count > 0) { line.Add($"있던 파일 {result.Skipped.Count}개 그대로"); }
        // Only the first failure's label and message are shown, next to the total number of
        // failures.
        if (result.Failed.Count > 0) { line.Add($"{result.Failed.Count}개 실패 · 첫 실패: {result.Failed[0].Item1} — {result.Failed[0].Item2}"); }

        // A cancelled run with 5 restored and 2 unchanged reads "취소함 · 5개 복원 · 같은 파일 2개 건너뜀".
        return (result.Cancelled ? "취소함 · " : "") + string.Join(" · ", line)
            + (result.WaitsForRelaunch ? "\n설정·곡은 앱을 다시 켜면 적용됩니다." : "");
    }

    /// <summary>받는 중이면 취소합니다.</summary>
    private void OnCancel(object sender, RoutedEventArgs e) => fetching?.Cancel();

    /// <summary>
    /// Closing is not blocked during a restore. OnRestore then finishes on its own and reports
    /// through google.Report because the window is no longer visible.
    /// </summary>
    private void OnClose(object sender, RoutedEventArgs e) => Close();

    /// <summary>판 하나 — <see cref="Entry"/>가 <c>null</c>이면 최신 백업입니다.</summary>
    private sealed record VersionChoice(string Title, DriveEntry? Entry);
}

/// <summary>
/// One display row: a glyph with its tint brush, a title and a detail text.
/// </summary>
public sealed record CheckRow(string Glyph, Brush Tint, string Title, string Detail);
