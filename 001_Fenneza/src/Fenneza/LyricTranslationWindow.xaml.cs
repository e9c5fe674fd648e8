/*
 * Shows a window that translates the Korean lines of the chosen songs' lyrics and tracks each
 * song's progress in its own row. The constructor builds one LyricTranslationJob over the song
 * paths and one Row per song title, and the job's Changed event updates the row at the same index.
 * Engine, provider and language choices are saved to settings right away and decide which stored
 * key and translator are used. The running token source is present only while a job runs, so
 * Start, Cancel and closing the window each check it to decide what to do.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Fenneza.Captions;
using Fenneza.Diagnostics;
using Fenneza.Library;
using Fenneza.Text;

namespace Fenneza;

/// <summary>찬양 가사의 한국어 줄을 번역해 넣습니다.</summary>
public partial class LyricTranslationWindow : Window
{
    /// <summary>
    /// Shared by every window instance so that the DeepL and OpenAI translators reuse one client.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    readonly WindowsSettings settings;
    readonly ITranslationKeys keys;
    readonly Func<bool> turnOnLine;
    readonly LyricTranslationJob job;
    readonly List<Row> rows;
    CancellationTokenSource? running;
    /// <summary>
    /// filling is set while the constructor fills the combo boxes, so OnChoice does not save
    /// settings halfway through. finished turns the Start button into a Close button.
    /// </summary>
    bool filling, finished;

    internal LyricTranslationWindow(SongLibrary library, IReadOnlyList<(string, string)> songs,
        WindowsSettings settings, ITranslationKeys keys, string backupFolder, Func<bool> turnOnLine)
    {
        InitializeComponent();
        this.settings = settings;
        this.keys = keys;
        this.turnOnLine = turnOnLine;
        // Item1 of each song pair is passed to the job, and Item2 becomes the row title; both
        // lists share the same index order.
        job = new LyricTranslationJob(library, [.. songs.Select(s => s.Item1)], backupFolder);
        rows = [.. songs.Select(song => new Row(song.Item2))];
        // Dispatcher.Invoke moves each row update onto the UI thread, whichever thread raises
        // Changed.
        job.Changed += index => Dispatcher.Invoke(() => rows[index].Show(job.States[index]));
        Rows.ItemsSource = rows;
        Count.Text = $"{songs.Count}곡";
        filling = true;
        // Any stored engine value other than "Cloud" selects the first item, and the provider
        // works the same way.
        Engine.SelectedIndex = settings.TranslationEngine == "Cloud" ? 1 : 0;
        Provider.SelectedIndex = settings.TranslationProvider == "Anthropic" ? 1 : 0;
        LanguageChoice.ItemsSource = TranslationLanguage.All;
        LanguageChoice.SelectedItem = TranslationLanguage.Named(settings.TranslationLanguage);
        filling = false;
        ShowEngine();
        Closing += OnClosing;
    }

    /// <summary>번역을 써 넣은 곡.</summary>
    public IReadOnlyList<string> Written => job.Written;

    /// <summary>
    /// With no selection, or a Tag other than "Cloud", DeepL is chosen.
    /// </summary>
    TranslationEngine ChosenEngine =>
        (Engine.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string == "Cloud"
            ? TranslationEngine.Cloud : TranslationEngine.DeepL;

    CloudProvider ChosenProvider =>
        (Provider.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string == "Anthropic"
            ? CloudProvider.Anthropic : CloudProvider.OpenAI;

    TranslationLanguage ChosenLanguage =>
        LanguageChoice.SelectedItem as TranslationLanguage ?? TranslationLanguage.English;

    void OnChoice(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Skipped while the constructor sets the initial selections.
        if (filling) return;
        settings.TranslationEngine = ChosenEngine == TranslationEngine.Cloud ? "Cloud" : "DeepL";
        settings.TranslationProvider = ChosenProvider == CloudProvider.Anthropic ? "Anthropic" : "OpenAI";
        settings.TranslationLanguage = ChosenLanguage.Code;
        settings.Save();
        ShowEngine();
    }

    /// <summary>엔진에 맞춰, 쓰는 쪽까지 적습니다.</summary>
    void ShowEngine()
    {
        bool cloud = ChosenEngine == TranslationEngine.Cloud;
        Provider.Visibility = ProviderLabel.Visibility = cloud ? Visibility.Visible : Visibility.Collapsed;
        Korean.SetText(Note, cloud
            ? "가사라고 알려 주어 교회 용어로 옮깁니다(주님 → Lord). 교회에서 발급한 API 키가 필요합니다(사용한 만큼 요금)."
            : "한→영 품질이 가장 좋습니다. 교회에서 발급한 DeepL 키가 필요합니다(무료 키도 됩니다).");
        // The key is looked up for the current engine and provider pair, so switching provider can
        // change whether Start is enabled.
        bool saved = keys.Key(ChosenEngine, ChosenProvider) is not null;
        KeyState.Text = saved ? "키가 저장돼 있습니다 (설교 자막 번역과 같은 키)"
            : "키는 이 PC의 윈도우 자격 증명 관리자에만 저장됩니다";
        // Once a run has finished, the key prompt stays cleared even if no key is saved.
        Korean.SetText(Unavailable, saved || finished ? "" : "API 키를 넣어 주세요");
        StartButton.IsEnabled = saved && running is null;
    }

    void OnKeySave(object sender, RoutedEventArgs e)
    {
        try
        {
            keys.SetKey(Key.Password, ChosenEngine, ChosenProvider);
            // An empty password is logged as a removal rather than a save.
            AppLog.Note("captions", $"번역 키 {(Key.Password.Length > 0 ? "저장" : "지움")} · {InMemoryKeys.Account(ChosenEngine, ChosenProvider)} · 가사 번역 창");
        }
        catch (InvalidOperationException error) { Korean.SetText(Unavailable, error.Message); }
        // The password box is cleared whether or not saving succeeded.
        Key.Clear();
        ShowEngine();
    }

    /// <summary>
    /// Returns null when no key is stored for the current engine and provider. All three
    /// translators are built with lyricContext set.
    /// </summary>
    ISermonTranslator? Translator()
    {
        string? key = keys.Key(ChosenEngine, ChosenProvider);
        return key is null ? null
            : ChosenEngine == TranslationEngine.Cloud
                ? ChosenProvider == CloudProvider.Anthropic
                    ? new AnthropicTranslator(key, settings.TranslationModelAnthropic, lyricContext: true)
                    : new OpenAITranslator(Http, key, settings.TranslationModelOpenAI, lyricContext: true)
                : new DeepLTranslator(Http, key, lyricContext: true);
    }

    /// <summary>
    /// The first click starts the job. After a run has finished, the same button, relabelled,
    /// closes the window.
    /// </summary>
    async void OnStart(object sender, RoutedEventArgs e)
    {
        if (finished) { Close(); return; }
        var translator = Translator();
        if (translator is null) { ShowEngine(); return; }
        running = new CancellationTokenSource();
        Engine.IsEnabled = Provider.IsEnabled = Key.IsEnabled = LanguageChoice.IsEnabled = false;
        StartButton.IsEnabled = false;
        CancelButton.Content = "그만하기";
        // Turning off IsCancel stops the Escape key from activating the button, which now stops
        // the run.
        CancelButton.IsCancel = false;
        AppLog.Note("captions", $"가사 번역 시작 · {job.Paths.Count}곡 · {InMemoryKeys.Account(ChosenEngine, ChosenProvider)} · {ChosenLanguage.Code}");
        try { await job.Run(translator, ChosenLanguage, running.Token); }
        finally { running.Dispose(); running = null; }
        finished = true;
        // turnOnLine is called only when at least one slide was translated, because &&
        // short-circuits.
        bool lineReady = job.TranslatedSlides > 0 && turnOnLine();
        Summary.Text = KoreanText.KeepAll(job.Summary(lineReady));
        Summary.Visibility = Visibility.Visible;
        AppLog.Note("captions", $"가사 번역 끝 · {job.Written.Count}곡 {job.TranslatedSlides}장");
        CancelButton.Visibility = Visibility.Collapsed;
        StartButton.Content = "닫기";
        StartButton.IsEnabled = true;
        Unavailable.Text = "";
    }

    void OnCancel(object sender, RoutedEventArgs e)
    {
        // With no job running, the Cancel button closes the window. Otherwise it requests
        // cancellation once and then disables itself until Run returns.
        if (running is null) { Close(); return; }
        running.Cancel();
        CancelButton.IsEnabled = false;
    }

    /// <summary>
    /// Closing during a run cancels the job but does not hold the window open.
    /// </summary>
    void OnClosing(object? sender, CancelEventArgs e) => running?.Cancel();

    /// <summary>곡 하나의, 바뀌는 줄만.</summary>
    sealed class Row(string title) : INotifyPropertyChanged
    {
        public string Title { get; } = title;
        public string Status { get; private set; } = "기다리는 중";
        public Brush Brush { get; private set; } = (Brush)Application.Current.FindResource("SecondaryText");
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Maps the state to a status text and a resource key. For example, Working with Finished 3
        /// and Of 10 shows "3/10장" in SecondaryText, and any other state falls back to the waiting
        /// text.
        /// </summary>
        public void Show(LyricTranslationState state)
        {
            (Status, string brush) = state switch
            {
                LyricTranslationState.Working w => ($"{w.Finished}/{w.Of}장", "SecondaryText"),
                LyricTranslationState.Done d => ($"{d.Slides}장 번역", "Accent"),
                LyricTranslationState.Nothing => ("번역할 한국어 가사 없음", "SecondaryText"),
                LyricTranslationState.Failed f => (f.Why, "Warning"),
                _ => ("기다리는 중", "SecondaryText"),
            };
            Brush = (Brush)Application.Current.FindResource(brush);
            // Both notifications are raised so that bindings on the list update the text and the
            // colour.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Brush)));
        }
    }
}
