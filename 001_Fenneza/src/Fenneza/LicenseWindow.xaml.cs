/*
 * Dialog that shows the license state and lets the user buy, type in, fetch from an account,
 * activate or remove a key on the store it is given. Every action calls into the store, and on
 * success calls Refresh and raises Changed; on failure it calls Refresh with the exception
 * message. Buying inside the app opens a checkout page and starts one background polling loop that
 * installs the key once the shop returns it. After three failed install attempts the loop parks
 * the key in pendingBlock, which the Install button then uses when the key box is empty. The loop
 * runs until the key is installed or the window closes.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using Fenneza.Accounts;
using Fenneza.Diagnostics;
using Fenneza.Engine;
using Fenneza.Licensing;
using Fenneza.Text;

namespace Fenneza;

public partial class LicenseWindow : Window
{
    private readonly LicenseStore store;
    private ShopPurchase? purchase;
    /// <summary>
    /// Set the first time OnBuy starts polling and never cleared, so only one polling loop runs for
    /// the life of the window; closing the window cancels it.
    /// </summary>
    private CancellationTokenSource? buying;
    /// <summary>
    /// A key fetched by the purchase loop that could not be installed, kept so the Install button
    /// can retry it without the user typing it.
    /// </summary>
    private string? pendingBlock;
    /// <summary>
    /// Guards OnKeyChanged against itself, since setting Key.Text inside the handler raises
    /// TextChanged again.
    /// </summary>
    private bool formatting;

    public event Action? Changed;

    public LicenseWindow(LicenseStore store)
    {
        InitializeComponent();
        this.store = store;
        Closed += (_, _) => buying?.Cancel();
        Refresh(store.State.Problem);
        // When this environment variable is "1", the purchase flow starts as soon as the window
        // has loaded.
        if (Environment.GetEnvironmentVariable("FENNEZA_OPEN_PURCHASE") == "1")
            Loaded += (_, _) => OnBuy(Buy, new());
    }

    private void OnBuy(object sender, RoutedEventArgs e)
    {
        // Outside the trial, demo and expired states, the button opens the public price page in
        // the browser instead of starting the in-app purchase.
        if (store.State.State is not ("trial" or "demo" or "expired"))
        {
            Open(new Uri("https://store.example/#price"));
            return;
        }
        // The purchase is created once and reused, so pressing Buy again reopens the same checkout
        // page.
        purchase ??= new ShopPurchase(Http, ShopPurchase.Live);
        Open(purchase.Page);
        BuyPanel.Visibility = Visibility.Visible;
        if (buying == null)
        {
            buying = new CancellationTokenSource();
            _ = WaitForKey(purchase, buying.Token);
        }
    }

    private void OnBuyAgain(object sender, RoutedEventArgs e)
    {
        if (purchase != null) Open(purchase.Page);
    }

    private void Open(Uri page)
    {
        // Opens the address in the default browser through the shell; if that fails, the address
        // is shown in the problem text so the user can open it by hand.
        try { Process.Start(new ProcessStartInfo(page.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception x) when (x is System.ComponentModel.Win32Exception or InvalidOperationException)
        { Refresh("브라우저를 열지 못했습니다 — " + page.AbsoluteUri + " 를 직접 열어 주세요"); }
    }

    /// <summary>
    /// Started from the UI thread and awaited without ConfigureAwait, so each step resumes on the
    /// dispatcher and may set controls directly.
    /// </summary>
    private async Task WaitForKey(ShopPurchase shop, CancellationToken cancel)
    {
        var state = "none";
        try
        {
            while (!cancel.IsCancellationRequested)
            {
                // The wait before each poll comes from the last status, which starts as "none"
                // before any reply.
                await Task.Delay(ShopPurchase.Pause(state), cancel);
                // A null reply leaves the previous status in place and just polls again.
                if (await shop.Ask(cancel) is not { } reply) continue;
                var (status, key) = reply;
                state = status;
                BuyState.Text = ShopPurchase.Status(state);
                if (key == null) continue;
                // Install is tried up to three times, waiting 3 s after the first failure and 6 s
                // after the second; a third failure stops polling and leaves the key in
                // pendingBlock.
                for (var attempt = 1; ; attempt++)
                {
                    try
                    {
                        // A cancellation thrown here does not match the filter below, so it
                        // reaches the outer handler and ends the loop quietly.
                        await store.Install(key, cancel);
                        BuyText.Text = KoreanText.KeepAll("활성화되었습니다. 키는 메일로도 보냈습니다.");
                        BuyState.Text = "활성화 완료";
                        BuyAgain.Visibility = Visibility.Collapsed;
                        Refresh();
                        Changed?.Invoke();
                        AppLog.Note("license", "앱 안 구매로 키를 넣음");
                        return;
                    }
                    catch (Exception x) when (x is LicenseException or EngineException or IOException or UnauthorizedAccessException)
                    {
                        AppLog.Note("license", $"앱 안 구매 키 넣기 실패 {attempt}번째 · {x.Message}");
                        if (attempt >= 3)
                        {
                            pendingBlock = key;
                            Install.IsEnabled = CanInstall;
                            Refresh("키를 넣지 못했습니다: " + x.Message + " 인터넷을 확인하고 '등록'을 눌러 주십시오. 번호는 메일로도 갑니다.");
                            return;
                        }
                        BuyState.Text = "키를 넣는 중… 다시 시도";
                        await Task.Delay(TimeSpan.FromSeconds(3 * attempt), cancel);
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Rebuilds every label and button from the store's current state; the optional message goes
    /// into the problem line, and each later call that passes no message replaces it.
    /// </summary>
    private void Refresh(string? problem = null)
    {
        Summary.Text = KoreanText.KeepAll(store.Summary());
        Advice.Text = KoreanText.KeepAll(store.Advice());
        Advice.Visibility = Advice.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        Remove.IsEnabled = store.State.License != null;
        // The Activate button is shown only for a key that is installed but still needs
        // activation.
        ActivateKey.Visibility = store.State.State == "needsActivation" ? Visibility.Visible : Visibility.Collapsed;
        Buy.Content = store.State.State switch { "trial" or "demo" => "구매하기", "expired" => "갱신하기", _ => "연장 · 업그레이드" };
        // The buy and account buttons are shown only in these states, where a new or renewed key
        // would help.
        var terminal = store.State.State is "trial" or "demo" or "updatesExpired" or "revoked" or "expired";
        Buy.Visibility = terminal ? Visibility.Visible : Visibility.Collapsed;
        FromAccount.Visibility = Buy.Visibility;
        Problem.Text = KoreanText.KeepAll(problem);
    }

    private async void OnActivate(object sender, RoutedEventArgs e)
    {
        Busy(true);
        try { await store.ActivateInstalled(); Refresh(); Changed?.Invoke(); }
        catch (Exception x) when (x is LicenseException or EngineException or IOException or UnauthorizedAccessException)
        { Refresh(x.Message); }
        finally { Busy(false); }
    }

    private async void OnInstall(object sender, RoutedEventArgs e)
    {
        // Text in the key box takes priority over a key parked by the purchase loop.
        var value = Key.Text.Length > 0 ? Key.Text : pendingBlock;
        if (string.IsNullOrWhiteSpace(value)) { Key.Focus(); return; }
        Busy(true);
        // The parked key is dropped only after a successful install, so a failed attempt can be
        // retried.
        try { await store.Install(value); pendingBlock = null; Key.Clear(); Refresh(); Changed?.Invoke(); }
        catch (Exception x) when (x is LicenseException or EngineException or IOException or UnauthorizedAccessException)
        { Refresh(x.Message); }
        finally { Busy(false); }
    }

    private async void OnRemove(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "이 PC에서 라이선스 키를 지웁니다. 다른 PC로 옮길 때 씁니다.",
            "키 지우기", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        Busy(true);
        try { await store.Remove(); Refresh(); Changed?.Invoke(); }
        catch (Exception x) when (x is LicenseException or EngineException or IOException or UnauthorizedAccessException)
        { Refresh(x.Message); }
        finally { Busy(false); }
    }

    /// <summary>Signs in when needed and puts in the best key the account holds.</summary>
    private async void OnFromAccount(object sender, RoutedEventArgs e)
    {
        // Asks the user to sign in only when there is no session yet, and reads the session again
        // afterwards because Ask can return without one.
        if (AccountSignIn.Current == null &&
            !await AccountSignIn.Ask(this, "계정에 있는 라이선스 키를 받으려면 로그인해 주십시오.")) return;
        if (AccountSignIn.Current is not { } session) return;
        Busy(true);
        try
        {
            var keys = await AccountSignIn.Account.Licenses(session);
            // When the account holds no usable key, a hint about the sign-in address is shown and
            // nothing is installed.
            if (DovetailAccount.Best(keys, DateTimeOffset.UtcNow) is not { } best)
            {
                Refresh("이 계정에는 라이선스 키가 없습니다. 구매한 이메일로 로그인했는지 확인해 주십시오.");
                return;
            }
            await store.Install(best.Block);
            Refresh();
            Changed?.Invoke();
        }
        catch (AccountException x) when (x.SignedOut)
        {
            AccountSignIn.Current = null;
            Refresh(x.Message);
        }
        catch (Exception x) when (x is AccountException or LicenseException or EngineException or IOException or UnauthorizedAccessException)
        { Refresh(x.Message); }
        finally { Busy(false); }
    }

    private void OnKeyChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (formatting) return;
        // Only input that ShortKey takes for a hand-typed short key is reformatted; pasted long
        // blocks are left as entered.
        if (ShortKey.LooksTyped(Key.Text))
        {
            var (text, caret) = ShortKey.FormatTyping(Key.Text, Key.CaretIndex);
            if (text != Key.Text)
            {
                formatting = true;
                Key.Text = text;
                Key.CaretIndex = caret;
                formatting = false;
            }
        }
        Install.IsEnabled = CanInstall;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Enter acts like pressing Install, but only when the same CanInstall check would enable
        // the button.
        if (e.Key == System.Windows.Input.Key.Return && CanInstall) { e.Handled = true; OnInstall(Install, new()); }
    }

    /// <summary>
    /// True for a key box that ShortKey can normalize, or for an empty box while a parked key from
    /// the purchase loop is waiting.
    /// </summary>
    private bool CanInstall => ShortKey.Normalized(Key.Text) != null ||
        (pendingBlock != null && Key.Text.Length == 0);

    /// <summary>
    /// Disables the action buttons while a store call runs and restores them afterwards from the
    /// current state; the problem text is cleared only when going busy, so a message set by Refresh
    /// just before Busy(false) stays visible.
    /// </summary>
    private void Busy(bool busy)
    {
        Install.IsEnabled = !busy && CanInstall;
        ActivateKey.IsEnabled = FromAccount.IsEnabled = !busy;
        Remove.IsEnabled = !busy && store.State.License != null;
        Problem.Text = busy ? "" : Problem.Text;
        Cursor = busy ? Cursors.Wait : null;
    }

    /// <summary>
    /// Shared by every purchase this window class creates.
    /// </summary>
    private static readonly HttpClient Http = new();
}
