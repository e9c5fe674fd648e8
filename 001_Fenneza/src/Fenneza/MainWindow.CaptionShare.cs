/*
 * Handles four groups of window actions: caption translation settings, sharing live captions to
 * phones, keeping screen and window captures in step with what is shown, and song category menus.
 * Translation choices are written to settings and applied at once. Phone sharing builds one
 * LiveCaptionShare from an identity kept in the credential store; shareTick pushes caption
 * snapshots to it, and its Changed event refreshes the panel on the dispatcher. Captures are
 * reconciled by SyncCapture against three path sets (running, opening, dead). Every category
 * change goes through FileUnder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Fenneza.Captions;
using Fenneza.Engine;
using Fenneza.Library;
using Fenneza.Live;
using Fenneza.Media;
using Fenneza.Text;

namespace Fenneza;

public partial class MainWindow : Window, Fenneza.Remote.IRemoteHost
{
    void OnTranslateChoice(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised while fillingCaptions is set are not written back to settings.
        if (fillingCaptions) return;
        // Each combo falls back to a fixed default when nothing is selected or the item carries no
        // matching tag.
        settings.TranslationEngine = (TranslateEngine.SelectedItem as ComboBoxItem)?.Tag as string ?? "DeepL";
        settings.TranslationProvider = (TranslateProvider.SelectedItem as ComboBoxItem)?.Tag as string ?? "OpenAI";
        settings.TranslationLanguage = (TranslateLanguage.SelectedItem as TranslationLanguage)?.Code ?? "en";
        settings.CaptionDisplay = (TranslateDisplay.SelectedItem as ComboBoxItem)?.Tag as string ?? "Both";
        settings.Save();
        // Settings are saved first, so ApplyTranslation sees the new choices.
        ApplyTranslation();
    }

    void OnTranslateKeySave(object sender, RoutedEventArgs e)
    {
        try
        {
            // An empty password box is passed as well; the log line reports clearing when the box
            // is empty and saving when it has text.
            translationKeys.SetKey(TranslateKey.Password, ChosenEngine, ChosenProvider);
            Diagnostics.AppLog.Note("captions", "번역 키 "
                + (TranslateKey.Password.Length > 0 ? "저장" : "지움")
                + " · " + InMemoryKeys.Account(ChosenEngine, ChosenProvider));
        }
        catch (InvalidOperationException error) { Status.Text = error.Message; }
        // The box is cleared whether or not SetKey threw, so the key text does not stay in the
        // control.
        TranslateKey.Clear();
        ApplyTranslation();
    }

    // 폰으로 보기 — QR 카드 ---------------------------------

    static string QrCardPath => Path.Combine(AppPaths.Support, "live-qr.png");

    /// 폰으로 보기 코드와 암호화 키. 한 번 만들어 자격 증명 관리자에 두고 재시작해도 같은 주소를
    /// 씁니다.
    static ShareIdentity ShareIdentityKept()
    {
        var secrets = new CredentialKeys("app.fenneza.live/");
        if (secrets.Read("share") is { } kept)
        {
            try
            {
                var found = System.Text.Json.JsonSerializer.Deserialize<ShareIdentity>(kept);
                // Only an identity with non-empty Code and Key is returned. A parse failure, a
                // JSON null or empty fields all reach the throw below.
                if (found is { Code.Length: > 0, Key.Length: > 0 }) return found;
            }
            catch (System.Text.Json.JsonException) { }
            // 있는 것이 읽히지 않을 때 새로 만들면 이미 보낸 코드가 영영 끊깁니다.
            throw new InvalidOperationException("저장된 주소를 읽지 못함 — 자격 증명 관리자의 app.fenneza.live/share 를 확인합니다");
        }
        // Runs only when nothing is stored yet, so the code and key are made once and then reused.
        var made = ShareIdentity.Make();
        secrets.Write("share", System.Text.Json.JsonSerializer.Serialize(made));
        return made;
    }

    void StartShareIfKept()
    {
        // Each call attaches OfferShare to the timer again, so this should run once per window.
        shareTick.Tick += (_, _) => OfferShare();
        CaptionShareOn.IsChecked = this.settings.LiveShareOn;
        // Restores the saved on/off state at start without going through OnShareCaptions.
        if (this.settings.LiveShareOn) SwitchShare(true);
        ShowCaptionShare();
    }

    void OnShareCaptions(object sender, RoutedEventArgs e)
    {
        // An indeterminate checkbox (null) counts as off.
        settings.LiveShareOn = CaptionShareOn.IsChecked == true;
        settings.Save();
        SwitchShare(settings.LiveShareOn);
        ShowCaptionShare();
    }

    void SwitchShare(bool on)
    {
        if (!on)
        {
            // The timer stops before the share is disposed, and share becomes null, so OfferShare
            // returns early from then on.
            shareTick.Stop();
            share?.Dispose();
            share = null;
            Diagnostics.AppLog.Note("captions", "폰으로 보기 끔");
            return;
        }
        // Turning on while already on does nothing, so repeated checks do not open a second
        // connection.
        if (share is not null) return;
        // ShareIdentityKept throws InvalidOperationException when the stored value cannot be read.
        // The catch below also saves LiveShareOn as false, so the next start does not try again.
        try { share = new LiveCaptionShare(ShareIdentityKept(), "phone-relay.example"); }
        catch (InvalidOperationException error)
        {
            // 실패한 설정은 되돌립니다.
            CaptionShareOn.IsChecked = false;
            settings.LiveShareOn = false;
            settings.Save();
            Status.Text = KoreanText.KeepAll("폰으로 보기 주소를 읽거나 저장하지 못했습니다: " + error.Message);
            return;
        }
        // Changed is routed through Dispatcher.BeginInvoke, so ShowCaptionShare updates the
        // controls on the window's dispatcher.
        share.Changed += () => Dispatcher.BeginInvoke(ShowCaptionShare);
        // One snapshot is offered before Start, so the share has content from the first moment;
        // the timer keeps it current after that.
        OfferShare();
        share.Start();
        shareTick.Start();
        Diagnostics.AppLog.Note("captions", "폰으로 보기 켬");
    }

    /// 지금의 자막 줄을 폰으로 보기에 넘깁니다.
    void OfferShare()
    {
        if (share is null) return;
        // Each line becomes a pair of text and translation. The translation is an empty string
        // when translation is off or the line has none yet.
        var lines = captions.Lines
            .Select(l => (l.Text, captions.Translates ? l.Translation ?? "" : ""))
            .ToList();
        // The church name from the license is used when present; a missing or blank name falls
        // back to the machine name.
        var church = license?.State.License?.Church;
        share.Offer(new ShareSnapshot(
            string.IsNullOrWhiteSpace(church) ? Environment.MachineName : church,
            LiveCaptionShare.LanguageName(captions.Translates, captions.Language),
            captions.IsRunning, lines, captions.Pending));
    }

    void ShowCaptionShare()
    {
        var sharing = share is not null;
        CaptionSharePanel.Visibility = sharing ? Visibility.Visible : Visibility.Collapsed;
        // With no share the panel is hidden and the other controls are left as they are.
        if (share is null) return;
        CaptionShareAddress.Text = share.Address.ToString();
        // For example, Connected with 3 viewers shows the count, Connected with 0 viewers shows
        // the no-viewer text, and Failed appends the problem text. Every other state shows
        // connecting.
        CaptionShareStatus.Text = KoreanText.KeepAll(share.Status switch
        {
            LiveCaptionShare.State.Connected => share.Viewers > 0 ? $"연결됨 · 보는 사람 {share.Viewers}명" : "연결됨 · 아직 보는 사람 없음",
            LiveCaptionShare.State.Failed => share.Problem + " — 다시 연결하는 중",
            _ => "연결하는 중…",
        });
        // The toggle reflects whether the card file is among the live props; with no live session
        // it is unchecked.
        CaptionShareQr.IsChecked = live?.Props.Contains(QrCardPath) == true;
    }

    /// QR 띄우기/내리기 — 완성 그림을 만들어 두고 띄우는 것으로 만들기는 한 곳에만 둡니다.
    void OnShareQr(object sender, RoutedEventArgs e)
    {
        // A card is made only with a live session, an active share and no refusal from
        // RefusedByLock. QrCard itself also returns null on failure.
        string? card = live is not null && share is not null && !RefusedByLock()
            ? QrCard(share.Address) : null;
        // Resets the toggle to the real state when nothing could be shown.
        if (card is null) { ShowCaptionShare(); return; }
        // QrCard always writes to QrCardPath by default, so this is the same path ShowCaptionShare
        // looks for in live.Props.
        live!.ToggleProp(card);
        ShowProps(); Send();
        ShowCaptionShare();
    }

    /// 같은 카드를 파일로 저장합니다.
    void OnShareQrSave(object sender, RoutedEventArgs e)
    {
        if (share is null) return;
        var dialog = new SaveFileDialog
        {
            Title = "자리에 둘 QR 카드",
            FileName = "폰으로 보기 QR.png",
            Filter = "PNG 그림|*.png",
        };
        // The card is rendered only after the dialog is confirmed. It is written to QrCardPath and
        // then copied, so the saved file matches the one shown on screen.
        if (dialog.ShowDialog(this) != true || QrCard(share.Address) is not { } card) return;
        try
        {
            File.Copy(card, dialog.FileName, overwrite: true);
            Status.Text = KoreanText.KeepAll("QR 카드를 저장했습니다: " + dialog.FileName);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Status.Text = KoreanText.KeepAll("저장하지 못했습니다: " + error.Message);
        }
    }

    /// 1920×1080 화면의 오른쪽 아래에 놓는 QR 카드를 그려 파일로 둡니다.
    static string? QrCard(Uri address, string? to = null)
    {
        try
        {
            // code.Size is the number of modules per side, used both for the loop bounds and for
            // the cell size.
            var code = Fenneza.Text.QrCode.For(address.ToString());
            var drawing = new DrawingVisual();
            using (var draw = drawing.RenderOpen())
            {
                // The card spans x 1500–1860 and y 550–1020, which leaves a 60-pixel margin to the
                // right and bottom edges of a 1920×1080 frame.
                var card = new System.Windows.Rect(1500, 550, 360, 470);
                draw.DrawRoundedRectangle(Brushes.White, null, card, 28, 28);
                const double big = 300d;
                // With a Size of 25, each module is 300/25 = 12 pixels.
                var cell = big / code.Size;
                // left = 1500 + (360 − 300)/2 = 1530 and top = 580, so the code fills x 1530–1830
                // and y 580–880, above the text at y 900, 940 and 976.
                var left = card.X + (card.Width - big) / 2;
                var top = card.Y + 30;
                // All dark modules are collected into one geometry and drawn with a single call.
                var cells = new GeometryGroup();
                for (var row = 0; row < code.Size; row++)
                    for (var column = 0; column < code.Size; column++)
                        if (code[row, column])
                            cells.Children.Add(new RectangleGeometry(new System.Windows.Rect(
                                left + column * cell, top + row * cell, cell, cell)));
                draw.DrawGeometry(Brushes.Black, null, cells);

                var face = new Typeface(new System.Windows.Media.FontFamily(
                    "Pretendard, Malgun Gothic, Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
                void Line(string text, double size, Brush brush, double y, FontWeight weight)
                {
                    // MaxTextWidth of 340, starting at card.X + 10, centres each line inside the
                    // card with 10 pixels of padding on each side.
                    var formatted = new FormattedText(text,
                        System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                        new Typeface(face.FontFamily, FontStyles.Normal, weight, FontStretches.Normal),
                        size, brush, 1)
                    { TextAlignment = System.Windows.TextAlignment.Center, MaxTextWidth = card.Width - 20 };
                    draw.DrawText(formatted, new System.Windows.Point(card.X + 10, y));
                }
                // 제목 한 줄, 아래 영어 한 줄, 그리고 주소.
                Line("실시간 번역 자막", 30, Brushes.Black,
                     card.Bottom - 120, FontWeights.Bold);
                Line("Live translation", 24, new SolidColorBrush(Color.FromRgb(0x40, 0x40, 0x40)),
                     card.Bottom - 80, FontWeights.SemiBold);
                Line(address.Host, 18, new SolidColorBrush(Color.FromRgb(0x73, 0x73, 0x73)),
                     card.Bottom - 44, FontWeights.Normal);
            }
            // At 96 dpi one drawing unit is one pixel. Everything outside the card stays
            // transparent, so the image can be laid over a full frame.
            var target = new RenderTargetBitmap(1920, 1080, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            target.Render(drawing);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(target));
            using var memory = new MemoryStream();
            encoder.Save(memory);
            var path = to ?? QrCardPath;
            // Creates the support folder on first use.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // 내용이 같으면 다시 쓰지 않습니다.
            var png = memory.ToArray();
            if (!File.Exists(path) || !File.ReadAllBytes(path).AsSpan().SequenceEqual(png)) File.WriteAllBytes(path, png);
            return path;
        }
        catch (Exception error) when (error is EngineException or IOException or UnauthorizedAccessException)
        {
            // Failures are logged and turned into null, which both callers treat as nothing to
            // show or save.
            Diagnostics.AppLog.Note("captions", "QR 카드를 만들지 못함 · " + error.Message);
            return null;
        }
    }

    // 화면 찍기 — 예배 중 같은 창을 보여 주는 곳에서 ----------------------------------

    static string CaptureId(string path) => path["frames:".Length..];

    /// 굳힌 그림 중 화면이나 창을 가져다 쓰는 것을 그 원본과 맞춥니다.
    void SyncCapture()
    {
        if (live is null) return;

        // 공개된 것과 굳힌 배경·미디어 가운데 화면·창을 가리키는 것만 가져옵니다.
        var wanted = new HashSet<string>(
            new[] { live.SharedUp, live.StagedBackground?.Path, live.StagedMedia?.Path }
                .Where(CaptureSources.IsScreenOrWindow).Select(p => p!));

        // 내려놓은 것을 거두고, 남아 있는 것이 죽은 창을 가리키지 않는지 살핍니다
        foreach (var path in captureRunning.Where(p => !wanted.Contains(p)).ToList())
        {
            // Sources that are no longer wanted are stopped and removed from captureRunning and
            // heldSources. ToList lets the loop remove from captureRunning while iterating it.
            FrameSources.CaptureStop(CaptureId(path));
            captureRunning.Remove(path);
            heldSources.Remove(path);
        }
        // A dead source is forgotten once it is no longer wanted, so it is tried again if it is
        // staged later.
        captureDead.RemoveWhere(p => !wanted.Contains(p));

        // Starts only sources that are not running, not already opening and not marked dead. The
        // task is discarded because OpenCapture reports its own EngineException failures.
        foreach (var path in wanted.Where(p => !captureRunning.Contains(p) && !captureOpening.Contains(p) && !captureDead.Contains(p)))
            _ = OpenCapture(path);

        foreach (var path in captureRunning.ToList())
        {
            // Skips sources whose status does not match the three-part pattern, such as a null
            // result.
            if (FrameSources.CaptureStatus(CaptureId(path)) is not (_, var closed, var problem)) continue;
            if (!closed && problem is null) continue;
            Diagnostics.AppLog.Note("capture", closed ? "창이 닫힘" : $"멈춤: {problem}");
            Status.Text = closed ? "공유하던 창이 닫혔습니다 — " + CaptureSources.Label(path)
                                 : "공유가 멈췄습니다 — " + CaptureSources.Label(path);
            // A closed window or a reported problem takes the source down and marks it dead, so
            // this loop does not reopen it.
            TakeDownCapture(path);
        }
    }

    async Task OpenCapture(string path)
    {
        // The path goes into captureOpening before the await, so a SyncCapture that runs meanwhile
        // does not start a second open.
        captureOpening.Add(path);
        try
        {
            var window = CaptureSources.WindowOf(path);
            // CaptureStart runs on a pool thread. The second argument is 1 with the window handle
            // when the path names a window, otherwise 0 with handle 0.
            await Task.Run(() => FrameSources.CaptureStart(CaptureId(path), window is not null ? 1 : 0, window ?? 0));
            captureRunning.Add(path);
            SyncCapture(); // 열 동안 내려놓은 것이 있을 수 있습니다
        }
        catch (EngineException error)
        {
            Diagnostics.AppLog.Note("capture", error.Message);
            Status.Text = "가져오지 못했습니다 — " + CaptureSources.Label(path) + " (닫혔거나 최소화된 창일 수 있습니다)";
            // A failed open marks the path dead, so it is not retried while it stays wanted.
            TakeDownCapture(path);
        }
        finally { captureOpening.Remove(path); }
    }

    void TakeDownCapture(string path)
    {
        captureRunning.Remove(path);
        heldSources.Remove(path);
        // Marking the path dead stops SyncCapture from restarting it until the source is dropped
        // from wanted.
        captureDead.Add(path);
        FrameSources.CaptureStop(CaptureId(path));
        if (live is null) return;
        // When the dead source is the one shared, it is shared again as a looping video cue with
        // the same path and sent; otherwise the staged items are cleared.
        if (live.SharedUp == path) { live.Share(new MediaCue(path, true, "video", true, 1d, "loop", FitOf(path))); Send(); }
        else live.ClearStaged();
        MarkShare();
    }

    // 분류 ----------------------------------

    /// 곡에 붙은 분류마다 그 곡들의 경로(이름 순).
    Dictionary<string, List<string>> CategoriesInUse()
    {
        // With no library, or when the query throws, callers get an empty map and show no
        // categories.
        if (library is null) return new Dictionary<string, List<string>>();
        try
        {
            // Songs with a blank or null category are left out. Groups are ordered by
            // culture-aware comparison of their names.
            return library.Songs("", null).Songs
                .Where(s => !string.IsNullOrWhiteSpace(s.Category))
                .GroupBy(s => s.Category)
                .OrderBy(g => g.Key, StringComparer.CurrentCulture)
                .ToDictionary(g => g.Key, g => g.Select(s => s.Path).ToList());
        }
        catch (EngineException) { return new Dictionary<string, List<string>>(); }
    }

    /// 분류 메뉴 — 오른쪽 칸에서 고른 곡(여러 곡이면 선택한 모두)을 분류에 넣습니다. 있는 분류가
    /// 메뉴에 나오고, '새 분류…'와 '분류 없음'이 그 아래입니다.
    void FillCategoryMenu()
    {
        // The "\0" value marks a selection whose songs differ in category, so no category item is
        // checked.
        const string mixed = "\0";
        CategoryMenu.Items.Clear();
        var songs = SongTargets(); // 화면 선택 → 비었으면 켜 둔 곡
        if (songs.Count == 0) { CategoryMenu.IsEnabled = false; return; }
        CategoryMenu.IsEnabled = true;
        var paths = songs.Select(s => s.Path).ToList();
        // 곡 여러 개일 때 모두 같은 분류면 그 분류에 표시 — 하나라도 다르면 표시 없음
        var shared = songs.Select(s => s.Category).Distinct().Count() == 1 ? songs[0].Category : mixed;
        foreach (var name in CategoriesInUse().Keys)
        {
            var item = new MenuItem { Header = name, IsCheckable = true, IsChecked = name == shared };
            item.Click += (_, _) => FileUnder(paths, name);
            CategoryMenu.Items.Add(item);
        }
        // The separator is added only when at least one category item sits above it.
        if (CategoryMenu.Items.Count > 0) CategoryMenu.Items.Add(new Separator());
        var fresh = new MenuItem { Header = "새 분류…" };
        fresh.Click += (_, _) =>
        {
            // The prompt starts with the shared category, or empty when the songs differ or have
            // none.
            var asked = PromptWindow.Ask(this, songs.Count > 1 ? $"{songs.Count}곡의 새 분류" : "새 분류",
                "분류 이름", shared == mixed ? "" : shared ?? "");
            // A cancelled prompt or a blank name changes nothing; the name is trimmed before
            // filing.
            if (asked is not null && asked.Trim().Length > 0) FileUnder(paths, asked.Trim());
        };
        CategoryMenu.Items.Add(fresh);
        // 분류 없음 — 고른 곡이 모두 분류가 없을 때 표시합니다.
        var none = new MenuItem { Header = "분류 없음", IsCheckable = true, IsChecked = shared is null || shared != mixed && string.IsNullOrWhiteSpace(shared) };
        none.Click += (_, _) => FileUnder(paths, null);
        CategoryMenu.Items.Add(none);
    }

    void FileUnder(IReadOnlyList<string> paths, string? category, string? said = null)
    {
        if (library is null || paths.Count == 0) return;
        try
        {
            // SetCategory reports how many songs moved and which paths failed; the song list is
            // refreshed either way.
            var (moved, failed) = library.SetCategory(paths, category);
            ShowSongs();
            // A caller's said text replaces the default message, as the rename, merge and clear
            // actions do.
            var done = said ?? (category is null ? $"{moved}곡을 분류 없음으로" : $"{moved}곡을 '{category}' 분류로");
            // At most three failed paths are named. For example, 5 failures show the count 5 and
            // the first three paths.
            Status.Text = KoreanText.KeepAll(failed.Count == 0 ? done
                : $"{done} · 못 바꾼 곡 {failed.Count}: {string.Join(", ", failed.Take(3))}");
            Diagnostics.AppLog.Note("library", $"분류 바꾸기 · {category ?? "(없음)"} · {moved}곡 · 실패 {failed.Count}");
        }
        catch (EngineException error)
        {
            Status.Text = KoreanText.KeepAll("분류를 바꾸지 못했습니다: " + error.Message);
        }
    }

    /// 분류 정리 — 분류마다 이름 바꾸기, 다른 분류로 합치기, 지우기.
    void FillCategoryTidyMenu(MenuItem tidy)
    {
        // The menu is rebuilt on each open, and each click handler keeps the name and song paths
        // from the moment of building.
        tidy.Items.Clear();
        var categories = CategoriesInUse();
        if (categories.Count == 0)
        {
            tidy.Items.Add(new MenuItem { Header = "분류가 있는 곡이 없습니다", IsEnabled = false });
            return;
        }
        foreach (var (name, songs) in categories)
        {
            var entry = new MenuItem { Header = $"{name}  ({songs.Count}곡)" };

            var rename = new MenuItem { Header = "이름 바꾸기…" };
            rename.Click += (_, _) =>
            {
                var asked = PromptWindow.Ask(this, "분류 이름 바꾸기",
                    "'" + name + "'의 새 이름 — 있는 분류 이름이면 합쳐집니다", name, false);
                var renamed = asked?.Trim();
                // A blank name, or the same name, is ignored. A name that already exists simply
                // files these songs under that category.
                if (renamed is { Length: > 0 } && renamed != name)
                    FileUnder(songs, renamed, $"'{name}' {songs.Count}곡을 '{renamed}'(으)로");
            };
            entry.Items.Add(rename);

            var merge = new MenuItem { Header = "다른 분류로 합치기" };
            foreach (var into in categories.Keys.Where(k => k != name))
            {
                var target = new MenuItem { Header = into };
                target.Click += (_, _) => FileUnder(songs, into, $"'{name}' {songs.Count}곡을 '{into}'에 합쳤습니다");
                merge.Items.Add(target);
            }
            // With only one category there is nothing to merge into, so the submenu is disabled.
            merge.IsEnabled = merge.Items.Count > 0;
            entry.Items.Add(merge);
            entry.Items.Add(new Separator());

            var clear = new MenuItem { Header = "분류 지우기 (곡은 그대로)" };
            clear.Click += (_, _) =>
            {
                // Cancel is the default button, so pressing Enter does not clear the category.
                if (MessageBox.Show(this, $"'{name}' 분류를 지웁니다. 곡 {songs.Count}개는 그대로 남고 '분류 없음'이 됩니다.",
                        "분류 지우기", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel)
                    == MessageBoxResult.OK)
                    FileUnder(songs, null, $"'{name}' 분류를 지웠습니다 — {songs.Count}곡은 분류 없음");
            };
            entry.Items.Add(clear);
            tidy.Items.Add(entry);
        }
    }

    void OnCategoryTidyOpened(object sender, RoutedEventArgs e)
    {
        // The opened event also bubbles up from nested category submenus; refilling only when the
        // tidy menu itself opens keeps those submenus from being rebuilt while they open.
        if (sender is MenuItem tidy && e.OriginalSource == tidy) FillCategoryTidyMenu(tidy);
    }

    /// <summary>
    /// When no entry matches, FirstOrDefault yields a default tuple whose Item2 is null, so the
    /// value itself is returned.
    /// </summary>
    static string PlaceName(string value) => ClockPlaces.FirstOrDefault(p => p.Item1 == value).Item2 ?? value;
}
