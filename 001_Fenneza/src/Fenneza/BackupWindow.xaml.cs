/*
 * A WPF window for Google Drive backup: it connects or disconnects an account, picks which data
 * parts to back up and on which triggers, runs or stops a backup, and opens a restore dialog. The
 * constructor builds one checkbox-and-size row per PartNames entry and subscribes to the service's
 * Changed event. Refresh copies plan and service state from the shared GoogleBackup into the
 * controls. Checkbox handlers write edits back through SavePlan. Drive storage and per-part sizes
 * load asynchronously after construction and are not awaited.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Fenneza.Backup;
using Fenneza.Engine;

namespace Fenneza;

/// <summary>
/// 구글 드라이브 백업 창. <see cref="GoogleBackup.Service"/>가 바뀔 때마다
/// 다시 읽어 보여 준다.
/// </summary>
public partial class BackupWindow : Window
{
    /// <summary>백업할 부분의 표시 순서. 왼쪽이 key, 오른쪽이 화면에 보이는 이름.</summary>
    internal static readonly (string Key, string Name)[] PartNames =
    [
        ("songs", "곡"),
        ("background", "배경"),
        ("video", "영상"),
        ("image", "이미지"),
        ("audio", "음악"),
        ("slideImages", "슬라이드 이미지"),
        ("settings", "설정·플레이리스트"),
    ];

    /// <summary>
    /// Keyed by part key, so Refresh, OnPart and MeasureParts can reach each row's checkbox and
    /// size label without searching the panel.
    /// </summary>
    private readonly Dictionary<string, (CheckBox Box, TextBlock Size)> partRows = [];
    private readonly GoogleBackup google;
    private readonly Func<bool> onAir;
    /// <summary>
    /// Non-null only while a sign-in is pending. Refresh reads it to disable the connect button and
    /// show the waiting text, and closing the window cancels it.
    /// </summary>
    private CancellationTokenSource? signingIn;
    /// <summary>
    /// While true, OnPart and OnTrigger return early, so values being loaded into the checkboxes
    /// are not saved back as user edits. It starts true to cover construction.
    /// </summary>
    private bool filling = true;

    internal BackupWindow(GoogleBackup google, Func<bool> onAir)
    {
        InitializeComponent();
        this.google = google;
        this.onAir = onAir;

        foreach (var (key, name) in PartNames)
        {
            TextBlock size = new()
            {
                FontSize = 11,
                Foreground = (System.Windows.Media.Brush)FindResource("SecondaryText"),
                VerticalAlignment = VerticalAlignment.Center,
                Text = "…",
            };
            CheckBox box = new()
            {
                Tag = key,
                Content = name,
                Margin = new Thickness(0, 2, 0, 2),
                Foreground = (System.Windows.Media.Brush)FindResource("Text"),
            };
            box.Click += OnPart;
            Parts.Children.Add(Row(box, size));
            partRows[key] = (box, size);
        }

        // 기본 클라이언트가 없거나 직접 넣은 값이 있을 때만 자격 입력란을 펼쳐 둔다.
        ClientId.Text = google.CustomClientId;
        ClientSecret.Password = google.CustomClientSecret;
        Advanced.Visibility = GoogleBackup.BuiltIn() is { } && google.CustomClientId.Length == 0
            ? Visibility.Collapsed : Visibility.Visible;

        // Unsubscribing on Closed stops the service from queuing Refresh calls onto a closed
        // window.
        google.Service.Changed += OnChanged;
        Closed += (_, _) =>
        {
            google.Service.Changed -= OnChanged;
            signingIn?.Cancel();
        };

        Refresh();
        filling = false;
        // Both tasks are discarded, so the constructor returns at once and the labels fill in as
        // the results arrive.
        _ = ShowStorage();
        _ = MeasureParts();
    }

    /// <summary>항목과 크기가 나란히 놓인 한 줄.</summary>
    internal static Grid Row(CheckBox box, TextBlock size)
    {
        // The size label goes to the Auto-width column 1, and the checkbox stays in column 0,
        // which takes the remaining width.
        Grid.SetColumn(size, 1);
        return new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(),
                new ColumnDefinition { Width = GridLength.Auto },
            },
            Children =
            {
                box,
                size,
            },
        };
    }

    /// <summary>
    /// BeginInvoke queues Refresh on this window's dispatcher, so the controls are only touched on
    /// the UI thread.
    /// </summary>
    private void OnChanged() => Dispatcher.BeginInvoke(Refresh);

    /// <summary>맡은 값을 컨트롤에 다시 넣고 진행 상태·마지막 결과를 보여 준다.</summary>
    private void Refresh()
    {
        BackupPlan plan = google.Plan;
        BackupService service = google.Service;
        filling = true;

        SignedOut.Visibility = google.Connected ? Visibility.Collapsed : Visibility.Visible;
        SignedIn.Visibility = google.Connected ? Visibility.Visible : Visibility.Collapsed;
        RunSection.Visibility = SignedIn.Visibility;
        NoClient.Visibility = google.Client() is null ? Visibility.Visible : Visibility.Collapsed;
        ConnectButton.IsEnabled = signingIn is null && google.Client() is { };
        Waiting.Visibility = signingIn is null ? Visibility.Collapsed : Visibility.Visible;
        Email.Text = google.Email ?? "연결됨";

        foreach ((string key, (CheckBox box, TextBlock _)) in partRows)
            box.IsChecked = plan.Parts.Contains(key);
        Periodic.IsChecked = plan.Periodic;
        OnQuit.IsChecked = plan.OnQuit;
        OnSongSave.IsChecked = plan.OnSongSave;
        filling = false;

        bool running = service.IsRunning;
        // Run needs all of these: no backup running, no restore running, a connection, and at
        // least one selected part.
        RunButton.IsEnabled = !running && !service.IsRestoring && google.Connected && plan.Parts.Count > 0;
        StopButton.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        RestoreButton.IsEnabled = !running && google.Connected;

        Running.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        if (running)
        {
            (string current, int done, int total) = service.Progress;
            BackupTransfer? transfer = service.Transfer;
            // Byte progress is preferred when a transfer reports a known total. For example, 3 MB
            // done of 12 MB gives 0.25. Math.Min keeps the bar at 1 if the done count passes the
            // total.
            if (transfer is not null && transfer.BytesTotal > 0)
            {
                Bar.Value = Math.Min(1, (double)transfer.BytesDone / transfer.BytesTotal);
                TransferText.Text = Sizes.Transfer(transfer);
            }
            else
            {
                // Otherwise the bar falls back to file counts, so 4 of 10 gives 0.4. A total of 0
                // means files are still being scanned, and the bar stays at 0.
                Bar.Value = total > 0 ? (double)done / total : 0;
                TransferText.Text = "";
            }
            FileText.Text = total > 0 ? $"{done}/{total}개 · {current}" : "바뀐 파일을 찾는 중…";
        }

        Failure.Text = service.Failure ?? "";
        // A stored failure stays hidden while a new backup is running.
        Failure.Visibility = service.Failure is null || running ? Visibility.Collapsed : Visibility.Visible;

        if (google.FolderAddress is { })
        {
            Location.Visibility = Visibility.Visible;
            LocationText.Text = "저장 위치: 내 드라이브 › " + plan.FolderName;
        }
        else Location.Visibility = Visibility.Collapsed;

        LastText.Text = service.LastCompleted is { } last
            ? $"마지막 백업: {last.ToLocalTime():yyyy년 M월 d일 HH:mm}"
            : "아직 백업한 적이 없습니다.";
        SummaryText.Text = running ? "" : service.Summary ?? "";
    }

    private async Task ShowStorage()
    {
        Storage.Text = google.Connected ? "드라이브 용량 읽는 중…" : "";
        Storage.Text = await google.StorageText() ?? "";
    }

    /// <summary>항목마다 지금 파일이 얼마나 되는지를 보여 준다.</summary>
    private async Task MeasureParts()
    {
        BackupRoots roots = google.Service.Roots;
        foreach ((string part, (CheckBox _, TextBlock size)) in partRows)
        {
            // Parts are measured one after another. Each runs a diff on a worker thread using a
            // one-part plan with no triggers. The await resumes on the UI thread before the label
            // is set. An EngineException leaves the label empty.
            size.Text = await Task.Run(() =>
            {
                try
                {
                    BackupDiff one = EngineBackup.Diff(
                        new BackupPlan { Parts = [part], Triggers = [] }, roots,
                        null);
                    return one.Files == 0 ? "비어 있음" : $"{one.Files}개 · {Sizes.Bytes(one.Bytes)}";
                }
                catch (EngineException) { return ""; }
            });
        }
    }

    private void OnPart(object sender, RoutedEventArgs e)
    {
        if (filling)
            return;
        // The list is rebuilt from every checked row, not only the clicked one, in dictionary
        // enumeration order.
        List<string> parts = partRows.Where(p => p.Value.Box.IsChecked == true)
            .Select(p => p.Key).ToList();
        // Refresh follows because RunButton's enabled state depends on the part count.
        google.SavePlan(google.Plan with { Parts = parts });
        Refresh();
    }

    private void OnTrigger(object sender, RoutedEventArgs e)
    {
        if (filling)
            return;
        // Triggers are saved as fixed strings, and unlike OnPart no Refresh follows.
        List<string> triggers = [];
        if (Periodic.IsChecked == true) triggers.Add("periodic");
        if (OnQuit.IsChecked == true) triggers.Add("onQuit");
        if (OnSongSave.IsChecked == true) triggers.Add("onSongSave");
        google.SavePlan(google.Plan with { Triggers = triggers });
    }

    private async void OnConnect(object sender, RoutedEventArgs e)
    {
        // The source is set before Refresh so the connect button disables and the waiting text
        // appears during sign-in.
        signingIn = new CancellationTokenSource();
        AccountProblem.Visibility = Visibility.Collapsed;
        Refresh();

        string? problem = await google.SignIn(signingIn.Token);
        // The source is disposed and cleared before the IsLoaded check, so a window closed
        // mid-sign-in still releases it and then skips touching its controls.
        signingIn.Dispose();
        signingIn = null;
        if (!IsLoaded)
            return;

        AccountProblem.Text = problem ?? "";
        AccountProblem.Visibility = problem is null ? Visibility.Collapsed : Visibility.Visible;
        Refresh();
        Activate();
        _ = ShowStorage();
    }

    private async void OnDisconnect(object sender, RoutedEventArgs e)
    {
        // Cancel is the default result, and anything other than OK leaves the connection as it is.
        if (MessageBox.Show(this, "구글 계정 연결을 해제합니다. 드라이브에 있는 백업은 그대로 남습니다.",
            "구글 드라이브 백업", MessageBoxButton.OKCancel, MessageBoxImage.None, MessageBoxResult.Cancel) != MessageBoxResult.OK)
            return;
        await google.SignOut();
        Storage.Text = "";
        Refresh();
    }

    private void OnAdvanced(object sender, RoutedEventArgs e)
        => Advanced.Visibility = Advanced.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;

    private void OnSaveClient(object sender, RoutedEventArgs e)
    {
        google.SetCustomClient(ClientId.Text, ClientSecret.Password);
        // While connected, the saved client is not used until the user disconnects and connects
        // again.
        AccountProblem.Text = google.Connected ? "다른 클라이언트로 바꾸려면 연결을 해제하고 다시 연결합니다." : "저장했습니다.";
        AccountProblem.Visibility = Visibility.Visible;
        Refresh();
    }

    private void OnRun(object sender, RoutedEventArgs e)
    {
        google.Service.BackUpNow();
        Refresh();
    }

    private void OnStop(object sender, RoutedEventArgs e) => google.Service.StopNow();

    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        if (google.FolderAddress is not { } address)
            return;
        // UseShellExecute hands the address to the shell's default handler. Only the two listed
        // exception types are caught and shown in the failure text. The next Refresh replaces that
        // text with the service's own failure.
        try { Process.Start(new ProcessStartInfo(address.ToString()) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Failure.Text = "브라우저를 열지 못했습니다: " + ex.Message;
            Failure.Visibility = Visibility.Visible;
        }
    }

    private void OnRestore(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the restore window closes, and Refresh then picks up any state
        // the restore changed.
        new RestoreWindow(google, onAir) { Owner = this }.ShowDialog();
        Refresh();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
