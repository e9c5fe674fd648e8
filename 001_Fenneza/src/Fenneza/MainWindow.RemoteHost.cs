/*
 * Implements the remote-control host for the main window and the upkeep of the playlist list and
 * tool tabs. The remote, stage and editor pages are served from embedded resources. Each host call
 * runs on the WPF dispatcher, so it reads and changes `live`, `playlists`, `fileStamps` and
 * `lastRemoved` only on the UI thread. State is sent as JSON. Slide, program and video images are
 * named by content hashes from `Revision`, so a client can tell when a picture has changed by
 * comparing names. Playlist removals keep one undo record that `OnRestoreRows` replays.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Fenneza.Remote;

namespace Fenneza
{
    public partial class MainWindow : IRemoteHost
    {
        /// <summary>
        /// Each tab dot shows whether its tool is active, and a visibility is assigned only when it
        /// differs from the current one. The media dot counts as playing when the video card is
        /// visible and the play button shows the pause glyph. `NoVideoText` is always the inverse
        /// of the card's visibility.
        /// </summary>
        void ShowToolDots()
        {
            void Dot(FrameworkElement dot, bool on)
            {
                var visibility = on ? Visibility.Visible : Visibility.Collapsed;
                if (dot.Visibility != visibility) dot.Visibility = visibility;
            }
            Dot(TabDot_media, Card_video.Visibility == Visibility.Visible && VideoPlay.Content as string == PauseGlyph);
            var noVideo = Card_video.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            if (NoVideoText.Visibility != noVideo) NoVideoText.Visibility = noVideo;
            Dot(TabDot_music, Music.Playing);
            // The property pattern turns the dot off when `live` is null, and on when it shows
            // either the clock or the countdown.
            Dot(TabDot_clock, live is { ShowsClock: true } or { ShowsCountdown: true });
            Dot(TabDot_notice, !string.IsNullOrEmpty(live?.Message));
            Dot(TabDot_caption, captions.IsRunning);
            Dot(TabDot_output, output is not null || stageOutput is not null || broadcastOutput is not null || YouTubeButton.IsChecked == true);
            Dot(TabDot_status, output?.IsLost == true || stageOutput?.IsLost == true || broadcastOutput?.IsLost == true);
        }

        /// <summary>
        /// A right-clicked row wins unless it belongs to a multi-row selection. With {A,B}
        /// selected, right-clicking C gives [C] and right-clicking A gives [A,B]. With only {A}
        /// selected, right-clicking B gives [B].
        /// </summary>
        List<PlaylistRow> RowsToRemove()
        {
            var selected = PlaylistItems.SelectedItems.OfType<PlaylistRow>().ToList();
            return rightClicked is PlaylistRow clicked && (selected.Count <= 1 || !selected.Contains(clicked))
                ? [clicked]
                : selected;
        }

        /// <summary>
        /// Returns true when the key was handled, and null to let normal handling continue.
        /// Auto-repeated Delete or Back is still swallowed, so holding the key removes the rows
        /// only once.
        /// </summary>
        bool? PlaylistKey(Key key, ModifierKeys modifiers, bool repeat)
        {
            if (!PlaylistItems.IsKeyboardFocusWithin || playlists?.Selected is null) return null;
            if (key is Key.Back or Key.Delete && modifiers == ModifierKeys.None)
            {
                if (PlaylistItems.SelectedItems.Count == 0) return null;
                if (!repeat)
                {
                    // Clearing `rightClicked` first makes `RowsToRemove` use the keyboard
                    // selection, not an earlier right-click.
                    rightClicked = null;
                    RemovePlaylistRows(RowsToRemove());
                }
                return true;
            }
            if (key == Key.A && modifiers == ModifierKeys.Control)
            {
                PlaylistItems.SelectAll();
                return true;
            }
            return null;
        }

        void RemovePlaylistRows(IReadOnlyList<PlaylistRow> rows)
        {
            var playlist = playlists?.Selected;
            if (playlist is null || rows.Count == 0) return;
            // Removing one row needs no confirmation. Removing more asks first, unless the
            // FENNEZA_SMOKE variable is "1". The dialog defaults to Cancel, and any answer except
            // OK aborts.
            if (rows.Count > 1 && Environment.GetEnvironmentVariable("FENNEZA_SMOKE") != "1"
                && MessageBox.Show(this,
                    $"선택한 {rows.Count}개 항목을 '{playlist.Name}'에서 뺍니다.\n곡 파일은 지우지 않습니다. 목록 오른쪽 클릭 → '뺀 항목 되돌리기'로 되돌릴 수 있습니다.",
                    "예배 목록", MessageBoxButton.OKCancel, MessageBoxImage.None, MessageBoxResult.Cancel) != MessageBoxResult.OK)
                return;

            // Each row is paired with its current index, found by item Id. Rows no longer in the
            // playlist (index -1) are dropped, and the rest are sorted ascending. This order lets
            // a restore rebuild the list: removing indices 1 and 3 from [a,b,c,d,e] leaves
            // [a,c,e]. Inserting b at 1, then d at 3, gives back [a,b,c,d,e].
            var taken = rows.Select(r => (r.Item, Index: playlist.Items.FindIndex(i => i.Id == r.Item.Id))).Where(r => r.Index >= 0)
                .OrderBy(r => r.Index).ToList();
            foreach (var (item, _) in taken) playlists!.Remove(playlist.Id, item.Id);
            // Only the latest removal is kept, so a new removal overwrites the earlier undo
            // record.
            lastRemoved = (playlist.Id, taken);
            rightClicked = null;
            ShowPlaylistItems(null);
            if (taken.Count > 1) Status.Text = $"{taken.Count}개를 목록에서 뺐습니다 · 오른쪽 클릭 → 뺀 항목 되돌리기";
        }

        void OnRestoreRows(object sender, RoutedEventArgs e)
        {
            // The restore applies only while the same playlist is still selected, and it is
            // one-shot because the record is then cleared. Items go back in ascending index order,
            // as they were recorded.
            if (lastRemoved is not var (id, rows) || playlists?.Selected?.Id != id) return;
            foreach (var (item, index) in rows) playlists.Insert(id, [item], index);
            lastRemoved = null;
            ShowPlaylistItems(null);
            Status.Text = $"{rows.Count}개를 되돌렸습니다";
        }

        static string RemotePage() => Resource("RemotePage.html");
        static string StagePage() => Resource("StagePage.html");
        static string EditorPage() => Resource("EditorPage.html");

        /// <summary>
        /// A missing manifest resource yields a minimal placeholder page instead of an exception.
        /// </summary>
        static string Resource(string name)
        {
            using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream(name);
            return stream is null ? "<!doctype html><title>Fenneza</title>" : new StreamReader(stream).ReadToEnd();
        }

        /// <summary>
        /// Each UTF-8 byte is XORed into a 64-bit hash, which is then multiplied with unchecked
        /// wraparound. After each part the byte 0xff is mixed in as a separator. Valid UTF-8 never
        /// contains 0xff, so ("ab","c") and ("a","bc") hash differently. The `kind` prefix keeps
        /// different image kinds apart, and the hex has no zero padding.
        /// </summary>
        static string Revision(string kind, params string[] parts)
        {
            ulong hash = 14695981039346656037UL;
            foreach (var part in parts)
            {
                foreach (var value in System.Text.Encoding.UTF8.GetBytes(part))
                {
                    hash = unchecked((hash ^ value) * 1099511628211UL);
                }
                hash = unchecked((hash ^ 0xff) * 1099511628211UL);
            }
            return kind + hash.ToString("x");
        }

        /// <summary>
        /// Returns the last write time as a tick string. On IO, permission or path errors it
        /// returns an empty string, so callers still get a stable value.
        /// </summary>
        static string? Stamp(string path)
        {
            try { return File.GetLastWriteTimeUtc(path).Ticks.ToString(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return ""; }
        }

        /// <summary>
        /// The result changes whenever the file, the slide's text or id, or the effective template
        /// changes. The template is the song's own, else the default, else empty. Callers building
        /// many slides pass one precomputed stamp, so the file is read once per song, not once per
        /// slide.
        /// </summary>
        string SlideRevision(Library.SongDetail song, Library.SlideInfo slide, string? stamp = null)
            => Revision("l", song.Path, stamp ?? Stamp(song.Path)!, slide.Id, slide.Text,
                song.TemplateId ?? settings.DefaultTemplate ?? "");

        // Stat runs on the thread pool so it never blocks the request; past 500 paths the stamps are cleared together.
        string FileStamp(string path)
        {
            // A cached empty string means the stat is still pending or has failed.
            if (fileStamps.TryGetValue(path, out var stamp)) return stamp ?? "";
            if (fileStamps.Count > 500) fileStamps.Clear();
            // The placeholder goes in before the background stat starts, so repeated requests for
            // the same path do not start duplicate stats.
            fileStamps[path] = "";
            // The result is marshalled back to the dispatcher, so `fileStamps` is only changed on
            // the UI thread. `PushRemoteSoon` then lets clients fetch the names built with the
            // real stamp.
            Task.Run(() => Stamp(path)).ContinueWith(found => Dispatcher.BeginInvoke(() =>
            {
                fileStamps[path] = found.Result;
                PushRemoteSoon();
            }), TaskScheduler.Default);
            return "";
        }

        /// <summary>
        /// Gives 0 when a song is open but no slide is live yet. Otherwise it gives the next
        /// position, or null after the last one. With Order.Count 5, position 2 gives 3 and
        /// position 4 gives null.
        /// </summary>
        int? RemoteNext()
        {
            if (live?.Song is null || live.Order.Count == 0) return null;
            return live.LivePosition is { } index ? (index + 1 < live.Order.Count ? index + 1 : null) : 0;
        }

        /// <summary>
        /// Expects RGBA. A wrong length, or an alpha not above 0.01, gives null. Writing the check
        /// as `!(a &gt; 0.01)` also sends NaN to null. Alpha is left out of the output.
        /// </summary>
        static string? Hex(double[] color)
            => color.Length != 4 || !(color[3] > 0.01) ? null : $"#{Byte(color[0]):x2}{Byte(color[1]):x2}{Byte(color[2]):x2}";

        JsonObject RemoteState()
        {
            // The keys are always present, also when nothing is live.
            JsonObject Finish(JsonObject made)
            {
                // The lock, mode and preview label are always overwritten, while the `??=` keys
                // fill in defaults only where the full state left them unset.
                made["locked"] = live?.IsOutputLocked == true;
                made["mode"] = live?.PreviewMode == true ? "previewProgram" : "direct";
                made["previewLabel"] = "다음";
                made["programImage"] ??= "";
                made["previewActive"] ??= false;
                made["black"] ??= false;
                made["cleared"] ??= false;
                return made;
            }
            if (live is null) return Finish(new JsonObject { ["slides"] = new JsonArray(), ["items"] = new JsonArray() });

            var slides = new JsonArray();
            if (live.Song is { } song)
            {
                // The file is stat'ed once and the stamp is reused for every slide of this song.
                var whole = Stamp(song.Path);
                for (var i = 0; i < live.Order.Count; i++)
                {
                    // Slides follow the live `Order`, and `index` is a position in that order,
                    // which is what `Press` with "go" or "send" expects.
                    var slide = song.Slides[live.Order[i]];
                    slides.Add(new JsonObject
                    {
                        ["index"] = i,
                        ["group"] = song.Groups[slide.Group].Name,
                        ["groupColor"] = Hex(song.Groups[slide.Group].Color),
                        ["text"] = slide.Text,
                        ["image"] = SlideRevision(song, slide, whole),
                    });
                }
            }

            var items = new JsonArray();
            if (playlists?.Selected is { } playlist)
            {
                // Only the first song item whose path matches the open song, ignoring case, is
                // flagged open. A song listed twice is therefore highlighted once.
                var foundOpen = false;
                for (var i = 0; i < playlist.Items.Count; i++)
                {
                    var item = playlist.Items[i];
                    bool isOpen;
                    if (!foundOpen && item.Kind == "song")
                    {
                        var open = live.Song?.Path;
                        isOpen = open is not null && string.Equals(open, item.Path, StringComparison.OrdinalIgnoreCase);
                        foundOpen |= isOpen;
                    }
                    else isOpen = false;
                    items.Add(new JsonObject
                    {
                        ["index"] = i,
                        ["title"] = item.Title,
                        ["kind"] = item.Kind == "song" ? "song" : "media",
                        ["note"] = item.Note ?? "",
                        ["isOpen"] = isOpen,
                    });
                }
            }
            var next = RemoteNext();
            var state = new JsonObject
            {
                ["title"] = live.Song?.Title ?? live.Song?.StoredTitle,
                ["service"] = playlists?.Selected?.Name,
                ["items"] = items,
                ["slides"] = slides,
                ["live"] = live.LivePosition,
                ["preview"] = next,
                ["current"] = live.SentText(),
                ["next"] = next is { } n && live.Song is { } s ? s.Slides[live.Order[n]].Text : null,
                ["black"] = live.IsBlack,
                ["cleared"] = live.IsCleared,
                ["english"] = live.ShowsTranslation,
                ["programImage"] = Revision("p", live.Scene().ToJsonString()),
                ["previewImage"] = next is { } preview && live.SceneAt(preview) is { } card
                    ? Revision("p", card.ToJsonString())
                    : null,
                ["previewActive"] = next is not null,
            };
            return Finish(state);
        }

        /// <summary>
        /// Background priority lets the read wait behind input and rendering.
        /// </summary>
        Task<JsonObject> IRemoteHost.State() => Dispatcher.InvokeAsync(RemoteState, DispatcherPriority.Background).Task;

        JsonObject RemoteStage()
        {
            var feed = engine?.StageFeed();
            // Without an engine feed, the stage falls back to an empty 12×8 layout with normal
            // tone.
            feed ??= new JsonObject { ["layout"] = "", ["columns"] = 12, ["rows"] = 8, ["widgets"] = new JsonArray(), ["clock"] = "", ["tone"] = "normal" };
            var stage = live?.Stage() ?? new JsonObject();
            // When a video is on stage, the current slot is named from the clip path and its
            // cached stamp. The first response may carry an empty stamp until `FileStamp` pushes
            // the real one.
            feed["current"] = StageClip() is { } clip ? new JsonObject { ["image"] = Revision("v", clip, FileStamp(clip)) } : Clone(stage["current"]);
            feed["next"] = Clone(stage["next"]);
            feed["notes"] = stage["notes"]?.GetValue<string>() ?? "";
            feed["message"] = stage["message"]?.GetValue<string>() ?? "";
            return feed;
        }

        // A node can have only one parent, so the stage slots are copied.
        static JsonObject? Clone(JsonNode? node) => node is JsonObject o ? JsonNode.Parse(o.ToJsonString())?.AsObject() : null;

        Task<JsonObject> IRemoteHost.Stage() => Dispatcher.InvokeAsync(RemoteStage, DispatcherPriority.Background).Task;

        /// <summary>
        /// Lists the id, name and item count of every playlist, or an empty array when no playlists
        /// are loaded.
        /// </summary>
        Task<JsonArray> IRemoteHost.EditorPlaylists() => Dispatcher.InvokeAsync(() => new JsonArray(
            (playlists?.Playlists ?? []).Select(p => (JsonNode)new JsonObject { ["id"] = p.Id, ["name"] = p.Name, ["count"] = p.Items.Count }).ToArray())).Task;

        Task<(int Status, JsonObject Body)> IRemoteHost.EditorSong(string title, string lyrics, string playlist) =>
            Dispatcher.InvokeAsync(() =>
            {
                // The length check comes before the title check and counts UTF-16 code units. The
                // status codes follow HTTP meaning: 413, 400, 403 for a read-only library and 500
                // for other IO errors.
                if (lyrics.Length > 512_000) return (413, Error("가사가 너무 깁니다"));
                if (string.IsNullOrWhiteSpace(title)) return (400, Error("제목을 입력하세요"));

                string savedPath;
                try
                {
                    savedPath = library!.NewSong(new Library.NewSongRequest(title, lyrics));
                }
                catch (UnauthorizedAccessException) { return (403, Error("라이브러리 폴더에 쓸 수 없습니다")); }
                catch (IOException) { return (500, Error("곡을 저장하지 못했습니다")); }

                // A blank playlist name falls back to a fixed default name. The response is still
                // 200 when no playlist store exists, and `item` is then null.
                var added = playlists?.Add(playlist.Trim() is { Length: > 0 } name ? name : "노트", savedPath);
                ShowPlaylists();
                return new(200, new JsonObject
                {
                    ["path"] = savedPath,
                    ["item"] = added?.Id,
                });
            }, DispatcherPriority.Background).Task;

        /// <summary>
        /// Reads the `picture` string of one stage slot, or null when the slot or key is absent.
        /// </summary>
        string? StagePicture(string slot) => (live?.Stage()[slot] as JsonObject)?["picture"]?.GetValue<string>();

        string? StageClip()
        {
            // A video path is returned only while the stage JSON has `showsVideo`. The active clip
            // is preferred, then a cued video foreground.
            if (live?.Stage()["showsVideo"] is null) return null;
            var clip = live.Clip ?? (live.Foreground is { Kind: "video" } cued ? cued : null);
            return clip?.Path;
        }

        /// <summary>
        /// Commands use the dispatcher's default priority, unlike the Background reads. An action
        /// whose guard fails or that is unknown changes nothing, but `Send()` still runs and the
        /// current state comes back with 200.
        /// </summary>
        Task<(int Status, JsonObject Body)> IRemoteHost.Press(string action, int? index, int? item) =>
            Dispatcher.InvokeAsync(() =>
            {
                if (live is null) return (503, Error("리모컨이 꺼져 있습니다"));
                switch (action)
                {
                    case "next" when RemoteNext() is { } next: live.Send(next); break;
                    case "prev" when live.LivePosition is { } now && now > 0: live.Send(now - 1); break;
                    case "black": live.ToggleBlack(); break;
                    case "clear": live.ToggleClear(); break;
                    case "translation": ToggleTranslation(); break;
                    // `index` is a position in the live `Order`, not a raw slide index of the song
                    // file.
                    case "go": if (index is not { } go || go < 0 || go >= live.Order.Count) return (400, Error("없는 슬라이드")); live.Send(go); break;
                    case "open":
                        // The range is checked against the rows shown in the list control.
                        if (item is not { } open || open < 0 || open >= PlaylistItems.Items.Count) return (400, Error("없는 순서"));
                        ChooseRow(open);
                        break;
                    // 'send' takes both the order and the slide, so a stale phone cannot open one song and project another.
                    case "send":
                        // The item is checked against the selected playlist. If another song is
                        // live, the row is opened first. If the path still differs afterwards, the
                        // call fails with 409 and no slide is sent.
                        if (item is not { } which || playlists?.Selected is not { } chosen || which < 0 || which >= chosen.Items.Count) return (400, Error("없는 순서"));
                        var target = chosen.Items[which];
                        if (!string.Equals(live.Song?.Path, target.Path, StringComparison.OrdinalIgnoreCase))
                        {
                            ChooseRow(which);
                            if (!string.Equals(live.Song?.Path, target.Path, StringComparison.OrdinalIgnoreCase)) return (409, Error("곡을 열 수 없습니다"));
                        }
                        // The slide index is checked against the newly opened song's order, not
                        // the earlier one.
                        if (index is not { } slideIndex || slideIndex < 0 || slideIndex >= live.Order.Count) return (400, Error("없는 슬라이드"));
                        live.Send(slideIndex);
                        break;
                }
                Send();
                return (200, RemoteState());
            }).Task;

        // Other items keep no slide text in the app, so send their name.
        Task<JsonObject?> IRemoteHost.Song(int item) => Dispatcher.InvokeAsync<JsonObject?>(() =>
        {
            // Returns null for no selected playlist, an out-of-range item or no library.
            if (playlists?.Selected is not { } playlist || item < 0 || item >= playlist.Items.Count || library is null) return null;

            var option = playlist.Items[item];
            var built = new JsonObject { ["item"] = item, ["title"] = option.Title, ["slides"] = new JsonArray() };
            if (option.Kind != "song")
            {
                built["note"] = "슬라이드가 없는 순서입니다";
                return built;
            }
            // If loading throws `EngineException`, the item keeps the playlist title and empty
            // slides and gets a note. Other exceptions are not caught.
            try
            {
                // For the song that is live, the phone gets the live `Order` and the projected
                // arrangement. Any other song lists every slide in file order, so six slides give
                // order 0..5.
                var open = live is not null && string.Equals(live.Song?.Path, option.Path, StringComparison.OrdinalIgnoreCase) ? live.Song : null;
                var song = open ?? library.Song(option.Path);
                var order = open is null ? Enumerable.Range(0, song.Slides.Count).ToList() : live!.Order;
                var slides = new JsonArray();
                var whole = Stamp(song.Path);
                for (var i = 0; i < order.Count; i++)
                {
                    var slide = song.Slides[order[i]];
                    slides.Add(new JsonObject
                    {
                        ["index"] = i,
                        ["group"] = song.Groups[slide.Group].Name,
                        ["groupColor"] = Hex(song.Groups[slide.Group].Color),
                        ["text"] = slide.Text,
                        ["image"] = SlideRevision(song, slide, whole),
                    });
                }
                built["title"] = song.Title ?? song.StoredTitle;
                built["slides"] = slides;
            }
            catch (Engine.EngineException) { built["note"] = "곡 파일을 열 수 없습니다"; }
            return built;
        }, DispatcherPriority.Background).Task;
    }
}
