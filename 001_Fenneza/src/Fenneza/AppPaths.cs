using System.IO;

namespace Fenneza;

/// Where the app keeps its per-user state and its media.
internal static class AppPaths
{
	/// %APPDATA%\Cuerator — per-user state. Resolved through Known, so a missing value falls back to the
	/// profile instead of a bare relative path.
	public static string Support { get; } = Path.Combine(
		Known(Environment.SpecialFolder.ApplicationData, @"AppData\Roaming"), "Fenneza");

	/// The songs folder inside the default media store.
	public static string Songs => Path.Combine(Store, "곡");
	/// True exactly when media is somewhere other than the default store.
	public static bool MediaElsewhere => !SamePlace(Root, Store);
	/// The media folder is set somewhere other than where it started and is not reachable now.
	public static bool MediaMissing => MediaElsewhere && !Directory.Exists(Root);

	/// A file in the belongings folder rather than a string in settings.json, so the choice survives the
	/// same restore that moves the folder.
	private static string MediaRootFile => Path.Combine(Support, "media-root.txt");

	/// The recorded media folder, or nothing when the file is gone, empty or not rooted.
	private static string? ChosenMediaRoot()
	{
		try { return File.Exists(MediaRootFile) && File.ReadAllText(MediaRootFile).Trim() is { Length: > 0 } location
			&& Path.IsPathFullyQualified(location) ? location : null; }
		catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
	}

	/// A choice back to the default store deletes the file instead of writing the same answer there.
	public static void SetMediaRoot(string folder)
	{
		Directory.CreateDirectory(Support);
		if (SamePlace(folder, Store)) File.Delete(MediaRootFile);
		else File.WriteAllText(MediaRootFile, folder);
		Root = folder;
	}

	private static bool SamePlace(string a, string b) => string.Equals(
		Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
		Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),
		StringComparison.OrdinalIgnoreCase);

	public static string Templates => Path.Combine(Support, "templates.json");

	/// Where the app stores media when the user has not pointed it anywhere else.
	public static string Store { get; } = Path.Combine(Known(Environment.SpecialFolder.MyVideos, "Videos"), "Fenneza 미디어");

	/// The media folder: the one the user chose, or Store when none is recorded.
	public static string Root { get; private set; } = ChosenMediaRoot() ?? Store;

	public static string AppFonts => Path.Combine(AppContext.BaseDirectory, "Fonts");
	public static string DownloadedFonts => Path.Combine(Support, "글꼴");

	/// The folder Windows reports, or the given path under the profile when that is not rooted.
	public static string Known(Environment.SpecialFolder folder, string underProfile)
	{
		var path = Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify);
		if (!Path.IsPathFullyQualified(path))
			path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile,
				Environment.SpecialFolderOption.DoNotVerify), underProfile);
		return Path.IsPathFullyQualified(path) ? path
			: throw new IOException($"Windows 사용자 폴더({folder})를 찾지 못했습니다");
	}

	/// Whether a folder will take a file, and why it will not when it will not. A folder existing proves
	/// nothing about writing there, so a file is actually written and removed.
	public static string? CannotWrite(string folder)
	{
		var probe = Path.Combine(folder, $".fenneza-쓰기-확인-{Environment.ProcessId}.tmp");
		try
		{
			File.WriteAllBytes(probe, []);
			File.Delete(probe);
			return null;
		}
		// A protected folder is said briefly; any other failure says what the system reported.
		catch (UnauthorizedAccessException) { return "막힘"; }
		catch (IOException error) { return error.Message; }
	}
}
