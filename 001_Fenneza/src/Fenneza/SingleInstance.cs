using System.IO.Pipes;
using System.Text;
using System.Windows.Threading;

namespace Fenneza;

/// One Fenneza per user session: a named mutex says who owns the session, and a named pipe
/// carries a second launch's files to the copy that owns it.
internal static class SingleInstance
{
	public enum Outcome { First, HandedOver, NotAnswering, OtherRights }

	/// Per session and per user, so another user's copy on the same PC is not this one.
	private static readonly string Name = $"Fenneza-{Environment.UserName}-{System.Diagnostics.Process.GetCurrentProcess().SessionId}";

	/// Held for the life of the process that owns the session.
	private static Mutex? owned;

	/// Owns the session, or hands the arguments to the copy that does and says whether it took them.
	public static Outcome Claim(string[] args)
	{
		try
		{
			// When created is false another process already owns the name, so this handle is
			// closed and only the owner keeps one open.
			var mutex = new Mutex(true, @"Local\" + Name, out var created);
			if (created) { owned = mutex; return Outcome.First; }
			mutex.Dispose();
		}
		catch (UnauthorizedAccessException) { return Outcome.OtherRights; }
		try
		{
			using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.InOut);
			pipe.Connect(3000);
			using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true);
			foreach (var arg in args) writer.WriteLine(arg);
			// The blank line ends the list, because the listener stops reading at the first empty
			// line.
			writer.WriteLine();
			writer.Flush();
			using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
			var answer = reader.ReadLineAsync();
			// Anything but "ok" within 5 seconds counts as NotAnswering, including a closed pipe.
			return answer.Wait(TimeSpan.FromSeconds(5)) && answer.Result == "ok" ? Outcome.HandedOver : Outcome.NotAnswering;
		}
		catch (UnauthorizedAccessException) { return Outcome.OtherRights; }
		catch (Exception error) when (error is TimeoutException or IOException or AggregateException) { return Outcome.NotAnswering; }
	}

	/// Takes files handed over by later launches and gives them to `files` on the window's thread.
	public static void Listen(Dispatcher dispatcher, Action<IReadOnlyList<string>> files)
	{
		var thread = new Thread(() =>
		{
			while (true)
			{
				try
				{
					// Only one server instance exists at a time; a new one is made for each launch
					// after the last is disposed.
					using var pipe = new NamedPipeServerStream(Name, PipeDirection.InOut, 1);
					pipe.WaitForConnection();
					var reader = new StreamReader(pipe, Encoding.UTF8);
					List<string> handed = [];
					for (var line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine()) handed.Add(line);
					// "ok" only once the window's thread has taken them, so a copy that hangs is told from one that answers.
					var taken = dispatcher.BeginInvoke(() => files(handed)).Wait(TimeSpan.FromSeconds(3));
					// Without an "ok" the caller's read ends when the pipe is disposed, and it
					// reports NotAnswering.
					if (taken != DispatcherOperationStatus.Completed) continue;
					var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
					writer.WriteLine("ok");
					pipe.WaitForPipeDrain();
				}
				catch (IOException) { /* the other launch went away mid-way; wait for the next */ }
			}
		}) { IsBackground = true, Name = "SingleInstance" };
		thread.Start();
	}
}
