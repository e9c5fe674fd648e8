/*
 * Holds the Windows shell's settings as one JSON-serialized object. Load reads it through a
 * SafeJsonFile and substitutes a default instance when nothing is read. It keeps that file, so
 * Save writes back to the same path, and ReadOnly and Problem report on it. Keys this class does
 * not declare land in Unknown and are written out again on save. Property initializers supply the
 * defaults for keys the file lacks.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Fenneza.Backup;
using Fenneza.Cuebook;
using Fenneza.Live;
using Fenneza.Midi;
using Fenneza.Storage;

namespace Fenneza;

/// <summary>
/// A named set of LiveSession layers, stored in the Looks list.
/// </summary>
public sealed record SavedLook(string Name, LiveSession.Layers Layers);

/// Settings for the Windows shell, kept in their own file.
public sealed class WindowsSettings
{
    /// <summary>
    /// Holds only the value that was set; the public property resolves it each time it is read.
    /// </summary>
    private string? cuebookServer;

    /// Settings this version does not know, carried untouched so a save does
    /// not discard them.
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Unknown { get; set; }

    /// <summary>
    /// Both ReadOnly and Problem forward to the attached file, so they describe the file Load read,
    /// or the default path for an instance built directly.
    /// </summary>
    [JsonIgnore]
    public bool ReadOnly => file.ReadOnly;

    /// What `Load` ran into.
    [JsonIgnore]
    public string? Problem => file.Problem;

    public string? Output { get; set; }

    /// The output chosen by a durable key rather than its `Id`.
    public string? OutputKey { get; set; }
    public string? StageOutput { get; set; }

    /// The durable form of `StageOutput`, by the same reasoning as `OutputKey`.
    public string? StageOutputKey { get; set; }
    public string? OperatorPlace { get; set; }
    public string? Logo { get; set; }
    public Dictionary<string, bool>? Cards { get; set; }

    /// The card keys the operator removed from the bin.
    public List<string>? HiddenCards { get; set; }

    /// The label on the right tab.
    public string? RightTab { get; set; }

    public double? LeftWidth { get; set; }
    public double? RightWidth { get; set; }
    public double? PlaylistHeight { get; set; }
    public double? BinHeight { get; set; }

    /// The chosen run-of-show layout's id.
    public string? StageLayoutId { get; set; }

    public bool LiveShareOn { get; set; }

    public double MusicCrossfade { get; set; }

    public bool LoudnessMatch { get; set; }

    public string? BroadcastOutput { get; set; }
    public string? BroadcastOutputKey { get; set; }
    public string? BroadcastTemplate { get; set; }

    public bool ControlOn { get; set; }

    public string? ControlKey { get; set; }

    /// The cue book service's address; `CuebookClient.Resolved` supplies the
    /// default when none is set.
    public string? CuebookServer
    {
        // Serialization goes through this getter, so Save writes whatever Resolved returns, not
        // the raw stored value.
        get => CuebookClient.Resolved(cuebookServer);
        set => cuebookServer = value;
    }

    public string? CuebookTeam { get; set; }
    public string? CuebookTeamName { get; set; }

    public bool MidiOn { get; set; }
    public bool TimelineOn { get; set; }
    public bool ServiceTimer { get; set; }
    public bool RemoteOn { get; set; }

    public string? RemotePin { get; set; }

    public string? DefaultTemplate { get; set; }

    public List<SavedLook>? Looks { get; set; }

    public bool ShowsTranslation { get; set; }
    public bool TranslationInLines { get; set; }
    public bool MediaSortDescending { get; set; }
    public List<MultiviewTile>? MultiviewTiles { get; set; }
    public bool HasSeenWelcome { get; set; }
    public bool HasSeenTour { get; set; }
    public DateTimeOffset? LastUpdateCheck { get; set; }
    public bool EditorShowsGrid { get; set; }
    public bool EditorShowsRulers { get; set; }
    public bool DeckAsObjects { get; set; }
    public double MaskTop { get; set; }
    public double MaskBottom { get; set; }
    public double MaskLeft { get; set; }
    public double MaskRight { get; set; }
    public string? CaptionModel { get; set; }
    public string? CaptionInput { get; set; }
    public bool CaptionOnAudience { get; set; }
    public bool CaptionOnStage { get; set; }
    public bool CaptionSaveTranscript { get; set; }
    public bool CaptionTranslate { get; set; }
    public string? TranslationModelOpenAI { get; set; }
    public string? TranslationModelAnthropic { get; set; }
    public LiveSession.ClockLook ClockStyle { get; set; }
    public CountdownLook ServiceCountdownLook { get; set; }
    /// <summary>
    /// The null-forgiving initializer leaves this null until deserialization assigns it from the
    /// file.
    /// </summary>
    public BackupPlan BackupPlan { get; set; } = null!;
    public bool BackupPeriodicAdded { get; set; }
    public bool BackupQuitOff { get; set; }
    public string? GoogleClientId { get; set; }

    /// <summary>
    /// AppPaths.Support joined with the fixed file name; the parameterless Load and the field
    /// initializer below both use it.
    /// </summary>
    private static string FilePath => Path.Combine(AppPaths.Support, "windows-settings.json");

    public static WindowsSettings Load() => Load(FilePath);

    /// <summary>
    /// Reads settings from any path; the parameterless overload passes FilePath.
    /// </summary>
    public static WindowsSettings Load(string path)
    {
        var file = new SafeJsonFile(path);
        // When the file yields null, a fresh instance with the defaults declared below is used
        // instead.
        var settings = file.Load<WindowsSettings>(Json, "설정") ?? new WindowsSettings();
        // An explicit null in the JSON overwrites the list initializer, so this restores an empty
        // list and callers can add to it without a null check.
        settings.SavedCountdowns ??= new List<SavedCountdown>();
        // Replaces the file set by the field initializer, so Save, ReadOnly and Problem refer to
        // the path that was read rather than always to FilePath.
        settings.file = file;
        return settings;
    }

    /// <summary>
    /// Passes on the success flag returned by SafeJsonFile.Save and uses the same options as Load.
    /// </summary>
    public bool Save() => file.Save(this, Json);

    public WindowsSettings()
    {
    }

    /// <summary>
    /// Every instance, including the one the deserializer constructs, starts pointed at FilePath
    /// until Load swaps in its own file.
    /// </summary>
    [JsonIgnore]
    private SafeJsonFile file = new(FilePath);

    /// <summary>
    /// Each initializer from here on applies only when its key is absent. A key present in the JSON
    /// replaces it, and for reference types an explicit null does too.
    /// </summary>
    public double TransitionSeconds { get; set; } = 0.4;
    public string TransitionStyle { get; set; } = "dissolve";
    public double GridCellWidth { get; set; } = 232;
    public bool PreviewMode { get; set; } = true;
    public string StageLayout { get; set; } = "leader";
    public string Sound { get; set; } = "default";
    public Dictionary<string, string> Shortcuts { get; set; } = new();
    public string BroadcastKey { get; set; } = "green";
    public string BroadcastPosition { get; set; } = "bottom";
    public string BroadcastSize { get; set; } = "medium";

    /// <summary>
    /// For example, a file without a controlPort key gives 8080.
    /// </summary>
    public int ControlPort { get; set; } = 8080;
    public List<MidiBinding> MidiBindings { get; set; } = new();
    public string ServiceCountdownLabel { get; set; } = "시작까지";
    public List<string> RemoteTokens { get; set; } = new();
    public Dictionary<string, string> RemotePhoneNames { get; set; } = new();
    public string StreamQuality { get; set; } = "hd1080";
    public string StreamInput { get; set; } = "none";
    public double StreamInputLevel { get; set; } = 1.0;
    public double StreamClipLevel { get; set; } = 1.0;
    public List<string> DuplicatesIgnored { get; set; } = new();

    public string CreditPlacement { get; set; } = "Last";
    public string Look { get; set; } = "기본";
    public Dictionary<string, string> MediaFits { get; set; } = new();
    public Dictionary<string, string> BackgroundMotions { get; set; } = new();   // how a clip chosen from the tile menu ends, by path
    public Dictionary<string, string> MediaMotions { get; set; } = new();

    public string MediaSort { get; set; } = "Name";

    public List<string> LinkedMediaFolders { get; set; } = new();
    public List<string> LinkedMediaFiles { get; set; } = new();

    public List<string> MediaSetAside { get; set; } = new();
    public bool ChecksUpdatesAutomatically { get; set; } = true;
    public bool CaptionGraphics { get; set; } = true;

    public string CaptionPriority { get; set; } = "Slide";
    public bool CaptionPlate { get; set; } = true;
    public int CaptionCharacters { get; set; } = 22;
    public int CaptionLines { get; set; } = 2;
    public double CaptionSilence { get; set; } = 6.0;

    public string TranslationEngine { get; set; } = "DeepL";
    public string TranslationProvider { get; set; } = "OpenAI";
    public string TranslationLanguage { get; set; } = "en";
    public string CaptionDisplay { get; set; } = "Both";
    public int TranslationLines { get; set; } = 2;

    /// The service countdowns the operator named, kept on this machine.
    public List<SavedCountdown> SavedCountdowns { get; set; } = new();

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching on read. Load and
    /// Save share this one instance, so files are read with the same naming they were written with.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}
