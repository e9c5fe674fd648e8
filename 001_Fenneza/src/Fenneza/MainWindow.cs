using Fenneza.Captions;
using Fenneza.Diagnostics;
using Fenneza.Engine;
using Fenneza.Fonts;
using Fenneza.Licensing;
using Fenneza.Library;
using Fenneza.Live;
using Fenneza.Media;
using Fenneza.Midi;
using Fenneza.Playlists;
using Fenneza.Remote;
using Fenneza.Updates;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Fenneza;

public partial class MainWindow : Window, IRemoteHost
{
    /// <summary>
    /// The data format a dragged slide card carries. It differs from SongDrag, RowDrag and
    /// MediaTileDrag so a drop can tell which kind arrived, and the strings must stay distinct.
    /// </summary>
    const string SlideDrag = "Fenneza.Slides";

    /// <summary>
    /// Holds SlideItem.Index values, not positions in slides. The set keeps no order; Selection
    /// gives them in ascending order.
    /// </summary>
    readonly HashSet<int> chosen = [];
    // The most recently clicked slide, kept as a 0-based position.
    int anchorPosition;
    string? chosenIn;                       // the arrangement identity the chosen card numbers belong to
    JsonArray? slideClipboard;              // cut or copied slides, by their arrangement name
    (SlideItem Slide, Point At)? slidePress; // a slide card being held, before it is dragged
    GroupKinds? groupKinds;                 // the list of group kinds, opened when first wanted

    /// <summary>
    /// Opened on first read and kept from then on; until then the presets file is not touched.
    /// PartKinds falls back to GroupKinds.Standard when Opened gives nothing.
    /// </summary>
    GroupKinds GroupKindList =>
        groupKinds ??= new GroupKinds(Path.Combine(AppPaths.Support, "group-presets.json"));

    // The group kinds offered to the slide editor, in that editor's own terms.
    IEnumerable<(string Name, double[] Color)> PartKinds =>
        (Opened(() => GroupKindList)?.Kinds ?? GroupKinds.Standard.ToList())
            .Select(k => (k.Name, k.Color.ToArray()))
            .ToList();
    Point? bandFrom;                        // where a drag of the card grid's background began
    bool bandDrawn;

    GoogleBackup? googleBackup;
    bool closeAfterBackup;
    bool quitOnAir;                        // quit once the final backup is done, rather than close again

    readonly ObservableCollection<object> gridItems = [];
    bool browsing;
    readonly Dictionary<string, ImageSource> browseThumbs = [];
    int browsePass;

    // The chosen shelf's items, in whatever order its switch chose.
    List<string>? shelfOrdered;
    readonly CameraFeed cameraFeed = new();
    string? cameraWanted;                   // the selected camera's address while it arrives
    bool cameraStarting;

    readonly SermonCaptions captions = new();
    SpeechModels? speechModels;             // what speech runs where, read off the disc once
    /// <summary>
    /// A quarter second, so the captions are looked at four times a second.
    /// </summary>
    readonly DispatcherTimer captionClock = new() { Interval = TimeSpan.FromSeconds(0.25) };
    CancellationTokenSource? modelDownload; // the model being fetched
    bool fillingCaptions;                   // the captions sheet being loaded, so its boxes do not save themselves
    SpeechModel? captionModelInUse;         // the tier of the engine now starting, so a change while it starts is not lost
    SpeechModel? captionSlowTarget;         // the slow model waiting for the fast one to be ready
    bool stageCaption;                      // the translation sits under the English
    readonly ITranslationKeys translationKeys = TranslationKeys.OnThisComputer();
    LiveCaptionShare? share;                // the share running on Share now, or none
    /// <summary>
    /// 0.4 seconds, two and a half ticks a second.
    /// </summary>
    readonly DispatcherTimer shareTick = new() { Interval = TimeSpan.FromSeconds(0.4) };
    readonly HashSet<string> captureRunning = [];
    readonly HashSet<string> captureOpening = [];       // being opened, so one lap does not open a camera twice while it arrives
    readonly HashSet<string> captureDead = [];
    DispatcherTimer? clockSave;            // a pause after the last change to the time boxes, before settings are kept
    bool clockFilling;                     // true while the boxes are being set from the engine, so that does not save
    ContentCatalog? contentCatalog;
    bool contentLoading;
    string? contentChosen;
    readonly Dictionary<string, double> contentDownloading = [];   // to finish, and how far, while one is still downloading
    readonly HashSet<string> contentFailed = [];                   // to finish, but could not, so the row can say so
    readonly Dictionary<string, ProgressBar> contentBars = [];     // the live bar on a fetching row, by its item

    readonly List<LayerRow> layerRows = [new("logo", "로고"), new("clock", "시계"), new("message", "메시지"), new("props", "소품"),
        new("words", "가사"), new("media", "미디어"), new("background", "배경")];
    readonly HashSet<string> openCategories = [];
    bool settingCategory;
    readonly DispatcherTimer mediaSearchTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
    /// <summary>
    /// Static, so the field is shared by every instance of this window rather than held per window.
    /// </summary>
    static BitmapSource? checkerboard;
    bool zoomReady;                        // the saved zoom has been put back, so a later change should be remembered
    readonly DispatcherTimer zoomSave = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>
    /// Evening to this means a track measured at -24 dBFS is raised 6 dB, and one at -12 is lowered
    /// 6.
    /// </summary>
    const double LoudnessTarget = -18;     // loudness standard the music is evened to, in dBFS
    Task? measuring;                       // the gauging running in the background, so it is not started twice
    readonly HashSet<string> unmeasurable = [];   // files that could not be gauged, so they are not retried every tick
    bool loudnessUnsavedSaid;              // so the notice about an unsaved file is shown only once
    /// <summary>
    /// A 200-pixel item, for instance, is drawn at 250 while held.
    /// </summary>
    const double LoupeFactor = 1.25;       // how far a listing item grows while held, so an overlapped neighbour can be reached
    MediaNames? mediaNames;

    // A media file's length in seconds, with the time it was read, so one left untouched is not read again.
    readonly Dictionary<string, (DateTime Read, double? Seconds)> durations = [];
    bool readingDurations;
    bool movingMedia;
    const string MediaTileDrag = "FennezaMediaTile";          // the clipboard format for a listing item being dragged, a shelf or a playlist
    MediaOrders mediaOrders;
    MediaPlaylists mediaLists;
    Guid? mediaList;
    AudioDetails audioDetails;
    (string Path, AudioCue Cue)? previewCue;
    string? mediaSource;
    const string StoreOnly = "store";     // the source saved while the linked folders themselves are wanted
    readonly List<FileSystemWatcher> linkedWatchers = [];
    readonly Dictionary<string, List<string>> linkedLast = new();   // a folder's names as last read, to spot a removal or an addition
    readonly Dictionary<string, Task<List<string>>> linkedReads = new();   // reads already running, so a rename's two events do not start two
    readonly HashSet<string> slowLinked = new();        // folders whose last read was slow enough that more events are left alone
    MultiviewWindow? multiview;
    WriteableBitmap? multiviewStage;
    WriteableBitmap? multiviewBroadcast;
    OutputWindow? shareScreen;
    readonly DispatcherTimer outputBar = new() { Interval = TimeSpan.FromMilliseconds(500) };
    string? outputBarShown;       // the wording last set, so the bar is redrawn only on a change
    string? rolesShown;           // the wording last set on the role buttons and the lines under them
    string? lockShown;            // the role-lock pill, drawn when its wording changes
    DateTime lockSaid;            // the last time a take announced its key was rejected, so a bumped key does not say it twice
    readonly Process self = Process.GetCurrentProcess();
    TimeSpan lastCpu;
    DateTime lastCpuAt;
    string? toolShown;              // the tool last drawn, so its buttons are coloured once on selection rather than every tick

    (string Playlist, List<(PlaylistItem Item, int At)> Removed)? lastRemoved;   // what a negative selection took away, and where each was

    // Every slide's picture, as it was when a device last asked, so only an added or a changed one goes out again.
    readonly Dictionary<string, byte[]> remotePictures = [];
    readonly Dictionary<string, string> fileStamps = new();   // a file's stamp, so one being written, or already read, is not read again

    // How large a remote slide picture is. A touch screen needs far fewer pixels than this computer's own window.
    const int RemoteWidth = 640, RemoteHeight = 360;

    readonly ObservableCollection<ShareRow> shareScreens = [];   // the displays a share can use, with the rest pushed to an expander
    readonly ObservableCollection<ShareRow> shareWindows = [];   // the open windows a share can use, held behind a name box
    readonly ObservableCollection<ShareRow> shareCameras = [];

    TourStep[]? tourSteps;
    int? tourAt;
    bool showingVideo;
    const string PlayGlyph = "\uE768";
    const string PauseGlyph = "\uE769";
    const string VolumeGlyph = "\uE767";
    const string MuteGlyph = "\uE74F";
    string? sharingProblem;
    readonly HashSet<string> heldSources = [];
    /// <summary>
    /// 480 by 270 is 16:9, the same shape as the 640 by 360 remote pictures, at three quarters of
    /// their size.
    /// </summary>
    const int ThumbnailWidth = 480, ThumbnailHeight = 270;
    const string AllCategories = "모든 분류";
    const string RecentSongs = "최근 부른 곡 (4주)";
    const string FrequentSongs = "자주 부른 곡 (1년)";

    readonly ObservableCollection<SlideItem> slides = [];
    readonly ObservableCollection<MediaTile> backgrounds = [];
    readonly ObservableCollection<MediaTile> tracks = [];
    readonly DispatcherTimer reshelve = new() { Interval = TimeSpan.FromSeconds(1) };
    FileSystemWatcher? shelfWatcher;            // the folder the backgrounds and tracks are drawn from, watched for edits
    /// <summary>
    /// Loaded by a field initializer, so it runs before the constructor body and the settings are
    /// already in place for anything the constructor does. If Load throws, the window is never
    /// constructed.
    /// </summary>
    readonly WindowsSettings settings = WindowsSettings.Load();
    StageLayouts stageLayoutStore;   // the layouts saved under the current stage within this session
    readonly DispatcherTimer reload = new() { Interval = TimeSpan.FromMilliseconds(400) };
    readonly DispatcherTimer rewatch = new() { Interval = TimeSpan.FromSeconds(2) };

    EngineSession? engine;
    LicenseStore? license;
    SongLibrary? library;
    PlaylistStore? playlists;
    LiveSession? live;
    FileSystemWatcher? watcher;

    ThreadedOutput? output;
    (int Width, int Height) outputSize;
    ulong paneKey;                 // the takes, transitions, and text on display, for brightening the Program monitor while on air
    /// <summary>
    /// The three fields below are volatile, so a write on one thread is seen by a read on another
    /// without a lock. That covers each single read or write, not a read followed by a change.
    /// </summary>
    volatile bool onAirNow;               // playing to a screen, for changing the Activate button's face without waiting for a change
    volatile bool streamingNow;           // a live broadcast is on, for the same, and for quitting without closing it
    volatile string? onAirSong;           // its title, kept until the end is decided, since it may be replayed before then
    ThreadedOutput? stageOutput;
    (int Width, int Height)? stageSize;

    long stageVersion;
    long broadcastVersion;
    long tileStageSeen;
    long tileBroadcastSeen;
    // The stage screen's strip only needs redrawing when what it shows, or how fast its contents pass before they are read, changes.
    bool tileStageDue;
    string? stageSet;
    bool stageVideo;
    DateTime stageDrawn;
    MacroStore macros;
    ControlServer? control;
    (int Port, string Key, string Pin) controlOpened;
    RemoteAccess remoteAccess;
    Bonjour? bonjour;
    MidiControl midi;
    MidiInput? midiInput;          // the last input a take arrived on, shown on the Remote card
    readonly DispatcherTimer midiLook = new() { Interval = TimeSpan.FromSeconds(20) };
    LibrarySettings? libraryPlace;   // which slides and which media directory were last in use, read at the start
    ThreadedOutput? broadcastOutput;
    (int Width, int Height)? broadcastSize;
    bool broadcastWasMoving;     // to restore when the window is put back

    readonly DispatcherTimer stageClock = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly DispatcherTimer awake = new() { Interval = TimeSpan.FromMinutes(1) };

    // The service timer: a running total of how far the selected items are from their marks, shown against the one in progress.
    readonly DispatcherTimer timelineTicks = new() { Interval = TimeSpan.FromSeconds(1) };
    string? timelineTrack;      // the track whose bar is being recoloured, so each is lit and put out once
    DateTimeOffset? serviceZeroAt;   // when the current service's item one began, so the total runs across the playlists
    // The drawn program frame.
    WriteableBitmap? program;
    /// <summary>
    /// Starts true, so the first tick draws a frame before anything has changed.
    /// </summary>
    bool dirty = true;             // redraw the program frame on the next tick
    bool filling;                  // true while ticking fetch thumbnails, so the fill cannot overlap itself

    int thumbnailPass;
    readonly HashSet<string> fetching = [];          // keys with a check, a fetch, or a local read in flight
    readonly Dictionary<string, DateTime> onThisPc = [];
    readonly Dictionary<string, DateTime> fetchFailed = [];   // when each key last failed, so it is not retried at once
    (string Message, DateTime At)? drawError;   // the last drawing failure, named once instead of every tick
    Release? offered;
    IReadOnlyList<Release>? releases;  // what the download page showed
    string? readyInstaller;            // an update already fetched and its signature checked, waiting to be applied
    bool sessionEnding;                // set when the session's own end is known, so quitting does not ask about the stream

    // How long each forward frame of the program took, for the Status card's Hz reading and any trace to send.
    readonly FrameTimes frameTimes = new();
    /// <summary>
    /// Started as the window is constructed, so its readings are times since then.
    /// </summary>
    readonly Stopwatch frameClock = Stopwatch.StartNew();
    double lastFrame;
    double frameMinute;      // when a summary last went out, so a session sends one a minute
    string? holdingDisplay;    // the ready label applied to the Program monitor, so a change is not redrawn every tick
    /// <summary>
    /// Starts at the lowest double, so any reading of frameClock counts as later than it.
    /// </summary>
    double programDrawn = double.MinValue;
    double frameInterval;

    string? upcomingAsked;   // item and library version of the next slide's pictures, so a repeat does not ask again
    // The pictures are fetched by the warm-up task, so the tag a newer request carries stops a slower one of an earlier moment from filling the cache afterwards.
    static int picturesAheadTicket;
    string? clipsAsked;      // the same for the background under the next slide
    /// <summary>
    /// Kept apart from picturesAheadTicket, so a newer clip request does not make a pending picture
    /// request look stale, nor the other way round.
    /// </summary>
    static int clipsAheadTicket;
    WriteableBitmap? previewPicture;
    (DateTime Stamp, long Length)? openStamp;
    bool choosing;           // the song list's change is the program choosing, not the operator, so it does not switch the slide's takes
    object? rightClicked;   // what the right-click menu is about, since choosing the item that was clicked can move to another
    const string SongDrag = "Fenneza.Song";
    const string RowDrag = "Fenneza.PlaylistItem";
    (ListBox List, ListBoxItem Item, Point At)? pressed;
    InsertionLine? insertion;               // where a dragged song would go, while it is over a playlist

    readonly List<string> pendingFiles = [];   // files dragged onto the window before the library is ready

    readonly ServiceClock serviceClock = new();
    int serviceTicks;         // a count of the drawn frames, for the few things that flash rather than hold still

    BibleText? bible;            // loaded the first time a passage is opened
    bool openingBible;           // so a second request is not started while that window is still coming up
    SongUsage? usage;
    readonly HashSet<string> decksConverting = [];   // sources being converted by the row being changed, so its own reload leaves them alone
    int thumbnailHidden;     // a row that could never be made is not converted again, until something changes

    IReadOnlyList<TemplateInfo> templates = [];
    IReadOnlyList<(string Name, string? Id)> templateChoices = [];

    readonly DispatcherTimer autoAdvance = new() { Interval = TimeSpan.FromMilliseconds(250) };   // four ticks a second
    /// <summary>
    /// DateTime.MinValue is earlier than any real time, so until the first close every check
    /// against it reads as long ago.
    /// </summary>
    DateTime autoAdvanceClosed = DateTime.MinValue;

    int ndiTicks, captureTicks;

    string? shelf;
    int shelfDrawing;
    readonly Dictionary<string, (DateTime Stamp, ImageSource Picture)> shelfPictures = [];
    (FrameworkElement Element, Point At, int Index)? mediaPressed;
    bool? dropHalf;
    readonly Dictionary<string, string> messageValues = [];
    /// <summary>
    /// FetchFont is named in a field initializer, which in C# cannot touch instance members, so it
    /// has to stay static; as an instance method this line would not compile.
    /// </summary>
    readonly FontDownloads fontDownloads = new(AppPaths.DownloadedFonts, FetchFont);
    int slideSoundTurn;
    string? pushedState;
    string? pushedStage;
    int stageTicks;
    readonly DispatcherTimer pushSoon = new();
    MusicPlayer? streamMusic;
    bool streamStarting;
    string? streamSaid;
    readonly StreamPace streamPace = new();
    bool streamSlow;
    long inputBlocks;
    DateTime inputSending;
    DateTime inputHeard;
    HashSet<string>? knownDisplays;

    // The chosen slides, in order.
    List<int> Selection => chosen.OrderBy(i => i).ToList();

    /// <summary>
    /// Replaces the slide selection with the given indices and brings every card's highlight into
    /// line with it. An empty sequence clears the selection.
    /// </summary>
    void ChooseSlides(IEnumerable<int> indices)
    {
        // Cleared first, so a call replaces the selection rather than adding to it.
        chosen.Clear();
        // chosen is a set, so an index passed twice is held once; passing 3, 1, 3 leaves {1, 3},
        // and Selection reads back 1 then 3.
        foreach (int index in indices)
            chosen.Add(index);
        // Cards are matched by their Index, not by their place in the collection. An index with no
        // matching card stays in chosen and still appears in Selection, though no card shows it.
        foreach (SlideItem slide in slides)
            slide.IsSelected = chosen.Contains(slide.Index);
        ShowSelection();
    }
}
