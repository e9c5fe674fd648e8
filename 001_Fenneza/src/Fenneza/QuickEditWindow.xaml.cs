namespace Fenneza;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Key = System.Windows.Input.Key;

/// <summary>
/// A small slide-shaped editor for one slide's text.  Losing focus saves.
/// </summary>
public partial class QuickEditWindow : Window {
    /// <summary>
    /// Called at most once, and only when the edit is kept; a split replaces it.
    /// </summary>
    private readonly Action<string> save;
    private readonly Action<string, string>? split;
    private bool done;

    /// <summary>Size of the slide-shaped editing area.</summary>
    public Size LoupeSize => new(Loupe.Width, Loupe.Height);

    public static Point LoupeOffset => new(18, 18);

    public QuickEditWindow(string text, Action<string> save,
        Action<string, string>? split = null, Slide? slide = null) {
        InitializeComponent();
        this.save = save;
        this.split = split;
        // The split hint is shown only when a split callback exists, since Alt+Enter does nothing
        // without one.
        if (split is not null) Keys.Text = "Enter 저장 · Shift+Enter 줄바꿈 · "
            + "Alt+Enter 여기서 나누기 · Esc 취소";
        // With no slide given, the editor falls back to a 400×225 area with no backdrop and the
        // default text look below.
        Dress(slide ?? new Slide(new Size(400, 225), null, null));
        Lyric.Text = text;
        Loaded += (_, _) => {
            Lyric.Focus();
            // The caret goes to the end so typing continues the existing text.
            Lyric.CaretIndex = Lyric.Text.Length;
        };
    }

    private void Dress(Slide slide) {
        Loupe.Width = slide.Size.Width;
        Loupe.Height = slide.Size.Height;
        Backdrop.Source = slide.Backdrop;
        var frame = new Size(slide.Size.Width - 4, slide.Size.Height - 4);
        if (slide.Look is { } look) {
            Canvas.SetLeft(Lyric, look.Frame.X);
            Canvas.SetTop(Lyric, look.Frame.Y);
            Lyric.Width = Math.Max(20, look.Frame.Width);
            Lyric.Height = Math.Max(20, look.Frame.Height);
            Lyric.FontFamily = look.Font;
            Lyric.FontSize = Math.Max(6, look.Size);
            Lyric.FontWeight = look.Weight;
            Lyric.Foreground = look.Color;
            Lyric.TextAlignment = look.Alignment;
            Lyric.VerticalContentAlignment = look.Vertical;
        } else {
            // With a 400-wide slide: frame width 396, left 19.8, width 356.4, font size max(12,
            // 18) = 18.
            Canvas.SetLeft(Lyric, frame.Width * .05);
            Canvas.SetTop(Lyric, 0);
            Lyric.Width = frame.Width * .9;
            Lyric.Height = frame.Height;
            Lyric.FontSize = Math.Max(12, frame.Width / 22);
            Lyric.FontWeight = FontWeights.SemiBold;
            Lyric.TextAlignment = TextAlignment.Center;
            Lyric.VerticalContentAlignment = VerticalAlignment.Center;
        }
    }

    /// <summary>
    /// Closing deactivates the window, which calls this again; the done flag stops a second save
    /// and keeps a cancel from saving.
    /// </summary>
    private void Finish(bool keep) {
        if (done) return;
        done = true;
        if (keep) save(Lyric.Text);
        Close();
    }

    private void OnDeactivated(object? sender, EventArgs e) => Finish(keep: true);
    private void OnSave(object? sender, RoutedEventArgs e) => Finish(keep: true);
    private void OnCancel(object? sender, RoutedEventArgs e) => Finish(keep: false);
    /// <summary>Closes without saving.</summary>
    public void Cancel() => Finish(keep: false);

    /// <summary>How the loupe is currently dressed — copied to a new slide.</summary>
    public (double Size, bool Backdrop) Shown => (Lyric.FontSize, Backdrop.Source != null);

    /// <summary>Esc cancels, Enter saves, Shift+Enter breaks the line, Page Up/Down
    /// saves and moves to the neighbouring slide, Alt+Enter splits at the caret.</summary>
    private void OnKey(object sender, KeyEventArgs e) {
        var realKey = MainWindow.RealKey(e);
        if (realKey == Key.Escape) {
            Finish(keep: false);
            e.Handled = true;
        } else if (realKey == Key.Return && (Keyboard.Modifiers & ModifierKeys.Shift) == 0
            && e.Key != Key.System) {
            // Left unhandled so the IME can commit its composition first.
            if (e.Key == Key.ImeProcessed) return;   // the IME is still composing
            Finish(keep: true);
            e.Handled = true;
        } else if ((realKey is Key.PageUp or Key.PageDown) && Keyboard.Modifiers == ModifierKeys.None
            && Owner is MainWindow main) {
            // The loupe is the same editor viewport, only smaller; page keys
            // move on to the neighbouring slide after saving this one.
            Finish(keep: true);
            // The window is already closing, so the owner captured above is used for the move.
            main.SlideKey(realKey, ModifierKeys.None, e.IsRepeat);
            e.Handled = true;
        } else if (e.Key == Key.System && e.SystemKey == Key.Return && split is not null
            && !done) {
            // Alt+Enter arrives as Key.System with SystemKey Return. Done is set before Close so
            // the deactivation does not also save the unsplit text.
            e.Handled = true;
            done = true;
            var at = Math.Clamp(Lyric.CaretIndex, 0, Lyric.Text.Length);
            split(Lyric.Text[..at], Lyric.Text[at..]);
            Close();
        }
    }

    public sealed record Look(Rect Frame, FontFamily Font, double Size, Brush Color,
        TextAlignment Alignment, VerticalAlignment Vertical, FontWeight Weight);

    /// <summary>The slide the editor imitates: its size, backdrop and text look.</summary>
    public sealed record Slide(Size Size, ImageSource? Backdrop, Look? Look);
}
