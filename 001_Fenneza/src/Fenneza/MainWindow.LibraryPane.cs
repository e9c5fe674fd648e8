using System.IO;
using Fenneza.Engine;
using Fenneza.Library;
using Fenneza.Live;
using Fenneza.Remote;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Fenneza;

/// <summary>
/// What the library pane shows: the songs of a category or a search, and the
/// recent and most-played lists.
/// </summary>
public partial class MainWindow
{
  /// <summary>
  /// The songs for the search and the chosen category, keeping the selected song,
  /// with the count, the empty-list hint and the category choices.
  /// </summary>
  void ShowSongs()
  {
    // Without a library there is nothing to list, and the pane is left as it is.
    if (library is null)
      return;
    var category = Categories.SelectedItem is string chosen && chosen != AllCategories
      ? chosen : null;
    var smart = category is RecentSongs or FrequentSongs ? category : null;
    SongList listed;
    // Recent and most played are not library categories, so those lists start from every song that
    // matches the search.
    try
    { listed = library.Songs(Search.Text, smart is null ? category : null); }
    catch (EngineException failure)
    {
      Status.Text = failure.Message;
      return;
    }
    if (smart is not null)
    {
      // Recent is the last four weeks' songs, the latest use first; most played is
      // the year's counts in their own order. Only ranked songs stay, in that order.
      var ranked = ((smart == RecentSongs
        ? usage?.Counts(DateTimeOffset.Now.AddDays(-28)).OrderByDescending(c => c.Last)
          .Select(c => c.Path).ToList()
        : usage?.Counts(DateTimeOffset.Now.AddYears(-1)).Select(c => c.Path).ToList())
        ?? [])
        .Select((path, k) => (path, k)).GroupBy(x => x.path)
        .ToDictionary(g => g.Key, g => g.First().Item2);
      // Songs with no use are dropped. A path counted twice keeps its first rank, so the paths a,
      // b, a rank a 0 and b 1.
      listed = listed with
      {
        Songs = listed.Songs.Where(s => ranked.ContainsKey(s.Path))
          .OrderBy(s => ranked[s.Path]).ToList(),
      };
    }
    // The path is taken before the new items replace the list, which clears the selection.
    var kept = (Songs.SelectedItem as SongEntry)?.Path;
    // Setting the items and the selected category raises selection events. While this is true,
    // they neither relist nor open a song, so it must be cleared at the end.
    filling = true;
    // Plain listings go in category order and are grouped; the recent and
    // most-played lists keep their ranking.
    var songs = smart is null ? InCategoryOrder(listed.Songs) : listed.Songs.ToList();
    Songs.ItemsSource = songs;
    GroupSongs(smart is null);
    var picked = songs.FirstOrDefault(s => s.Path == kept);
    if (picked is not null)
    {
      // The kept song's group is marked open, using the empty name when the song has no category.
      openCategories.Add(picked.Category ?? "");
      Songs.SelectedItem = picked;
      Songs.ScrollIntoView(picked);
    }
    SongCount.Text = $"{listed.Songs.Count}곡";
    var typed = Search.Text.Trim();
    SongsEmpty.Visibility = listed.Songs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    SongsEmptyText.Text = typed.Length > 0
      ? $"'{typed}'에 맞는 곡 없음"
      : category is not null ? "이 분류에 곡이 없습니다" : "곡이 없습니다";
    SongsEmptyImport.Visibility = typed.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
    // Recent and most played are offered only once there is some use to rank.
    Categories.ItemsSource = new[] { AllCategories }
      .Concat(usage is { Uses.Count: > 0 } ? new[] { RecentSongs, FrequentSongs } : [])
      .Concat(listed.Categories).ToList();
    Categories.SelectedItem = category ?? AllCategories;
    filling = false;
    ShowGridHint();
  }
}
