/*
 * Connects the main window's caption console to the caption service (captions), the speech model
 * store and the live session. StartCaptions copies saved settings into the service and the live
 * session, then fills the controls while fillingCaptions is set, so their change handlers do not
 * write back. ShowCaptions rebuilds the whole panel from the service's state and runs after most
 * changes. Each new caption text goes through the CaptionChanged handler into live.LiveCaption and
 * then SendCaption, which pushes the audience scene, and the stage scene when needed, to the
 * engine. The option handlers save each change to settings at once, and ApplyTranslation rebuilds
 * the translator whenever translation settings change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Fenneza.Captions;

namespace Fenneza;

// The caption console (섹션 24).
public partial class MainWindow
{

    /// <summary>
    /// Sends the audience scene to the engine. It also sends the stage scene when captions are on
    /// stage, or when the last stage scene carried a caption. Each scene goes through LeaveOutCloud
    /// before it is sent.
    /// </summary>
    void SendCaption()
    {
        // With no engine or live session, nothing is sent and the dirty flags are left as they
        // were.
        if (engine == null || live == null) return;
        try
        {
            var shown = live.Scene(); LeaveOutCloud(shown);
            engine.SetScene(shown);
            if (live.CaptionsOnStage || stageCaption)
            {
                var onStage = live.Stage(); LeaveOutCloud(onStage);
                engine.SetStage(onStage);
                // stageCaption stays true until a stage scene with no "caption" has been sent.
                // Turning stage captions off therefore still sends one more stage scene, which
                // replaces the caption left showing.
                stageCaption = onStage["caption"] != null;
                // Clearing stageSet and raising stageDirty makes the stage view count as changed.
                stageSet = null; stageDirty = true;
            }
        }
        catch (Engine.EngineException e) { Status.Text = e.Message; }
        // Both dirty flags are raised even after an engine error, whose message only goes to
        // Status.
        dirty = true; broadcastDirty = true;
    }

    void StartCaptions()
    {
        // The model store lives under the support folder and is given modelClient.
        speechModels = new SpeechModels(Path.Combine(AppPaths.Support, "음성인식"), modelClient);
        // A null folder means no transcript is kept; OnCaptionSave applies the same rule when the
        // box is toggled.
        captions.TranscriptFolder = settings.CaptionSaveTranscript ? Path.Combine(AppPaths.Support, "설교 자막") : null;
        captions.CharactersPerLine = settings.CaptionCharacters;
        captions.LineCount = settings.CaptionLines;
        captions.SilenceSeconds = settings.CaptionSilence;
        // The text is stored on the live session before SendCaption so the scenes built there
        // include it; with no live session, SendCaption returns at once.
        captions.CaptionChanged += text => { if (live != null) live.LiveCaption = text; SendCaption(); };
        captions.Changed += ShowCaptions;
        // The clock drives the service with wall time; ShowCaptions starts it only while captions
        // run.
        captionClock.Tick += (_, _) => captions.Tick(DateTimeOffset.Now);
        if (live != null)
        {
            // Any saved priority other than "Caption" becomes Slide.
            live.CaptionPriority = settings.CaptionPriority == "Caption"
                ? Captions.CaptionPriority.Caption : Captions.CaptionPriority.Slide;
            live.CaptionsOnAudience = settings.CaptionOnAudience;
            live.CaptionPlate = settings.CaptionPlate;
            live.CaptionsOnStage = settings.CaptionOnStage;
        }

        // While this flag is set, OnCaptionModel, OnCaptionInput, OnCaptionPriority and
        // OnCaptionShape return early. Without it, setting the first slider would fire
        // OnCaptionShape and save the other sliders' values before they are filled.
        fillingCaptions = true;
        CaptionModels.ItemsSource = SpeechModels.All;
        CaptionModels.SelectedItem = ChosenModel;
        CaptionOnAudience.IsChecked = settings.CaptionOnAudience;
        CaptionPlateBox.IsChecked = settings.CaptionPlate;
        CaptionOnStage.IsChecked = settings.CaptionOnStage;
        CaptionPriorityChoice.SelectedIndex = settings.CaptionPriority == "Caption" ? 1 : 0;
        CaptionCharacters.Value = captions.CharactersPerLine;
        CaptionLinesSlider.Value = captions.LineCount;
        CaptionSilence.Value = captions.SilenceSeconds;
        CaptionGraphics.IsChecked = settings.CaptionGraphics;
        CaptionSave.IsChecked = settings.CaptionSaveTranscript;
        // A saved line count outside 1–3 is clamped, so 5 shows as 3. The service takes the
        // slider's value, so the two agree.
        TranslationLinesSlider.Value = Math.Clamp(settings.TranslationLines, 1, 3);
        captions.TranslationLines = (int)TranslationLinesSlider.Value;
        TranslateOn.IsChecked = settings.CaptionTranslate;
        // These indexes must match the item order in each combo box: Cloud is 1, Anthropic is 1,
        // TranslationOnly is 1 and Korean is 2. Anything else falls to 0.
        TranslateEngine.SelectedIndex = settings.TranslationEngine == "Cloud" ? 1 : 0;
        TranslateProvider.SelectedIndex = settings.TranslationProvider == "Anthropic" ? 1 : 0;
        TranslateLanguage.ItemsSource = TranslationLanguage.All;
        TranslateLanguage.SelectedItem = TranslationLanguage.Named(settings.TranslationLanguage);
        TranslateDisplay.SelectedIndex = settings.CaptionDisplay switch
        {
            "TranslationOnly" => 1, "Korean" => 2, _ => 0,
        };
        fillingCaptions = false;
        // Once the flag is cleared, the state derived from the controls is applied directly:
        // translator, microphone list, shape labels, then the panel.
        ApplyTranslation(); ShowInputs(); ShowCaptionShape();
        ShowCaptions();
    }

    // What translates the live captions, as chosen in the caption console.
    TranslationEngine ChosenEngine => settings.TranslationEngine == "Cloud" ? TranslationEngine.Cloud : TranslationEngine.DeepL;
    /// <summary>
    /// Any saved provider other than "Anthropic" becomes OpenAI, just as any engine other than
    /// "Cloud" becomes DeepL.
    /// </summary>
    CloudProvider ChosenProvider => settings.TranslationProvider == "Anthropic" ? CloudProvider.Anthropic : CloudProvider.OpenAI;

    /// <summary>
    /// Gives the caption service a fresh translator setup from settings, using the key
    /// translationKeys holds for the chosen engine and provider. With translation off, it passes no
    /// translator and no message. With translation on but no key, it passes no translator and a
    /// message asking for a key. Otherwise it builds the matching translator. Post is handed over
    /// so the service can queue work back onto the UI thread.
    /// </summary>
    void ApplyTranslation()
    {
        // BeginInvoke only queues the action and does not wait for it to run.
        void Post(Action run) => Dispatcher.BeginInvoke(run);
        TranslatePanel.Visibility = settings.CaptionTranslate ? Visibility.Visible : Visibility.Collapsed;
        TranslateProvider.Visibility = ChosenEngine == TranslationEngine.Cloud ? Visibility.Visible : Visibility.Collapsed;
        TranslateNote.Text = ChosenEngine == TranslationEngine.DeepL
            ? "한→영 품질이 가장 좋습니다. 교회에서 발급한 DeepL 키가 필요합니다(무료 키도 됩니다)."
            : "설교 문맥을 알려 주어 성경 용어를 바르게 옮깁니다. 교회에서 발급한 API 키가 필요합니다(사용한 만큼 요금).";
        var key = translationKeys.Key(ChosenEngine, ChosenProvider);
        TranslateKeyState.Text = key == null ? "저장된 키 없음" : "키 저장됨 (윈도우 자격 증명 관리자)";
        var language = TranslationLanguage.Named(settings.TranslationLanguage);
        captions.Display = settings.CaptionDisplay switch
        {
            "TranslationOnly" => CaptionDisplay.TranslationOnly,
            "Korean" => CaptionDisplay.Korean,
            _ => CaptionDisplay.Both,
        };
        if (!settings.CaptionTranslate)
            captions.UseTranslator(null, language, TimeSpan.FromSeconds(4), 0, Post, null);
        else if (key == null)
            captions.UseTranslator(null, language, TimeSpan.FromSeconds(4), 0, Post, "API 키를 넣어 주세요");
        else
        {
            ISermonTranslator translator = ChosenEngine == TranslationEngine.DeepL ? new DeepLTranslator(translateClient, key)
                : ChosenProvider == CloudProvider.Anthropic ? new AnthropicTranslator(key, settings.TranslationModelAnthropic)
                : new OpenAITranslator(translateClient, key, settings.TranslationModelOpenAI);
            // The Anthropic cloud path gets 6 seconds and every other translator gets 4. The
            // argument after it is 1 with a translator and 0 without.
            var budget = ChosenEngine == TranslationEngine.Cloud && ChosenProvider == CloudProvider.Anthropic
                ? TimeSpan.FromSeconds(6) : TimeSpan.FromSeconds(4);
            captions.UseTranslator(translator, language, budget, 1, Post, null);
        }
        ShowCaptions();
    }

    /// <summary>
    /// The setting is saved and applied at once, so the translator is built or dropped immediately.
    /// </summary>
    void OnTranslateOn(object sender, RoutedEventArgs e)
    { settings.CaptionTranslate = TranslateOn.IsChecked == true; settings.Save(); ApplyTranslation(); }

    /// <summary>
    /// Only reads state and sets controls, so repeated calls just redraw. It also starts or stops
    /// captionClock to match whether captions are running.
    /// </summary>
    void ShowCaptions()
    {
        var running = captions.IsRunning;
        CaptionToggle.IsChecked = running;
        CaptionToggle.Content = running ? "자막 끄기" : "자막 켜기";
        // The level meter reads 0 whenever captions are not running.
        CaptionLevel.Value = running ? captions.Level : 0;
        CaptionState.Text = captions.Phase switch
        {
            CaptionPhase.Starting => "모델 여는 중…",
            CaptionPhase.Listening => $"듣는 중{(WhisperListener.Runtime is {} runtime ? " · " + runtime : "")}" +
                                      " — 말이 끝나면 자막이 올라갑니다",
            CaptionPhase.Failed => captions.Problem ?? "멈췄습니다",
            _ => speechModels?.Has(ChosenModel) == true ? "꺼짐 — 켜면 설교자 마이크를 받아씁니다 (인터넷 없이)" : "모델을 먼저 받아 주세요",
        };
        CaptionHeaderState.Text = captions.Phase == CaptionPhase.Listening ? "듣는 중" : "";
        CaptionWords.Inlines.Clear();
        foreach (var line in captions.Lines.Skip(Math.Max(0, captions.Lines.Count - 3)))
            CaptionWords.Inlines.Add(new Run(line.Text + " "));
        if (captions.Pending.Length > 0)
            CaptionWords.Inlines.Add(new Run(captions.Pending) { Foreground = (Brush)FindResource("SecondaryText") });
        CaptionSrtButton.IsEnabled = captions.Lines.Count > 0;
        // The Bible passages the sermon names, each one tap away from opening.
        if (!(HeardPassages.ItemsSource as IEnumerable<string> ?? []).SequenceEqual(captions.HeardPassages))
            HeardPassages.ItemsSource = captions.HeardPassages.ToList();
        HeardPanel.Visibility = captions.HeardPassages.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Translation status shows only while translating; a null status shows as empty.
        TranslateStatus.Text = captions.Translates ? captions.TranslationStatus ?? "" : "";

        var downloading = modelDownload != null;
        var hasModel = speechModels?.Has(ChosenModel) == true;
        // During a download the button cancels. With the model present it deletes, which is
        // blocked while running. Without the model it downloads.
        CaptionModelButton.Content = downloading ? "취소" : hasModel ? "지우기" : "받기";
        CaptionModelButton.IsEnabled = downloading || !hasModel || !running;
        CaptionModels.IsEnabled = !running && !downloading;
        CaptionInputs.IsEnabled = !running;
        // The toggle can always stop a running session, but it can start one only when the model
        // is present and no download is under way.
        CaptionToggle.IsEnabled = running || (hasModel && !downloading);
        // During a download the note is left alone, because the progress callback writes
        // percentages into it.
        if (!downloading)
            CaptionModelNote.Text = $"{SpeechModels.NoteFor(ChosenModel, CpuSupport.Modern)} {ChosenModel.SizeText}{(hasModel ? " · 받음" : "")}";
        // The listener says when it can no longer keep up; name the model it
        // was built on (NOT the picker, which may already be switched).
        captionSlowTarget = captions.Lagging is { } && captionModelInUse is { } inUse ? SpeechModels.Lighter(inUse) : null;
        CaptionSlowRow.Visibility = captions.Lagging is { } ? Visibility.Visible : Visibility.Collapsed;
        if (captions.Lagging is { } lag)
        {
            // The switch button is offered only if the lighter model is not already picked. If it
            // is picked, the text says the next start will use it. A null target means the model
            // in use is already the lightest. For example, a lag of 7.4 seconds shows as 7.
            var offer = captionSlowTarget != null && captionSlowTarget.Id != ChosenModel.Id;
            CaptionSlowText.Text = $"자막이 말보다 {Math.Round(lag):0}초 늦음"
                + (captionSlowTarget == null ? " · 가장 가벼운 모델입니다"
                   : offer ? "" : $" · 다음 시작부터 {captionSlowTarget.Label}");
            CaptionSlowButton.Visibility = offer ? Visibility.Visible : Visibility.Collapsed;
            if (offer) { CaptionSlowButton.Content = captionSlowTarget!.Label + "으로"; CaptionSlowButton.ToolTip = "다음 시작부터 · " + captionSlowTarget.Note; }
        }
        // The clock runs exactly while captions run, so Tick is never driven for a stopped
        // service.
        if (running && !captionClock.IsEnabled) captionClock.Start();
        else if (!running && captionClock.IsEnabled) captionClock.Stop();
    }

    /// <summary>
    /// Stops a running session. Otherwise it needs the chosen model on disk, builds a listener from
    /// the model path, the saved input, the graphics flag and an optional replay file, then starts
    /// the service. captionModelInUse is recorded before Start so a later lag offer refers to the
    /// model actually running.
    /// </summary>
    async void OnCaptionToggle(object sender, RoutedEventArgs e)
    {
        if (captions.IsRunning) { await captions.Stop(); ShowCaptions(); return; }
        if (speechModels == null || !speechModels.Has(ChosenModel)) { ShowCaptions(); return; }

        // A sermon recording replays through the REAL engine (for rehearsing
        // the caption plate without a service).
        var replay = Environment.GetEnvironmentVariable("FENNEZA_CAPTION_REPLAY");
        // FENNEZA_CAPTION_CPU set to "1" turns graphics off even when the setting is on.
        var graphics = settings.CaptionGraphics
            && Environment.GetEnvironmentVariable("FENNEZA_CAPTION_CPU") != "1";
        Diagnostics.AppLog.Note("captions", $"켬 · {ChosenModel.Id} · 그래픽 {graphics}");
        captionModelInUse = ChosenModel;
        // The replay file is used only if the variable is non-empty and names an existing file;
        // otherwise null is passed.
        var listener = new WhisperListener(speechModels.PathOf(ChosenModel), settings.CaptionInput,
            graphics,
            replay is { Length: > 0 } r && File.Exists(r) ? r : null);
        // The service gets a way to post to the UI thread and a clock function, both supplied
        // here.
        await captions.Start(listener, run => Dispatcher.BeginInvoke(run), () => DateTimeOffset.Now);
        if (captions.Phase == CaptionPhase.Failed)
            Diagnostics.AppLog.Note("captions", "시작 실패 · " + captions.Problem);
        ShowCaptions();
    }

    // One tap to the lighter model: choose it and it is what the next Start
    // builds on (the current engine is already warm, so never swap mid-run).
    void OnCaptionSlow(object sender, RoutedEventArgs e)
    {
        // captionSlowTarget is set by ShowCaptions; if it is null, the tap does nothing.
        if (captionSlowTarget is not { } lighter) return;
        settings.CaptionModel = lighter.Id; settings.Save();
        // The flag stops OnCaptionModel from running on this selection change, since the setting
        // is already saved.
        fillingCaptions = true; CaptionModels.SelectedItem = lighter; fillingCaptions = false;
        ShowCaptions();
    }

    void OnCaptionModel(object sender, SelectionChangedEventArgs e)
    {
        // Ignores fills made by code and any selection that is not a SpeechModel.
        if (fillingCaptions || CaptionModels.SelectedItem is not SpeechModel model) return;
        settings.CaptionModel = model.Id; settings.Save();
        ShowCaptions();
    }

    /// <summary>
    /// One button with three jobs. It cancels a running download, deletes an installed model after
    /// the user presses OK (Cancel is the default), or downloads the model. The download runs on a
    /// worker thread through Task.Run. The Progress was created on the UI thread, so its callback
    /// runs there and can touch controls. For example, fraction 0.25 of a Size of 1,500,000,000
    /// shows 25% and 375 (Size divided by 1,000,000).
    /// </summary>
    async void OnCaptionModelButton(object sender, RoutedEventArgs e)
    {
        if (speechModels == null) return;
        // Cancelling only signals the token; the earlier call that started the download does the
        // cleanup in its finally.
        if (modelDownload is { } ongoing) { ongoing.Cancel(); return; }
        var model = ChosenModel;
        if (speechModels.Has(model))
        {
            if (MessageBox.Show(this, $"{model.Label} 모델({model.SizeText})을 이 PC에서 지웁니다. "
                    + "다시 쓰려면 다시 받아야 합니다.", "음성인식 모델 지우기",
                    MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel)
                == MessageBoxResult.OK) speechModels.Delete(model);
            ShowCaptions();
            return;
        }

        // ShowCaptions treats a non-null modelDownload as downloading, so it is set before the
        // first redraw.
        modelDownload = new CancellationTokenSource();
        CaptionDownload.Visibility = Visibility.Visible; CaptionDownload.Value = 0; ShowCaptions();
        var progress = new Progress<double>(fraction =>
        {
            CaptionDownload.Value = fraction;
            CaptionModelNote.Text = $"받는 중… {fraction * 100:0}% ({fraction * model.Size / 1_000_000:N0} / {model.SizeText})";
        });
        // Only the listed failure types are reported in Status; any other exception leaves the
        // handler. The finally always disposes and clears the token source, hides the bar and
        // redraws.
        try
        {
            Diagnostics.AppLog.Note("captions", "모델 받기 시작 · " + model.Id);
            await Task.Run(() => speechModels.Download(model, progress, modelDownload.Token));
            Diagnostics.AppLog.Note("captions", "모델 받음 · " + model.Id);
        }
        catch (OperationCanceledException) { Status.Text = "모델 받기를 취소했습니다"; }
        catch (Exception error) when (error is IOException or TimeoutException
            or InvalidDataException or HttpRequestException or UnauthorizedAccessException)
        { Status.Text = error.Message; Diagnostics.AppLog.Note("captions", "모델 받기 실패 · " + error.Message); }
        finally { modelDownload.Dispose(); modelDownload = null; CaptionDownload.Visibility = Visibility.Collapsed; ShowCaptions(); }
    }

    void OnCaptionInputsOpened(object sender, EventArgs e) => ShowInputs();

    /// <summary>
    /// Picks the saved device id, else the system default, else the first device, else null when
    /// the list is empty. It runs again each time the list opens, so newly attached devices appear.
    /// </summary>
    void ShowInputs()
    {
        var inputs = Microphones.List();
        fillingCaptions = true;
        CaptionInputs.ItemsSource = inputs;
        CaptionInputs.SelectedItem = inputs.FirstOrDefault(i => i.Id == settings.CaptionInput)
                                     ?? inputs.FirstOrDefault(i => i.IsDefault) ?? inputs.FirstOrDefault();
        fillingCaptions = false;
    }

    void OnCaptionInput(object sender, SelectionChangedEventArgs e)
    {
        if (fillingCaptions || CaptionInputs.SelectedItem is not MicInput input) return;
        // Choosing the default device stores null, so the setting follows whatever the system
        // default is when the next session starts.
        settings.CaptionInput = input.IsDefault ? null : input.Id; settings.Save();
        // The system-wide default is found fresh when a session starts, so
        // following a change of the microphone tray never needs a restart.
    }

    // Shows the caption at the bottom of the audience picture.
    void OnCaptionOnAudience(object sender, RoutedEventArgs e)
    {
        // This handler and the plate and stage handlers below work alike: each saves the box and,
        // with a live session, copies the value there and resends the caption at once.
        settings.CaptionOnAudience = CaptionOnAudience.IsChecked == true; settings.Save();
        if (live != null) { live.CaptionsOnAudience = settings.CaptionOnAudience; SendCaption(); }
    }

    // A strip behind the words, so the caption holds up over a bright
    // picture.
    void OnCaptionPlate(object sender, RoutedEventArgs e)
    {
        settings.CaptionPlate = CaptionPlateBox.IsChecked == true; settings.Save();
        if (live != null) { live.CaptionPlate = settings.CaptionPlate; SendCaption(); }
    }

    // The stage screen shows the caption too.
    void OnCaptionOnStage(object sender, RoutedEventArgs e)
    {
        settings.CaptionOnStage = CaptionOnStage.IsChecked == true; settings.Save();
        if (live != null) { live.CaptionsOnStage = settings.CaptionOnStage; SendCaption(); }
    }

    // Which the audience reads at the foot of the picture when both are up.
    void OnCaptionPriority(object sender, SelectionChangedEventArgs e)
    {
        // Ignores fills and items without a string Tag. The tag is saved as is, and only "Caption"
        // maps to Caption.
        if (fillingCaptions
            || CaptionPriorityChoice.SelectedItem is not ComboBoxItem choice
            || choice.Tag is not string tag) return;
        settings.CaptionPriority = tag; settings.Save();
        if (live != null)
        {
            live.CaptionPriority = tag == "Caption"
                ? Captions.CaptionPriority.Caption : Captions.CaptionPriority.Slide;
            SendCaption();
        }
    }

    /// <summary>
    /// Shared by all four sliders. It reads every slider each time, so any one change saves all
    /// four values. Casts truncate, so 2.7 becomes 2.
    /// </summary>
    void OnCaptionShape(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (fillingCaptions) return;
        captions.CharactersPerLine = (int)CaptionCharacters.Value;
        captions.LineCount = (int)CaptionLinesSlider.Value;
        captions.SilenceSeconds = CaptionSilence.Value;
        captions.TranslationLines = (int)TranslationLinesSlider.Value;
        settings.TranslationLines = captions.TranslationLines;
        settings.CaptionCharacters = captions.CharactersPerLine;
        settings.CaptionLines = captions.LineCount;
        settings.CaptionSilence = captions.SilenceSeconds;
        settings.Save();
        ShowCaptionShape();
    }

    void ShowCaptionShape()
    {
        TranslationLinesText.Text = $"번역 {captions.TranslationLines}줄";
        CaptionCharactersText.Text = $"한 줄 {captions.CharactersPerLine}자";
        CaptionLinesText.Text = $"{captions.LineCount}줄";
        CaptionSilenceText.Text = $"조용하면 {captions.SilenceSeconds:0}초 뒤 내림";
    }

    /// <summary>
    /// The graphics setting is read only when OnCaptionToggle next starts a session.
    /// </summary>
    void OnCaptionGraphics(object sender, RoutedEventArgs e)
    { settings.CaptionGraphics = CaptionGraphics.IsChecked == true; settings.Save(); }

    void OnCaptionSave(object sender, RoutedEventArgs e)
    {
        settings.CaptionSaveTranscript = CaptionSave.IsChecked == true; settings.Save();
        // The new folder goes to the service at once.
        captions.TranscriptFolder = settings.CaptionSaveTranscript ? Path.Combine(AppPaths.Support, "설교 자막") : null;
    }

    // The talk so far, saved as .srt — the sermon's own subtitle file.
    void OnCaptionSrt(object sender, RoutedEventArgs e)
    {
        // Both files are written as UTF-8 without a byte order mark. The translated file sits in
        // the same folder, named after the chosen file plus the language label: a.srt with label X
        // gives "a (X).srt". The variable english holds that file's note for Status, whatever the
        // language.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "설교 자막 파일 저장",
            FileName = $"설교 자막 {DateTime.Now:yyyy-MM-dd}.srt",
            Filter = "SRT 자막 (*.srt)|*.srt",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // If the second write fails, the first file stays written and the catch reports only
            // the error.
            File.WriteAllText(dialog.FileName, captions.Srt(), new System.Text.UTF8Encoding(false));
            // The translation is saved beside it when there is one.
            var english = "";
            if (captions.HasTranslations)
            {
                var path = Path.Combine(Path.GetDirectoryName(dialog.FileName)!,
                    Path.GetFileNameWithoutExtension(dialog.FileName) + $" ({captions.Language.Label}).srt");
                File.WriteAllText(path, captions.TranslatedSrt(), new System.Text.UTF8Encoding(false));
                english = " · 번역: " + Path.GetFileName(path);
            }
            Status.Text = $"자막 파일을 저장했습니다: {Path.GetFileName(dialog.FileName)} ({captions.Lines.Count}문장){english}";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { Status.Text = "자막 파일을 저장하지 못했습니다: " + error.Message; }
    }

    // A passage the sermon named opens as if it had been searched.
    void OnHeardPassage(object sender, RoutedEventArgs e)
    { if (sender is FrameworkElement { DataContext: string passage }) _ = OpenHeardPassage(passage); }

    /// <summary>
    /// Needs both the library and a live session. The Bible text is loaded once on a worker thread
    /// and kept in bible. MakeSong writes the passage as a song under the support folder and
    /// returns its path, which Open then loads. Returns false when nothing opened. An engine
    /// exception is reported as a passage that does not exist.
    /// </summary>
    async Task<bool> OpenHeardPassage(string passage)
    {
        if (library == null || live == null) return false;
        try
        {
            // The Bible text loads once; later opens are fast.
            bible ??= await Task.Run(() => new Library.BibleText(Path.Combine(AppContext.BaseDirectory, "Bible", "krv.json")));
            var path = bible.MakeSong(library, passage, true, null, "Pretendard-Bold",
                Path.Combine(AppPaths.Support, "성경 바로 송출"));
            Open(path);
            // Open reports no result, so success is judged by whether the live song now has this
            // path.
            if (live.Song?.Path != path) { HeardNote.Text = "구절을 열지 못했습니다"; return false; }
            // In preview mode the first slide is selected and sent so the passage goes straight
            // out.
            if (live.PreviewMode) { live.Select(0); Send(); }
            HeardNote.Text = "";
            Diagnostics.AppLog.Note("captions", "들린 구절 열기 · " + passage);
            return true;
        }
        catch (Engine.EngineException error)
        { HeardNote.Text = "없는 구절입니다: " + passage; Diagnostics.AppLog.Note("captions", "들린 구절 못 엶 · " + passage + " · " + error.Message); return false; }
    }
}
