/*
 * Manages the live clock's look and the saved countdown shortcuts for the main window. Every clock
 * change goes through ApplyClockStyle, which writes the look to both the live session and the
 * settings. It then saves either at once or after a short debounce, refreshes the controls through
 * ShowClockStyle, and calls Send. The saved-countdown buttons are rebuilt from the settings list
 * each time that list changes. StartSaved stages a countdown in preview mode and starts it
 * otherwise.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Fenneza.Live;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using Path = System.IO.Path;
using Point = System.Windows.Point;

namespace Fenneza
{
    public partial class MainWindow
    {
        /// <summary>
        /// Slider drags pass saveNow false so that many small changes do not each write the
        /// settings file; menu choices save at once.
        /// </summary>
        private void ApplyClockStyle(LiveSession.ClockLook look, bool saveNow = true)
        {
            if (live is null) return;
            live.ClockStyle = look;
            settings.ClockStyle = look;
            if (saveNow) settings.Save();
            else
            {
                // The timer is created once on first use and then reused. Stopping and restarting
                // it resets the 600 ms wait, so a burst of changes ends in one Save after the last
                // one. The tick stops the timer so it saves only once.
                clockSave ??= new DispatcherTimer(TimeSpan.FromMilliseconds(600), DispatcherPriority.Background, (_, _) =>
                {
                    clockSave!.Stop();
                    settings.Save();
                }, Dispatcher);
                clockSave.Stop();
                clockSave.Start();
            }
            ShowClockStyle();
            Send();
        }

        private void ShowSavedCountdowns()
        {
            // The panel is rebuilt from scratch, which is why delete and save call this method
            // again afterward.
            SavedCountdownsPanel.Children.Clear();
            foreach (var item in settings.SavedCountdowns)
            {
                var button = new Button
                {
                    Content = $"{item.Name} · {item.Detail}",
                    Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 6, 6),
                    ToolTip = "누르면 바로 시작 · 오른쪽 클릭으로 삭제",
                };
                button.Click += (_, _) => StartSaved(item);
                var remove = new MenuItem { Header = "삭제" };
                remove.Click += (_, _) =>
                {
                    // Entries are removed by Id, so every entry with that Id is dropped.
                    settings.SavedCountdowns.RemoveAll(s => s.Id == item.Id);
                    settings.Save();
                    ShowSavedCountdowns();
                };
                button.ContextMenu = new ContextMenu { Items = { remove } };
                SavedCountdownsPanel.Children.Add(button);
            }
            var add = new Button
            {
                Content = "+ 자주 쓰는 카운트다운 저장",
                Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 6, 6),
                ToolTip = "위 칸의 분(30) 또는 시각(11:00)을 이름 붙여 저장 — 설교 30분, 예배 시작 11:00까지",
            };
            add.Click += (_, _) => SaveCountdown();
            SavedCountdownsPanel.Children.Add(add);
        }

        private void SaveCountdown()
        {
            var text = CountdownMinutes.Text.Trim();
            SavedCountdown saved;
            // The colon is checked first so "11:00" is read as a clock time, giving
            // UntilMinuteOfDay 660. Without a colon, whole minutes from 1 to 600 are accepted.
            // Input such as "0", "601" or other text reaches the status message.
            if (text.Contains(':') && TimeOnly.TryParse(text, CultureInfo.InvariantCulture, out var until))
                saved = new SavedCountdown { UntilMinuteOfDay = until.Hour * 60 + until.Minute, Minutes = 0 };
            else if (int.TryParse(text, out var minutes) && minutes > 0 && minutes <= 600)
                saved = new SavedCountdown { Minutes = minutes };
            else
            {
                Status.Text = "저장할 카운트다운을 먼저 칸에 — 분(30) 또는 시각(11:00)";
                CountdownMinutes.Focus();
                return;
            }
            var name = PromptWindow.Ask(this, "자주 쓰는 카운트다운", "이름 — " + saved.Detail,
                saved.UntilMinuteOfDay is null ? "설교" : "예배 시작", false);
            // A null result means the dialog was cancelled, and nothing is saved. A blank name
            // falls back to the Detail text.
            if (name is null) return;
            settings.SavedCountdowns.Add(saved with { Name = name.Trim().Length > 0 ? name.Trim() : saved.Detail });
            settings.Save();
            ShowSavedCountdowns();
        }

        private void StartSaved(SavedCountdown item)
        {
            if (live is null) return;
            if (item.UntilMinuteOfDay is int minuteOfDay)
            {
                // A time-of-day entry is turned into an absolute moment by NextOccurrence,
                // measured from the current local time.
                var at = SavedCountdown.NextOccurrence(minuteOfDay, DateTimeOffset.Now);
                // In preview mode the countdown is only staged, not shown live.
                if (live.PreviewMode) live.StageCountdown(at);
                else live.StartCountdown(at, null);
            }
            else if (live.PreviewMode) live.StageCountdown(TimeSpan.FromMinutes(item.Minutes));
            else live.StartCountdown(TimeSpan.FromMinutes(item.Minutes));
            Send();
        }

        private void ShowClockStyle()
        {
            var look = live?.ClockStyle ?? new LiveSession.ClockLook();
            // The clockFilling flag makes OnClockSize ignore this programmatic change, so
            // refreshing the controls does not re-apply or re-save the look.
            clockFilling = true;
            ClockSize.Value = look.Scale;
            clockFilling = false;
            // For example, a Scale of 1.25 is shown as "125%".
            ClockSizeText.Text = $"{look.Scale * 100:0}%";
            ClockButton.ToolTip = $"{PlaceName(look.Corner)}에 지금 시각";
            CountdownButton.ToolTip = $"글자를 내리고 {PlaceName(look.CountdownCorner)}에 숫자를 띄웁니다 · 0이 되면 {ZeroBehaviors.FirstOrDefault(zero => zero.Item1 == look.Zero).Item2}";
        }

        private void OnClockSize(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (clockFilling || live is null) return;
            // The value is rounded to two decimals, and the save is deferred through the debounce
            // timer.
            ApplyClockStyle(live.ClockStyle with { Scale = Math.Round(e.NewValue, 2) }, false);
        }

        private void OnClockLook(object sender, RoutedEventArgs e)
        {
            if (live is null) return;
            // Each menu lambda builds the next look from this snapshot when it is clicked.
            var look = live.ClockStyle;
            var menu = new ContextMenu { PlacementTarget = ClockLookButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            menu.Items.Add(Check("24시간", look.Uses24Hour, () => look with { Uses24Hour = !look.Uses24Hour }));
            menu.Items.Add(Check("초 표시", look.ShowsSeconds, () => look with { ShowsSeconds = !look.ShowsSeconds }));
            var place = new MenuItem { Header = "시계 위치" };
            foreach (var (value, label) in ClockPlaces)
                place.Items.Add(Check(label, look.Corner == value, () => look with { Corner = value }));
            menu.Items.Add(place);
            menu.Items.Add(new Separator());
            var countdownPlace = new MenuItem { Header = "카운트다운 위치" };
            foreach (var (value, label) in ClockPlaces)
                countdownPlace.Items.Add(Check(label, look.CountdownCorner == value, () => look with { CountdownCorner = value }));
            menu.Items.Add(countdownPlace);
            var zero = new MenuItem { Header = "카운트다운이 0이 되면" };
            foreach (var (value, label) in ZeroBehaviors)
                zero.Items.Add(Check(label, look.Zero == value, () => look with { Zero = value }));
            menu.Items.Add(zero);
            menu.Items.Add(new Separator());
            // Reset is disabled when the look already equals a fresh default, which is judged by
            // record value equality.
            var reset = new MenuItem { Header = "처음 모양으로", IsEnabled = look != new LiveSession.ClockLook() };
            reset.Click += (_, _) => ApplyClockStyle(new LiveSession.ClockLook());
            menu.Items.Add(reset);
            menu.IsOpen = true;

            // The new look is computed only on click, and ApplyClockStyle is called with its
            // default, so the choice is saved immediately.
            MenuItem Check(string header, bool on, Func<LiveSession.ClockLook> next)
            {
                var item = new MenuItem { Header = header, IsChecked = on };
                item.Click += (_, _) => ApplyClockStyle(next());
                return item;
            }
        }

        private void OnContentRetry(object sender, RoutedEventArgs e) => ShowContent();
    }
}
