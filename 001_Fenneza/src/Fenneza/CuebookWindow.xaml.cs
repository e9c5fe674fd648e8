/*
 * Connects the user to Cuebook, lists upcoming services and imports them. It connects in one of
 * two ways: a manual connection code kept under TokenTarget, or an account sign-in plus a chosen
 * team. The constructor picks the starting panel from Connected, and Show keeps exactly one of the
 * Connection, Services and Done panels visible. Load fetches the feed and builds one row per
 * service. It uses the stored code against the configured server when there is one; otherwise it
 * uses the session's Cuebook token against the account's Cuebook address for the saved team. Each
 * row previews its result through plan, and its button runs import and shows the outcome in Done.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Fenneza.Accounts;
using Fenneza.Cuebook;
using Fenneza.Text;

namespace Fenneza;

// A church brings its team's upcoming Cuebook services into its own library: the connection
// code lives in Windows Credential Manager, and each imported service becomes a playlist.
public partial class CuebookWindow : Window
{
    private readonly WindowsSettings settings;
    /// <summary>
    /// Both delegates are supplied by the caller. plan runs for every row each time the list is
    /// built, while import runs only when that row's button is clicked.
    /// </summary>
    private readonly Func<CuebookService, CuebookImport.Result> plan, import;
    /// <summary>
    /// Given a service Id, it decides whether the row's button reads as a re-fetch or as a first
    /// import.
    /// </summary>
    private readonly Func<string, bool> imported;

    public CuebookWindow(
        WindowsSettings settings,
        Func<CuebookService, CuebookImport.Result> plan,
        Func<CuebookService, CuebookImport.Result> import,
        Func<string, bool> imported)
    {
        InitializeComponent();
        this.settings = settings;
        this.plan = plan;
        this.import = import;
        this.imported = imported;
        Server.Text = settings.CuebookServer;
        // Without a connection the user starts on the Connection panel with Connect disabled until
        // a code is typed, and the team list is filled once the window has loaded.
        if (!Connected)
        {
            Show(Connection);
            Connect.IsEnabled = false;
            Loaded += async (_, _) => await ShowTeams();
        }
        else
        {
            Show(Services);
            Loaded += async (_, _) => await Load();
        }
    }

    /// <summary>
    /// A single static HttpClient is shared by every Cuebook window.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// This is the Credential Manager target for the manual code, and every read and write in this
    /// window uses it.
    /// </summary>
    public const string TokenTarget = "Fenneza Cuebook 연결 코드";

    // Connected means there is something to fetch with — a manual code, or a Cuebook
    // sign-in together with a team already chosen from the church's own account.
    private bool Connected =>
        !string.IsNullOrEmpty(CredentialStore.Read(TokenTarget)) ||
        (AccountSignIn.Current != null && settings.CuebookTeam != null);

    // Signing in adopts the account's Cuebook teams.
    private async void OnAccount(object sender, RoutedEventArgs e)
    {
        // The sign-in prompt appears only when there is no session, and declining it leaves the
        // window unchanged.
        if (AccountSignIn.Current == null &&
            !await AccountSignIn.Ask(this, "Cuebook의 예배 순서를 가져오려면 로그인해 주십시오."))
            return;
        await ShowTeams();
    }

    private async System.Threading.Tasks.Task ShowTeams()
    {
        var session = AccountSignIn.Current;
        if (session == null)
        {
            AccountButton.Content = "로그인";
            TeamPicker.Visibility = Visibility.Collapsed;
            return;
        }
        AccountButton.Content = "팀 다시 불러오기";
        AccountNote.Text = session.Email + " · 불러오는 중…";
        try
        {
            var teams = await AccountSignIn.Account.Teams(session.CuebookToken);
            TeamPicker.ItemsSource = teams;
            TeamPicker.Visibility = teams.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            AccountNote.Text = teams.Count == 0
                ? KoreanText.KeepAll(session.Email + " · 이 계정에 연결된 Cuebook 팀이 없습니다. Cuebook 앱에서 팀을 만들거나 초대를 받아 주십시오.")
                : session.Email;
            // A saved team is reselected with OnTeamPicked detached, so restoring it neither saves
            // settings nor reloads. A lone team with no saved match is selected with the handler
            // attached, so it is adopted and loaded automatically.
            var chosen = teams.ToList().FindIndex(t => t.Id == settings.CuebookTeam);
            if (chosen >= 0)
            {
                TeamPicker.SelectionChanged -= OnTeamPicked;
                TeamPicker.SelectedIndex = chosen;
                TeamPicker.SelectionChanged += OnTeamPicked;
            }
            else if (teams.Count == 1)
            {
                TeamPicker.SelectedIndex = 0;
            }
        }
        catch (AccountException ex)
        {
            AccountNote.Text = KoreanText.KeepAll(ex.Message);
        }
    }

    private async void OnTeamPicked(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection, for instance while ItemsSource is replaced, is ignored.
        if (TeamPicker.SelectedItem is not DovetailAccount.Team team) return;
        settings.CuebookTeam = team.Id;
        settings.CuebookTeamName = team.Name;
        settings.Save();
        // A stored code is an older, manual connection; an account connection adopts whatever team was chosen.
        if (string.IsNullOrEmpty(CredentialStore.Read(TokenTarget)))
        {
            // When a manual code exists, picking a team only records it and the user stays on the
            // Connection panel.
            Show(Services);
            await Load();
        }
    }

    private void Show(FrameworkElement which)
    {
        foreach (FrameworkElement panel in new FrameworkElement[] { Connection, Services, Done })
            panel.Visibility = ReferenceEquals(panel, which) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnTokenChanged(object sender, RoutedEventArgs e) =>
        Connect.IsEnabled = Token.Password.Trim().Length > 0;

    private async void OnConnect(object sender, RoutedEventArgs e)
    {
        var address = Server.Text.Trim();
        // An address that does not parse as absolute or that CuebookClient.IsAllowed rejects stops
        // here, before anything is saved.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var url) || !CuebookClient.IsAllowed(url))
        {
            ConnectionProblem.Text = KoreanText.KeepAll("주소가 올바르지 않습니다 — https로, 또는 교회 안 네트워크의 http 주소로");
            return;
        }
        // Write treats an empty trimmed code as a delete and still reports success.
        if (!CredentialStore.Write(TokenTarget, Token.Password.Trim()))
        {
            ConnectionProblem.Text = "연결 코드를 저장하지 못했습니다";
            return;
        }
        settings.CuebookServer = address;
        settings.Save();
        // The password box is cleared once the code is safely stored.
        Token.Password = "";
        Show(Services);
        await Load();
    }

    private async void OnEditConnection(object sender, RoutedEventArgs e)
    {
        ConnectionProblem.Text = "";
        Show(Connection);
        // Reopening the connection panel refreshes the sign-in button and team list.
        await ShowTeams();
    }

    private async void OnReload(object sender, RoutedEventArgs e) => await Load();

    private async System.Threading.Tasks.Task Load()
    {
        // Reload stays disabled during a fetch so loads do not overlap; finally re-enables it even
        // when the fetch throws.
        Reload.IsEnabled = false;
        ServiceRows.Children.Clear();
        ServicesNote.Text = "불러오는 중…";
        try
        {
            var token = CredentialStore.Read(TokenTarget);
            // A stored manual code always takes precedence over the account sign-in.
            var feed = !string.IsNullOrEmpty(token)
                ? await CuebookClient.Fetch(Http, settings.CuebookServer, token)
                : await CuebookClient.Fetch(Http, DovetailAccount.Cuebook.AbsoluteUri, AccountSignIn.Current?.CuebookToken, default, settings.CuebookTeam);
            Church.Text = feed.Church.Name + " · 다가오는 예배";
            // An empty feed shows a note instead of rows; the church name is shown either way.
            ServicesNote.Text = feed.Services.Count == 0 ? "다가오는 예배가 없습니다" : "";
            foreach (var service in feed.Services) ServiceRows.Children.Add(Row(service));
        }
        catch (CuebookException ex) { ServicesNote.Text = KoreanText.KeepAll(ex.Message); }
        finally { Reload.IsEnabled = true; }
    }

    private Grid Row(CuebookService service)
    {
        // Computed once per row, this result drives both the song count and the missing-file
        // warning shown below.
        var result = plan(service);
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = service.Name, FontWeight = System.Windows.FontWeights.Medium });
        text.Children.Add(new TextBlock
        {
            Text = service.StartsAt.ToLocalTime().ToString("yyyy. M. d. (ddd) tt h:mm", System.Globalization.CultureInfo.GetCultureInfo("ko-KR")),
            FontSize = 11,
            Foreground = (System.Windows.Media.Brush)FindResource("SecondaryText"),
        });
        text.Children.Add(new TextBlock
        {
            Text = $"곡 {result.Items.Count}개" + (result.Missing.Count == 0 ? "" : $" · 파일 없음 {result.Missing.Count}"),
            FontSize = 11,
            Foreground = (System.Windows.Media.Brush)FindResource(result.Missing.Count == 0 ? "SecondaryText" : "Warning"),
        });
        var button = new Button
        {
            Content = imported(service.Id) ? "새로 받기" : "가져오기",
            Padding = new Thickness(12, 3, 12, 3),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Every click imports again, so repeated clicks rerun import for the same service before
        // Done is shown.
        button.Click += (_, _) => ShowDone(import(service));
        Grid.SetColumn(button, 1);
        grid.Children.Add(text);
        grid.Children.Add(button);
        return grid;
    }

    private void ShowDone(CuebookImport.Result result)
    {
        // A single result is wrapped in an array so the multi-result ReportText can be reused.
        Report.Text = KoreanText.KeepAll(ReportText(new[] { result }));
        Show(Done);
    }

    /// <summary>
    /// Results are separated by a blank line. Each names its playlist, then either confirms that
    /// all songs are in the library or lists each missing name on its own bulleted line.
    /// </summary>
    public static string ReportText(IReadOnlyList<CuebookImport.Result> results) =>
        string.Join("\n\n", results.Select(result =>
            "'" + result.Name + "' 플레이리스트를 만들었습니다.\n" +
            (result.Missing.Count == 0
                ? $"곡 {result.Items.Count}개가 모두 라이브러리에 있습니다."
                : "라이브러리에 없는 곡 — 같은 이름으로 곡을 만들면 자동으로 연결됩니다:\n" +
                  string.Join("\n", result.Missing.Select(m => "· " + m)))));

    /// <summary>
    /// Returning from Done refetches the feed, so the buttons pick up the import just made.
    /// </summary>
    private async void OnAnother(object sender, RoutedEventArgs e) { Show(Services); await Load(); }
    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
