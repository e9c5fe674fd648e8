using System.Windows;
using Fenneza.Accounts;
using Fenneza.Text;
namespace Fenneza;

/// Sign-in in a few steps. Sign-up takes a verification code rather than trusting the address someone typed.
public partial class AccountWindow : Window
{
	private enum Step
	{
		SignIn,
		SignUp,
		/// Reached from either of the above. Six digits arrive in the inbox they typed.
		Verify,
		/// Mails a reset code to the typed address.
		Forgot,
		/// Six digits again, plus the new password.
		Reset,
	}

	/// The small caution on a failed attempt, and the quieter notice for anything else.
	private static readonly System.Windows.Media.Brush ProblemInk = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 115, 102));
	private static readonly System.Windows.Media.Brush NoticeInk = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(158, 255, 255, 255));
	private readonly DovetailAccount account;
	private Step step;
	private bool busy;

	/// The session this sign-in opened.
	public DovetailAccount.Session? Session { get; private set; }

	public AccountWindow(DovetailAccount account, string reason)
	{
		InitializeComponent();
		this.account = account;
		Reason.Text = KoreanText.KeepAll(reason);
		Show(Step.SignIn);
		Loaded += (_, _) => Email.Focus();
	}

	private string Address => Email.Text.Trim();

	private string Digits => new(Code.Text.Where(char.IsAsciiDigit).ToArray());

	/// An absent part stops being a row rather than staying as white space, and the panel keeps only what the step
	/// actually asks about.
	private static Visibility When(bool shown) => shown ? Visibility.Visible : Visibility.Collapsed;

	private void Show(Step next)
	{
		step = next;
		Say(null);
		Code.Text = "";
		if (next != Step.SignIn) Password.Password = "";
		var (title, text, go, first, second) = next switch
		{
			Step.SignIn => ("", "", "로그인", "계정 만들기", "비밀번호 찾기"),
			Step.SignUp => ("계정 만들기", "구매한 이메일이 아니어도 됨", "가입", "이미 계정이 있음 · 로그인", ""),
			Step.Verify => ("", "", "", "다시 보내기", "이메일 바꾸기"),
			Step.Forgot => ("비밀번호 찾기", "가입한 이메일로 코드 발송. 비밀번호가 없는 계정도 여기서 만들기", "코드 받기", "", ""),
			_ => ("새 비밀번호", $"✓ {Address} 로 코드 발송 완료", "바꾸고 로그인", "코드 다시 받기", ""),
		};
		SignInHead.Visibility = When(next == Step.SignIn);
		VerifyHead.Visibility = When(next == Step.Verify);
		StepHead.Visibility = When(next is Step.SignUp or Step.Forgot or Step.Reset);
		Heading.Text = title;
		Lead.Text = KoreanText.KeepAll(text);
		VerifyLead.Text = $"{Address} 로 보낸 6자리\n처음 한 번만";
		Go.Content = go;
		Go.Visibility = When(go.Length > 0);
		LinkA.Content = first;
		LinkB.Content = second;
		Links.Visibility = When(first.Length > 0);
		LinkB.Visibility = LinkBar.Visibility = When(second.Length > 0);
		NameRow.Visibility = When(next == Step.SignUp);
		EmailRow.Visibility = When(next is not (Step.Verify or Step.Reset));
		CodeRow.Visibility = When(next is Step.Verify or Step.Reset);
		CodeLabel.Visibility = When(next == Step.Reset);
		CodeHint.Visibility = When(next == Step.Verify);
		// The code is short and countable, so in 코드 확인 it sits in the middle instead of against the left side
		// of a wide box.
		Code.HorizontalContentAlignment = next == Step.Verify ? HorizontalAlignment.Center : HorizontalAlignment.Left;
		PasswordRow.Visibility = When(next is Step.SignIn or Step.SignUp or Step.Reset);
		PasswordLabel.Text = next == Step.Reset ? "새 비밀번호" : "비밀번호";
		Strength.Visibility = When(next == Step.SignUp);
		Refresh();
		Dispatcher.BeginInvoke(() =>
		{
			if (next is Step.Verify or Step.Reset) Code.Focus();
			else if (next == Step.SignUp) PersonName.Focus();
			else Email.Focus();
		});
	}

	private void Say(string? words, bool problem = true)
	{
		Problem.Text = words is null ? "" : KoreanText.KeepAll(words);
		Problem.Foreground = problem ? ProblemInk : NoticeInk;
		Problem.Visibility = When(words is not null);
	}

	private bool Ready
	{
		get
		{
			var address = Address.Contains('@') && Address.Contains('.');
			return step switch
			{
				Step.SignIn => address && Password.Password.Length > 0,
				Step.SignUp => address && Password.Password.Length >= 8 && PersonName.Text.Trim().Length > 0,
				Step.Verify => Digits.Length == 6,
				Step.Forgot => address,
				_ => Digits.Length == 6 && Password.Password.Length >= 8,
			};
		}
	}

	private void Refresh()
	{
		Go.IsEnabled = !busy && Ready;
		EmailHint.Visibility = When(Email.Text.Length == 0 && step == Step.SignIn);
		PasswordHint.Visibility = When(Password.Password.Length == 0 && step is Step.SignUp or Step.Reset);
		StrengthBar.Width = Math.Max(0, (Strength.ActualWidth > 0 ? Strength.ActualWidth - 60 : 300) * Math.Min(1, Password.Password.Length / 8.0));
	}

	private void OnChanged(object sender, RoutedEventArgs e)
	{
		Refresh();
		// Six digits are unambiguous: nothing else in the field is the same shape, and waiting for a button
		// after the last one has already arrived is the click the step is asking for.
		if (sender == Code && step == Step.Verify && Digits.Length == 6 && !busy)
			OnGo(Go, new RoutedEventArgs());
	}

	private void OnBack(object sender, RoutedEventArgs e) => Show(step == Step.Reset ? Step.Forgot : Step.SignIn);

	private void OnClose(object sender, RoutedEventArgs e) => DialogResult = false;

	private void OnLinkA(object _, RoutedEventArgs _2)
	{
		switch (step)
		{
			case Step.SignIn: Show(Step.SignUp); break;
			case Step.SignUp: Show(Step.SignIn); break;
			default: Run(async () =>
			{
				if (step == Step.Reset) await account.SendResetCode(Address); else await account.SendCode(Address);
				Say("코드를 다시 보냈습니다", false);
			}); break;
		}
	}

	private void OnLinkB(object _, RoutedEventArgs _2) => Show(step == Step.Verify ? Step.SignIn : Step.Forgot);

	private void OnGo(object _, RoutedEventArgs _2)
	{
		if (busy || !Ready) return;
		Run(async () =>
		{
			switch (step)
			{
				case Step.SignIn:
					await After(await account.SignIn(Address, Password.Password));
					break;
				case Step.SignUp:
					await After(await account.SignUp(PersonName.Text.Trim(), Address, Password.Password));
					break;
				case Step.Verify:
					Done(await account.Verify(Address, Digits));
					break;
				case Step.Forgot:
					await account.SendResetCode(Address);
					Show(Step.Reset);
					break;
				default:
					Done(await account.ResetPassword(Address, Digits, Password.Password));
					break;
			}
		});
	}

	private async Task After(DovetailAccount.Session? session)
	{
		// No session means the address still needs its code, so one goes out and the verify step follows.
		if (session is null) { await account.SendCode(Address); Show(Step.Verify); return; }
		Done(session);
	}

	private void Done(DovetailAccount.Session session)
	{
		Session = session;
		DialogResult = true;
	}

	/// An async void has nowhere for a throw to go, so the account's own failures are said here.
	private async void Run(Func<Task> work)
	{
		if (busy) return;
		busy = true;
		Say(null);
		Refresh();
		var shown = Go.Content;
		Go.Content = "…";
		try { await work(); }
		catch (AccountException e) { Say(e.Message); }
		finally { busy = false; if (IsLoaded) { if (Equals(Go.Content, "…")) Go.Content = shown; Refresh(); } }
	}
}
