using System.Reflection;
using System.Windows;
using Fenneza.Accounts;
using Fenneza.Backup;
using Fenneza.Diagnostics;

namespace Fenneza;

/// One running Fenneza per user session. A second launch hands its arguments to the running
/// window and goes away instead of opening another.
public partial class App : Application
{
	/// Files Explorer opened Fenneza with, plus any handed over before the window could take them.
	public static List<string> OpenedWith { get; } = [];

	/// The restore that was applied on this launch, if one was waiting.
	public static PendingRestore.Applied? Restored { get; private set; }

	/// The last error and when it came. Identical ones coming back together stay as one report.
	private DateTime lastError;
	private string? lastErrorText;
	private bool renderFailureSaid;
	/// This launch owns the process rather than handing over to a copy already running.
	private bool first;

	protected override void OnStartup(StartupEventArgs e)
	{
		switch (SingleInstance.Claim(e.Args))
		{
			case SingleInstance.Outcome.HandedOver:
				Shutdown(0);
				return;
			case SingleInstance.Outcome.NotAnswering:
				// Refusing a second copy is less convenient once and safe every time; the message says what to do.
				MessageBox.Show("Fenneza가 이미 켜져 있지만 응답하지 않습니다.\n작업 관리자에서 Fenneza를 끝낸 뒤 다시 켭니다.",
					"Fenneza", MessageBoxButton.OK, MessageBoxImage.Warning);
				Shutdown(0);
				return;
			case SingleInstance.Outcome.OtherRights:
				// A copy run by an administrator cannot be handed over to; the message names the two things
				// that would actually fix it.
				MessageBox.Show("관리자 권한으로 켠 Fenneza가 이미 있습니다.\n그 창을 쓰거나, 끈 뒤 다시 켭니다.",
					"Fenneza", MessageBoxButton.OK, MessageBoxImage.Warning);
				Shutdown(0);
				return;
		}

		first = true;
		OpenedWith.AddRange(e.Args);
		SingleInstance.Listen(Dispatcher, files =>
		{
			// Before the window is on screen the file is recorded and the window asks at its own first moment.
			if (MainWindow is MainWindow open && open.IsLoaded) open.Arrived(files);
			else OpenedWith.AddRange(files);
		});

		AppLog.Folder = Path.Combine(AppPaths.Support, "기록");
		AppLog.Prune();
		// A restore has to land before MainWindow exists, or the window writes its untouched first frame on
		// top of the file the user asked to put back. Failing is not fatal.
		try
		{
			Restored = PendingRestore.ApplyIfWaiting(BackupRoots.Of(AppPaths.Root, AppPaths.Songs, AppPaths.Support), DateTimeOffset.Now);
			if (Restored is { } restored)
				AppLog.Note("backup", $"복원 적용 · {restored.Restored.Count}개 · 건너뜀 {restored.Skipped.Count}개"
					+ (restored.KeptAt is { } kept ? " · 옛 파일 " + kept : ""));
		}
		catch (Exception error) { AppLog.Error("restore", error); }
		AppLog.Note("app", $"시작 · {(Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "개발")}"
			+ $" · {Environment.OSVersion.VersionString} · 화면 {Displays.Attached().Count}개"
			+ $" · 렌더 등급 {System.Windows.Media.RenderCapability.Tier >> 16}");
		DispatcherUnhandledException += OnWindowError;
		AppDomain.CurrentDomain.UnhandledException += (_, args) =>
		{
			if (args.ExceptionObject is Exception crash) AppLog.Error("crash", crash);
			AppLog.Flush();
		};
		TaskScheduler.UnobservedTaskException += (_, args) => { AppLog.Error("task", args.Exception); args.SetObserved(); };

		base.OnStartup(e);
		DarkTitleBar.ForEveryWindow();
		WindowFit.ForEveryWindow();
		var main = new MainWindow();
		MainWindow = main;
		main.Show();
	}

	/// Before the window is up there is nowhere to show an error, so the launch ends with a message; render
	/// failures get one message; everything else is reported once per repeat in the window.
	private void OnWindowError(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
	{
		if (MainWindow is not MainWindow { IsLoaded: true })
		{
			AppLog.Error("startup", e.Exception);
			AppLog.Flush();
			e.Handled = true;
			MessageBox.Show($"Fenneza를 시작하지 못했습니다.\n\n{e.Exception.Message}\n\n"
				+ $"다시 켜 보고, 같으면 이 창을 찍어 support@helpdesk.example 으로 보냅니다.\n기록: {AppLog.Folder}",
				"Fenneza", MessageBoxButton.OK, MessageBoxImage.Error);
			Shutdown(1);
			return;
		}
		if (RenderThreadFailed(e.Exception))
		{
			// One message, and the window keeps running.
			AppLog.Error("render", e.Exception);
			AppLog.Flush();
			e.Handled = true;
			if (!renderFailureSaid)
			{
				renderFailureSaid = true;
				MessageBox.Show("화면 그리기가 멈췄습니다(그래픽 드라이버 재시작 등). Fenneza를 끄고 다시 켭니다.",
					"Fenneza", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			return;
		}
		var text = e.Exception.ToString();
		var repeated = text == lastErrorText && DateTime.Now - lastError < TimeSpan.FromSeconds(1);
		// The first one is logged whole; the repeats stay as one.
		if (!repeated) AppLog.Error("error", e.Exception);
		lastError = DateTime.Now;
		lastErrorText = text;
		e.Handled = true;
		if (!repeated && MainWindow is MainWindow window) window.SayError(e.Exception);
	}

	/// True when WPF's render thread failed (UCEERR_RENDERTHREADFAILURE) anywhere in the chain, as a
	/// graphics driver reset causes.
	private static bool RenderThreadFailed(Exception error)
	{
		for (; error is not null; error = error.InnerException)
			if (error.HResult == unchecked((int)0x88980406U))
				return true;
		return false;
	}

	protected override void OnExit(ExitEventArgs e)
	{
		// Only a launch that owned the process writes the closing line, so a copy that handed its files over
		// cannot log a second "끝" against the session that is still running.
		if (first)
		{
			AppLog.Note("app", "끝");
			AppLog.Flush();
		}
		base.OnExit(e);
	}
}
