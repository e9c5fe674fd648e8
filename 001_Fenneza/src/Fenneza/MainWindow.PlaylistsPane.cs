using System.Windows.Controls.Primitives;
using Fenneza.Library;
using Fenneza.Playlists;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fenneza.Text;

namespace Fenneza;

/// <summary>
/// The playlist strip under the library: which playlists this machine has and what is
/// in the one being looked at.
/// </summary>
public partial class MainWindow
{
  /// <summary>
  /// Every playlist this machine has, in the playlists' own order: the chosen one
  /// closes the upper row, the rest follow below it. Then the chosen one's items.
  /// </summary>
  void ShowPlaylists()
  {
    // Without a playlist store there is nothing to show, and the items, memo and service timer
    // stay as they were.
    if (playlists is null)
      return;
    var all = playlists.Playlists.ToList();
    // IndexOf gives -1 when nothing is selected or the selection is not in the list; every head
    // then goes above and the lower row is emptied.
    var chosen = playlists.Selected is { } selected ? all.IndexOf(selected) : -1;
    var heads = all.Select((p, k) => new PlaylistHead(p, k == chosen)).ToList();
    // With five playlists and the third chosen (index 2), the upper row gets heads 0 to 2 and the
    // lower row gets 3 and 4.
    PlaylistsAbove.ItemsSource = chosen < 0 ? heads : heads.Take(chosen + 1).ToList();
    PlaylistsBelow.ItemsSource = chosen < 0 ? null : heads.Skip(chosen + 1).ToList();
    ShowPlaylistItems();
  }

  void OnPlaylistHead(object sender, MouseButtonEventArgs e)
  {
    // Clicking the head that is already chosen does nothing, so the grid is not rebuilt for no
    // change.
    if (playlists is not null && sender is FrameworkElement { DataContext: PlaylistHead head }
      && !head.IsChosen)
    {
      playlists.SelectedId = head.Playlist.Id;
      browsing = false;
      ShowPlaylists();
      BuildGrid();
    }
  }

  void OnPlaylistWheel(object sender, MouseWheelEventArgs e)
  {
    if (e.Handled)
      return;
    e.Handled = true;
    // A standard wheel notch has a Delta of 120, so it scrolls 40 units. Scrolling up gives a
    // positive delta and lowers the offset.
    PlaylistScroll.ScrollToVerticalOffset(PlaylistScroll.VerticalOffset - e.Delta / 3.0);
  }

  /// <summary>
  /// The chosen playlist's items in order, numbered, with keep naming the item
  /// that stays selected; its memo, what went wrong with the playlists file and
  /// what can be done about it, then the service timer and the remote.
  /// </summary>
  void ShowPlaylistItems(string? keep = null)
  {
    if (playlists is null)
      return;
    var selected = playlists.Selected;
    var rows = selected?.Items.Select((item, i) => new PlaylistRow(item, $"{i + 1}",
      item.Title, Detail(item))).ToList()
      ?? [];
    // filling stays true only while the rows and the kept selection are replaced. A keep that is
    // null or matches no row leaves nothing selected.
    filling = true;
    PlaylistItems.ItemsSource = rows;
    ShowPlaylistMarks();
    PlaylistItems.SelectedItem = rows.FirstOrDefault(r => r.Item.Id == keep);
    filling = false;
    PlaylistMemo.Text = KoreanText.KeepAll(selected?.Memo);
    PlaylistMemo.Visibility = string.IsNullOrWhiteSpace(PlaylistMemo.Text)
      ? Visibility.Collapsed : Visibility.Visible;
    // The first state that matches wins, so being unable to open the file hides every later
    // message, including a save problem.
    var trouble = playlists.IsUnavailable
      ? "플레이리스트 파일을 지금 열 수 없음 · 다른 프로그램이 쓰는 중일 수 있음 — 원래 파일은 그대로"
      : playlists.CanStartOver
      ? "플레이리스트 파일을 읽지 못함 · 원래 파일은 옆에 사본으로 남김"
      : playlists.IsUnreadable
      ? "플레이리스트 파일을 읽지 못함 · 저장하지 않고 그대로 둠"
      : playlists.IsNewer
      ? "새 버전 앱이 쓴 플레이리스트 · 읽기만 함"
      : playlists.Problem is { } problem
      ? $"플레이리스트를 저장하지 못함: {problem}"
      : playlists.FromBackup
      ? "플레이리스트 파일이 망가져 바로 전에 저장한 것으로 엶 · 망가진 파일은 옆에 사본"
      : playlists.Skipped > 0
      ? $"플레이리스트 {playlists.Skipped}개를 읽지 못해 뺌 · 원래 파일은 옆에 사본으로 남김"
      : null;
    PlaylistTroubleText.Text = KoreanText.KeepAll(trouble);
    PlaylistTrouble.Visibility = trouble is null ? Visibility.Collapsed : Visibility.Visible;
    PlaylistStartOver.Visibility = playlists.CanStartOver ? Visibility.Visible : Visibility.Collapsed;
    // && binds tighter than ||. Try again shows when the file is unavailable, or for a save
    // problem that does not come from an unreadable or newer file.
    PlaylistTryAgain.Visibility = playlists.IsUnavailable
      || playlists.Problem is not null && !playlists.IsUnreadable && !playlists.IsNewer
      ? Visibility.Visible : Visibility.Collapsed;
    ShowServiceTimer();
    PushRemoteSoon();
  }
}
