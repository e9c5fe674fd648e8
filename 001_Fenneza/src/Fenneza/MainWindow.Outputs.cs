/*
 * Handles the congregation-screen chooser and what guards it: a screen already used by the stage
 * or broadcast output, or a media move in progress, makes the chooser snap back to the running
 * output with a reason in the status bar. The `filling` flag set by `PutBack` keeps that snap-back
 * from re-entering the chooser handler. It also offers the congregation output on a newly
 * plugged-in display, keeps the lock button's text and colour in step with `live`, names the
 * pictures for the multiview tiles, and builds, runs and edits the macro buttons.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Fenneza.Diagnostics;
using Fenneza.Live;
using Fenneza.Text;

namespace Fenneza;

public partial class MainWindow
{
    /// <summary>회중 화면 고르개 — 스테이지·방송 고르개와 같은 길로 <see cref="UseOutput"/>에 닿는다.</summary>
    private void OnOutputChosen(object sender, SelectionChangedEventArgs e)
    {
        // While `PutBack` resets the selection it sets `filling`, so the SelectionChanged that
        // reset raises returns here and does nothing.
        if (filling || Outputs.SelectedItem is not OutputChoice choice) return;
        if (RefusedWhileMoving(Outputs, output, choice)) return;
        // Passing the role "output" skips the comparison with the congregation output itself, so
        // choosing the monitor it already uses again is not refused.
        var taken = TakenBy(choice.Display, "output");
        if (taken != null)
        {
            Refuse(Outputs, output, taken);
            return;
        }
        // A window choice saves nothing. A choice with no display and no window also reaches here
        // and writes null for both the device and the key.
        if (!choice.Window)
        {
            settings.Output = choice.Display?.Device;
            settings.OutputKey = choice.Display?.Key;
            settings.Save();
        }
        UseOutput(choice);
    }

    /// <summary>그 화면을 이미 다른 출력이 쓰고 있으면 그 출력의 이름, 아니면 null.</summary>
    private string? TakenBy(DisplayInfo? display, string role)
    {
        if (display == null) return null;
        // Each output is compared against every output except the one being chosen, which is named
        // by `role`.
        if (role != "output" && SameMonitor(output?.Display, display)) return "회중 화면";
        if (role != "stage" && SameMonitor(stageOutput?.Display, display)) return "스테이지 모니터";
        if (role != "broadcast" && SameMonitor(broadcastOutput?.Display, display)) return "방송 자막";
        return null;
    }

    /// <summary>같은 모니터인가 — 둘 다 있어야 같다.</summary>
    private static bool SameMonitor(DisplayInfo? a, DisplayInfo? b) =>
        a != null && b != null && DisplayId(a) == DisplayId(b);

    /// <summary>고르개를 지금 돌아가는 출력의 자리(없으면 끄기)로 되돌리고 까닭을 알린다.</summary>
    private void Refuse(ComboBox list, ThreadedOutput? current, string taken)
    {
        PutBack(list, current);
        Status.Text = $"그 화면은 {taken}이(가) 쓰고 있습니다 — 다른 화면을 고르세요";
    }

    /// <summary>미디어를 옮기는 중에는 새 출력을 켜지 않는다(NDI·유튜브와 같이).</summary>
    private bool RefusedWhileMoving(ComboBox list, ThreadedOutput? current, OutputChoice choice)
    {
        // Refuses only when no output is running yet and the choice would start one. Turning the
        // output off, or moving an output that already runs, passes through.
        if (!movingMedia || current != null || (choice.Display == null && !choice.Window)) return false;
        PutBack(list, current);
        Status.Text = "미디어를 옮기는 중이라 출력을 켜지 않습니다 — 끝난 뒤에 켭니다";
        return true;
    }

    private void PutBack(ComboBox list, ThreadedOutput? current)
    {
        // The running output's own entry is picked back: for an output shown in a window (no
        // display), the first window choice; otherwise the entry on the same monitor that is not
        // marked missing. With no output, or no match, the first item is picked.
        var choices = (list.ItemsSource as IEnumerable<OutputChoice>)?.ToList() ?? [];
        filling = true;
        list.SelectedItem = choices.FirstOrDefault(c => current != null && !c.Missing
            && (current.Display == null ? c.Window : SameMonitor(c.Display, current.Display))) ?? choices.FirstOrDefault();
        filling = false;
    }

    /// <summary>새로 꽂힌 화면: 회중 화면이 꺼져 있으면 그 화면 가운데에 묻는 창을 띄우고, 누르면 그리로 송출한다.</summary>
    private void OfferNewDisplay()
    {
        var holding = Displays.Holding(new WindowInteropHelper(this).Handle) ?? "";
        var attached = Displays.Attached();
        var before = knownDisplays ?? [];
        // The known set is replaced before the early return below, so each call compares against
        // the displays seen at the previous call, even when no offer is made.
        knownDisplays = attached.Select(DisplayId).ToHashSet();
        // No offer is made while the congregation output is already on.
        if (output != null || attached.FirstOrDefault(d => IsNewDisplay(d, holding, before)) is not { } fresh) return;

        var use = new Button { Content = "여기에 회중 화면 띄우기", Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 12, 0, 6) };
        var no = new Button { Content = "닫기", Padding = new Thickness(12, 4, 12, 4) };
        var panel = new StackPanel { Margin = new Thickness(24), VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new TextBlock { Text = "새 화면이 연결되었습니다", FontSize = 18, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(new TextBlock { Text = fresh.Label, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(use);
        panel.Children.Add(no);
        var offer = new Window
        {
            Title = "Fenneza 새 화면",
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Topmost = true,
            Background = new SolidColorBrush(Color.FromRgb(28, 29, 33)),
            Content = panel,
            Width = 360,
            Height = 220,
        };
        // Centring waits for SourceInitialized, once the window has a handle. The size given is a
        // third of the display's shorter side, but at least 300; a 1920×1080 display gives 360.
        offer.SourceInitialized += (_, _) => CenterOn(offer, fresh, Math.Max(300, Math.Min(fresh.Width, fresh.Height) / 3));
        use.Click += (_, _) =>
        {
            offer.Close();
            // Setting the selection raises OnOutputChosen, so the same taken and moving checks
            // run, and the same settings are saved.
            if ((Outputs.ItemsSource as IEnumerable<OutputChoice>)?.FirstOrDefault(c => SameMonitor(c.Display, fresh)) is { } choice)
                Outputs.SelectedItem = choice;
        };
        no.Click += (_, _) => offer.Close();
        offer.Show();
        AppLog.Note("output", "새 화면 연결 · " + fresh.Label);
    }

    /// <summary>송출 잠금 단추의 글 — 잠겼으면 '송출 잠김'으로 붉게. 글이 바뀔 때만 다시 그린다.</summary>
    private void ShowLock()
    {
        var locked = live?.IsOutputLocked == true;
        var shown = locked ? "송출 잠김" : "송출 잠금";
        // `lockShown` holds the text last drawn, so the button is touched only when the text
        // changes. It is also left alone when no LockButton is found.
        if (shown == lockShown || FindName("LockButton") is not ContentControl pill) return;
        lockShown = shown;
        pill.Content = shown;
        pill.ToolTip = locked ? "송출 잠김 — 화면을 바꾸는 조작을 막습니다 · 눌러서 풀기" : "송출 잠금 — 실수로 화면이 바뀌지 않게";
        // Clearing the value hands the foreground back to the button's style instead of fixing a
        // colour.
        if (locked) pill.Foreground = (Brush)FindResource("Danger");
        else pill.ClearValue(ForegroundProperty);
    }

    /// <summary>멀티뷰 한 칸의 그림과 한 줄 — 송출 그림 자체를 넘겨 그려지는 대로 보인다.</summary>
    private (ImageSource?, string) MultiviewFeedOf(string kind) => kind switch
    {
        "program" => (program, output == null ? "꺼짐" : output.Display?.Label ?? "창"),
        "preview" => live is { PreviewMode: true } ? (previewPicture, "") : (null, "프리뷰 꺼짐"),
        "stage" => (multiviewStage, stageOutput == null ? "꺼짐" : stageOutput.Display?.Label ?? "창"),
        "broadcast" => (multiviewBroadcast, broadcastOutput == null ? "꺼짐" : broadcastOutput.Display?.Label ?? "창"),
        "youtube" => YouTubeButton.IsChecked == true ? (program, YouTubeNote.Text) : (null, "꺼짐"),
        _ => (null, ""),
    };

    private void OnOpenMultiview(object sender, RoutedEventArgs e) => OpenMultiview();

    private void OnServiceCheck(object sender, RoutedEventArgs e) => OpenServiceCheck();

    /// <summary>매크로 하나를 그 단추에서처럼 — 단계를 차례로 하고 화면에 보낸다.</summary>
    private void RunMacro(Macro macro)
    {
        if (live == null) return;
        // `Send` follows the run, so the state left by the macro's steps reaches the screens.
        live.Run(macro, Music.Stop, messageValues);
        Send();
        AppLog.Note("macro", macro.Name + " · " + macro.Summary());
    }

    /// <summary>매크로 칸: 매크로마다 단추 하나, 끝에 편집.</summary>
    private void ShowMacros()
    {
        MacrosPanel.Children.Clear();
        // With no macro file loaded, the panel holds only the edit button, and that button is
        // disabled.
        foreach (var macro in macros?.Macros ?? [])
        {
            var button = new Button
            {
                Content = macro.Name,
                Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 6, 6),
                ToolTip = macro.Steps.Count == 0 ? "단계 없음" : macro.Summary(),
            };
            button.Click += (_, _) => RunMacro(macro);
            MacrosPanel.Children.Add(button);
        }
        var edit = new Button
        {
            Content = "매크로 편집…",
            Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 6, 6),
            IsEnabled = macros != null,
        };
        edit.Click += OnEditMacros;
        MacrosPanel.Children.Add(edit);
    }

    /// <summary>매크로 편집 창 — 저장하면 고친 표가 매크로 파일에 들어간다.</summary>
    private void OnEditMacros(object sender, RoutedEventArgs e)
    {
        if (macros == null) return;
        var editor = new MacroWindow(macros.Macros) { Owner = this };
        if (editor.ShowDialog() != true) return;
        // The list inside `macros` is emptied and refilled in place, not replaced.
        macros.Macros.Clear();
        macros.Macros.AddRange(editor.Edited);
        macros.Save();
        // On a failed save the edits stay in memory only, which is why the message warns they are
        // lost when Fenneza closes.
        if (macros.Problem != null) Status.Text = KoreanText.KeepAll("매크로를 저장하지 못했습니다: " + macros.Problem + " — 끄면 사라집니다");
        ShowMacros();
    }
}
