/*
 * Builds the content shelf inside the main window. ShowContent fetches the catalogue once and
 * caches it in contentCatalog, showing a loading line meanwhile, and shows the problem panel if
 * the fetch fails. DrawContent rebuilds the filter chips and shelves from that cached catalogue
 * for today's Seoul date, and each chip click changes contentChosen and calls DrawContent again.
 * Each item becomes a cell whose status comes from shared state: files already in the 배경 folder,
 * contentDownloading progress, the licence and contentFailed. The same partial class also opens a
 * single feature-finder palette.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Path = System.IO.Path;

namespace Fenneza
{
    public partial class MainWindow
    {
        /// <summary>
        /// The contentLoading flag stops overlapping fetches, and once contentCatalog is set, later
        /// calls skip the fetch and only draw.
        /// </summary>
        private async void ShowContent()
        {
            if (contentCatalog is null)
            {
                // A second call during a fetch returns here; the first call draws once its fetch
                // completes.
                if (contentLoading) return;
                contentLoading = true;
                ContentProblem.Visibility = Visibility.Collapsed;
                ContentShelves.Children.Clear();
                ContentShelves.Children.Add(new TextBlock
                {
                    Text = "불러오는 중…", Foreground = (Brush)FindResource("SecondaryText"),
                    Margin = new Thickness(2, 10, 0, 0),
                });
                // Only HTTP, cancellation and JSON errors are caught and logged; any other
                // exception is not handled here.
                try { contentCatalog = await Fenneza.Media.ContentCatalog.Load(Web, Fenneza.Media.ContentCatalog.Live); }
                catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
                {
                    Fenneza.Diagnostics.AppLog.Note("content",
                        $"목록 못 받음 · {exception.Message}");
                }
                finally { contentLoading = false; }
                // Still null means the fetch failed, and because the finally reset contentLoading,
                // the next ShowContent call will try again.
                if (contentCatalog is null)
                {
                    ContentShelves.Children.Clear();
                    ContentChips.Children.Clear();
                    ContentProblem.Visibility = Visibility.Visible;
                    return;
                }
            }
            // The fetched catalogue stays cached even when drawing is skipped here, so returning
            // to the shelf draws without another fetch.
            if (shelf != "콘텐츠") return;   // moved on while downloading
            ContentProblem.Visibility = Visibility.Collapsed;
            DrawContent();
        }

        /// <summary>Draws the catalogue for a Seoul-local date.</summary>
        private void DrawContent()
        {
            // Read once into a local so the null check and the use see the same reference.
            var catalog = contentCatalog;
            if (catalog is null) return;
            var today = Fenneza.Media.ContentCatalog.SeoulToday();
            var shelves = catalog.Shelves(today);

            ContentChips.Children.Clear();
            // The 전체 chip is highlighted when no filter is set, and every chip only sets
            // contentChosen because Chip's click handler does the redraw.
            ContentChips.Children.Add(Chip("전체", mark: null, on: contentChosen is null, choose: () => contentChosen = null));
            foreach (var one in shelves)
                ContentChips.Children.Add(Chip(one.Name, one.Mark, contentChosen == one.Name,
                    () => contentChosen = one.Name));

            // Files already here, so a cell can say so without asking the disk
            // once per cell on every redraw.
            var received = Directory.Exists(Path.Combine(AppPaths.Root, "배경"))
                ? Directory.EnumerateFiles(Path.Combine(AppPaths.Root, "배경"))
                    .Select(Path.GetFileName).ToHashSet(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>();

            ContentShelves.Children.Clear();
            // With a filter set, only the matching shelf is drawn and its heading is left out.
            foreach (var one in shelves.Where(shelf => contentChosen is null || shelf.Name == contentChosen))
            {
                if (contentChosen is null)
                {
                    var title = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(2, 4, 0, 6) };
                    title.Children.Add(new TextBlock { Text = one.Name, FontSize = 14, FontWeight = FontWeights.SemiBold });
                    if (one.Mark is { } mark) title.Children.Add(Mark(mark));
                    ContentShelves.Children.Add(title);
                }
                var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
                // Each item's ContentCatalog.FileName is looked up case-insensitively in the set
                // of files already received.
                foreach (var item in one.Items) row.Children.Add(ContentCell(item, received.Contains(Fenneza.Media.ContentCatalog.FileName(item))));
                ContentShelves.Children.Add(row);
            }
        }

        /// <summary>
        /// A chosen chip gets bold text and the accent fill, and a click runs the choice and then
        /// rebuilds everything, chips included, so the highlight moves to the clicked chip.
        /// </summary>
        private Button Chip(string title, string? mark, bool on, Action choose)
        {
            var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            content.Children.Add(new TextBlock
            {
                Text = title, FontSize = 12, FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center,
            });
            if (mark is not null) content.Children.Add(Mark(mark));
            var chip = new Button { Content = content, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 6, 6), Height = 24 };
            if (on)
            {
                chip.Background = (Brush)FindResource("Accent");
                chip.BorderBrush = Brushes.Transparent;
                chip.Foreground = Brushes.White;
            }
            chip.Click += (_, _) =>
            {
                choose();
                DrawContent();
            };
            return chip;
        }

        /// <summary>
        /// Small orange pill with black bold text, used both beside shelf headings and inside
        /// chips.
        /// </summary>
        private static Border Mark(string mark) => new()
        {
            Background = new SolidColorBrush(Color.FromRgb(255, 159, 10)),
            CornerRadius = new CornerRadius(7), Margin = new Thickness(5, 0, 0, 0),
            Padding = new Thickness(5, 0, 5, 1), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = mark, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Brushes.Black },
        };

        /// <summary>True unless the licence has expired.</summary>
        private bool CanReceiveContent => license?.State.State != "expired";
        /// <summary>One cell: poster, duration, title, and how to get it.</summary>
        private FrameworkElement ContentCell(Fenneza.Media.ContentCatalog.Item item, bool received)
        {
            // 180 by 101.25 is 16:9 (180 × 9 / 16), and decoding at 360 pixels wide gives twice
            // the display width without holding the full-size image.
            var poster = new Image { Width = 180, Height = 101.25, Stretch = Stretch.UniformToFill };
            try
            {
                var image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                // The poster path is resolved against the Live catalogue address, so a relative
                // path is fetched from that host and an absolute one is used as given.
                image.UriSource = new Uri(Fenneza.Media.ContentCatalog.Live, item.Poster);
                image.DecodePixelWidth = 360;
                image.EndInit();
                poster.Source = image;
            }
            catch (Exception exception) when (exception is UriFormatException or ArgumentException) { /* no poster: the frame still says what it is */ }

            // UniformToFill overflows one side of the frame, and ClipToBounds crops that overflow
            // to the 16:9 box.
            var frame = new Grid { Width = 180, Height = 101.25, Background = (Brush)FindResource("Panel"), ClipToBounds = true };
            frame.Children.Add(poster);
            // The duration badge shows minutes and seconds, so 95 seconds reads 1:35.
            frame.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)), CornerRadius = new CornerRadius(7),
                Padding = new Thickness(5, 1, 5, 1), HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(5),
                Child = new TextBlock
                {
                    Text = TimeSpan.FromSeconds(item.Duration).ToString(@"m\:ss"),
                    FontSize = 10, Foreground = Brushes.White,
                },
            });

            // Checks run in order: received first, then an active download, then an expired
            // licence, then a button. An already-received file therefore shows ✓ 받음 even after
            // expiry.
            FrameworkElement status;
            if (received) status = new TextBlock { Text = "✓ 받음", FontSize = 11, Foreground = (Brush)FindResource("Accent"), VerticalAlignment = VerticalAlignment.Center };
            else if (contentDownloading.TryGetValue(item.Id, out var amount))
            {
                // Held so the shelf can be redrawn without restating the download.
                var bar = new ProgressBar { Width = 50, Height = 6, Maximum = 1, Value = amount, VerticalAlignment = VerticalAlignment.Center };
                // Any bar from an earlier draw is replaced under the same id. Because Maximum is
                // 1, the stored amount is a fraction such as 0.4 for forty percent.
                contentBars[item.Id] = bar;
                status = bar;
            }
            else if (!CanReceiveContent) status = new TextBlock { Text = "기간 종료", FontSize = 11, Foreground = (Brush)FindResource("SecondaryText"), VerticalAlignment = VerticalAlignment.Center };
            else
            {
                var button = new Button
                {
                    Padding = new Thickness(10, 1, 10, 1), FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                };
                // A previously failed item reads 다시 instead of 받기, and both labels start the same
                // FetchContent call.
                button.Content = contentFailed.Contains(item.Id) ? "다시" : "받기";
                button.Click += (_, _) => FetchContent(item);
                status = button;
            }
            var caption = new StackPanel { Width = 180, Margin = new Thickness(0, 0, 12, 14) };
            caption.Children.Add(frame);
            var lower = new DockPanel { Margin = new Thickness(0, 5, 0, 0) };
            // The status is docked right, and the title stack added after it fills the remaining
            // width. MaxWidth 120 makes long titles trim with an ellipsis.
            DockPanel.SetDock(status, Dock.Right);
            lower.Children.Add(status);
            // The size uses integer division by 1,048,576, so 5,000,000 bytes shows as 4MB.
            lower.Children.Add(new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = item.Title, FontSize = 12, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 120 },
                    new TextBlock
                    {
                        Text = $"{item.Category} · {item.Bytes / 1_048_576}MB",
                        FontSize = 11, Foreground = new SolidColorBrush(Color.FromArgb(97, 255, 255, 255)),
                    },
                },
            });
            caption.Children.Add(lower);
            return caption;
        }

        /// <summary>The find-a-thing palette, over the running window.</summary>
        private void OpenFeatureFinder()
        {
            // Only one palette is kept. If an owned finder is already open, it is brought forward
            // instead of opening a second.
            if (base.OwnedWindows.OfType<FeatureFinderWindow>().FirstOrDefault() is { } existing) { existing.Activate(); return; }
            // Features() is read when the palette opens, and Owner ties the palette to this window
            // so it stays above it.
            new FeatureFinderWindow(Features()) { Owner = this }.Show();
        }

        /// <summary>
        /// Click handler that only forwards to OpenFeatureFinder.
        /// </summary>
        private void OnFeatureFinder(object sender, RoutedEventArgs e) => OpenFeatureFinder();

    }
}
