/*
 * Checks the app's dated day logs and its settings file against a temporary folder that each test
 * creates and deletes. The log test points AppLog at that folder, seeds dated and undated files,
 * then notes, flushes and prunes for one fixed moment. The settings tests round-trip a small
 * Settings class through SafeJsonFile with web options. They check that unknown keys survive a
 * save, that a .bak copy keeps the previous file, and that a broken file falls back to that copy
 * or to the defaults.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Fenneza.Diagnostics;
using Fenneza.Storage;

namespace Fenneza.Core.Tests;

/// <summary>The start's rules the core holds: the day logs the app writes and prunes, and the settings
/// file read and written the way `WindowsSettings.Load`/`Save` do it.</summary>
public sealed class StartTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("fenneza-start-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>The settings' shape as far as the file goes: camelCase names, unknown keys kept.</summary>
    private sealed class Settings
    {
        public string TransitionStyle { get; set; } = "dissolve";
        public double TransitionSeconds { get; set; } = 0.4;
        /// <summary>
        /// Keys with no matching property land here, so an unknown key read from the file is
        /// written back on the next save.
        /// </summary>
        [JsonExtensionData] public Dictionary<string, JsonElement>? Unknown { get; set; }
    }

    /// <summary>
    /// Web defaults give camelCase names, which is why the key "transitionStyle" is found in the
    /// saved text.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    [Fact]
    public void LogKeepsAWeekOfDaysAndWritesEachNoteAsOneLine()
    {
        AppLog.Folder = folder;
        var now = new DateTime(2025, 3, 2, 9, 0, 0);     // a day no other test notes on
        // Day(back) names the log file dated back days before now; for example, Day(0) is the file
        // for now's own day.
        string Day(int back) => Path.Combine(folder, $"fenneza-{now.AddDays(-back):yyyy-MM-dd}.log");
        // Prune must delete the file eight days back, keep the one seven days back, and leave the
        // undated name alone.
        File.WriteAllText(Day(8), "old");
        File.WriteAllText(Day(7), "kept");
        var other = Path.Combine(folder, "fenneza-report.log");
        File.WriteAllText(other, "not dated");

        AppLog.Note("app", "시작\n둘째 줄", now);
        AppLog.Flush(TimeSpan.FromSeconds(5));
        AppLog.Prune(now);

        Assert.False(File.Exists(Day(8)));
        Assert.True(File.Exists(Day(7)));
        Assert.True(File.Exists(other));
        var written = File.ReadAllLines(Day(0));
        // The note's line break is folded into a space, so the note stays one line, stamped with
        // now's time of day.
        Assert.Equal("09:00:00.000 [app] 시작 둘째 줄", Assert.Single(written));
    }

    [Fact]
    public void SettingsComeBackAsSavedWithUnknownKeysAndTheLastCopyKept()
    {
        var path = Path.Combine(folder, "settings", "windows-settings.json");
        var file = new SafeJsonFile(path);
        Assert.Null(file.Load<Settings>(Json, "설정"));            // no file yet: the defaults
        Assert.True(file.Save(new Settings { TransitionStyle = "cut" }, Json));
        // Adds a key that Settings has no property for, as the file would hold if something else
        // had written it.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"transitionStyle\"", "\"laterKey\": 3, \"transitionStyle\""));

        var again = new SafeJsonFile(path);
        var read = again.Load<Settings>(Json, "설정")!;
        Assert.Equal("cut", read.TransitionStyle);
        read.TransitionSeconds = 1;
        Assert.True(again.Save(read, Json));

        var last = new SafeJsonFile(path).Load<Settings>(Json, "설정")!;
        Assert.Equal(1, last.TransitionSeconds);
        Assert.Equal(3, last.Unknown!["laterKey"].GetInt32());
        // The copy holds the file as it was before the second save, which already had laterKey.
        Assert.Contains("laterKey", File.ReadAllText(path + ".bak"));
        Assert.False(File.Exists(path + ".saving"));
    }

    [Fact]
    public void BrokenSettingsStartFromTheLastCopyOrTheDefaultsAndAreKeptAside()
    {
        var path = Path.Combine(folder, "windows-settings.json");
        var file = new SafeJsonFile(path);
        file.Save(new Settings { TransitionStyle = "cut" }, Json);
        // After two saves, the copy holds "cut" and the main file holds "wipe" until it is
        // overwritten with text that isn't valid JSON.
        file.Save(new Settings { TransitionStyle = "wipe" }, Json);
        File.WriteAllText(path, "{ broken");

        var fromCopy = new SafeJsonFile(path);
        Assert.Equal("cut", fromCopy.Load<Settings>(Json, "설정")!.TransitionStyle);
        Assert.True(fromCopy.FromBackup);
        Assert.NotNull(fromCopy.Problem);
        // The unreadable file is kept aside as exactly one file matching this pattern.
        Assert.Single(Directory.GetFiles(folder, "windows-settings.읽기실패-*.json"));

        File.Delete(path + ".bak");
        // With the copy gone, Load returns null so the caller starts from the defaults.
        var fresh = new SafeJsonFile(path);
        Assert.Null(fresh.Load<Settings>(Json, "설정"));
        Assert.False(fresh.ReadOnly);                             // the broken file is aside, so saving may replace it
        Assert.Contains("기본값", fresh.Problem);
    }
}
