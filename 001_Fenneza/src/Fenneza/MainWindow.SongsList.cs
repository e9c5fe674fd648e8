using Fenneza.Diagnostics;
using Fenneza.Engine;
using Fenneza.Library;
using Fenneza.Live;
using Fenneza.Playlists;
using Fenneza.Remote;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Fenneza;

/// <summary>
/// The library list's search and category choice, opening a picked song, watching
/// the songs folder and making a new song.
/// </summary>
public partial class MainWindow
{
  void OnSearchChanged(object sender, TextChangedEventArgs e) => ShowSongs();

  /// <summary>
  /// Another category relists the songs, unless the list is being filled.
  /// </summary>
  void OnCategoryChosen(object sender, SelectionChangedEventArgs e)
  {
    // Otherwise ShowSongs setting the selected category would call itself again.
    if (!filling)
      ShowSongs();
  }

  /// <summary>
  /// The picked song is revealed, and a single pick opens it.
  /// </summary>
  void OnSongChosen(object sender, SelectionChangedEventArgs e)
  {
    rightClicked = null;
    if (Songs.SelectedItem is SongEntry shown)
      RevealSong(shown);
    // Picking several with Ctrl or Shift opens nothing.
    if (!filling && Songs.SelectedItems.Count == 1 && Songs.SelectedItem is SongEntry song
      && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == 0)
    {
      browsing = false;
      Open(song.Path);
    }
  }

  /// <summary>The folder, watched for songs added, removed or changed while up.</summary>
  void Watch()
  {
    try
    {
      // 65536 bytes is the largest buffer the watcher accepts, which makes an overflow less likely
      // during bulk copies.
      watcher = new FileSystemWatcher(AppPaths.Songs, "*.fenneza")
      {
        NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
        InternalBufferSize = 65536,
      };
      // Watcher events come on pool threads. Restarting the reload timer on the UI thread folds a
      // burst of events into one reread.
      FileSystemEventHandler changed = (_, _) => Dispatcher.BeginInvoke(() =>
      {
        reload.Stop();
        reload.Start();
      });
      FileSystemEventHandler created = (sender, e) =>
      {
        changed(sender, e);
        SongWritten();
      };
      // A change counts as a song written, the same as a creation.
      watcher.Changed += created;
      watcher.Created += created;
      watcher.Deleted += changed;
      // Every rename rereads the folder, but it counts as a written song only when the new name
      // ends in .fenneza.
      watcher.Renamed += (_, e) =>
      {
        Dispatcher.BeginInvoke(() =>
        {
          reload.Stop();
          reload.Start();
        });
        if (e.Name?.EndsWith(".fenneza", StringComparison.OrdinalIgnoreCase) == true)
          SongWritten();
      };
      // An overflow only loses events, and the reread makes up for them. Any other error also
      // starts rewatch.
      watcher.Error += (_, e) => Dispatcher.BeginInvoke(() =>
      {
        reload.Stop();
        reload.Start();
        if (e.GetException() is not InternalBufferOverflowException)
          rewatch.Start();
      });
      watcher.EnableRaisingEvents = true;
      rewatch.Interval = TimeSpan.FromSeconds(5);
    }
    catch (Exception failure) when (failure is IOException or ArgumentException or UnauthorizedAccessException)
    {
      Status.Text = $"곡 폴더를 지켜보지 못합니다: {failure.Message}";
      RewatchLater();
    }
  }

  /// <summary>
  /// Rereading the folder after a change, telling of songs that newly could not be
  /// read; the open song is reloaded and sent when its file changed on disk.
  /// </summary>
  void ReadFolderAgain()
  {
    try
    {
      // Taken before Refresh, so only songs that newly fail are reported. The status then lists
      // all unreadable songs.
      var unreadable = library?.Unreadable ?? [];
      if (library?.Refresh() == true)
      {
        ShowSongs();
        if (library.Unreadable.Except(unreadable).Any())
        {
          Status.Text = Unreadable(library.Unreadable);
          AppLog.Note("library", Status.Text);
        }
      }
      if (live?.Song is { } opened)
      {
        var now = FileState(opened.Path);
        // The file reloads only when its time or size differs from the last seen state. A deleted
        // song gives null and stays as it is.
        if (now is not null && now != openStamp && File.Exists(opened.Path))
        {
          openStamp = now;
          live.Reload();
          BuildGrid();
          Send();
        }
      }
    }
    catch (EngineException failure)
    {
      Status.Text = failure.Message;
    }
  }

  /// <summary>The file's last write time and size, or none for a missing or unreachable file.</summary>
  static (DateTime Modified, long Size)? FileState(string path)
  {
    try
    {
      var info = new FileInfo(path);
      return info.Exists ? (info.LastWriteTimeUtc, info.Length) : null;
    }
    catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
    {
      return null;
    }
  }

  void OnNewSong(object sender, RoutedEventArgs e)
  {
    if (library is null)
      return;
    // An empty search with no category gives every existing category.
    var existing = library.Songs("", null).Categories;
    // The preview is disposed when the method returns, even if the dialog is cancelled.
    using var preview = libraryPlace is { } place && engine is not null
      ? new NewSongPreview(place, engine) : null;
    var window = new NewSongWindow(existing, library.Templates()) { Owner = this, Preview = preview };
    if (window.ShowDialog() != true || window.Request is not { } request)
      return;
    try
    {
      var path = library.NewSong(request);
      // The search is cleared so the new song can be found in the list.
      Search.Text = "";
      ShowSongs();
      Songs.SelectedItem = (Songs.ItemsSource as IEnumerable<SongEntry>)?.FirstOrDefault(s => s.Path == path);
      Songs.ScrollIntoView(Songs.SelectedItem);
      Open(path);
    }
    catch (EngineException failure)
    {
      Status.Text = failure.Message;
    }
  }
}
