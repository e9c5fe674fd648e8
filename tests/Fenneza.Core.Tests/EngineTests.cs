using Fenneza.Library;
using Fenneza.Playlists;

namespace Fenneza.Core.Tests;

/// <summary>The core's jobs that go through the engine, as the app joins them, on the engine stand-in.</summary>
public sealed class EngineTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("fenneza-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void LibraryListsTheSongItWrote()
    {
        using var library = new SongLibrary(new LibrarySettings(folder, folder, [], folder));
        var path = library.NewSong(new NewSongRequest("주 하나님 지으신 모든 세계", "주 하나님 지으신 모든 세계\n내 마음 속에 그리어 볼 때"));

        var found = library.Songs("하나님");

        Assert.Equal(path, Assert.Single(found.Songs).Path);
        Assert.Equal(1, library.Status().Songs);
    }

    [Fact]
    public void SavedPlaylistsOpenWithTheirItems()
    {
        var file = Path.Combine(folder, "playlists.json");
        var song = Path.Combine(folder, "곡.pro6");
        File.WriteAllText(song, "");
        File.WriteAllText(file, $$"""[{"id":"A","name":"주일 2부 예배","items":[{"id":"1","kind":"song","path":{{System.Text.Json.JsonSerializer.Serialize(song)}},"title":"곡","note":"2절까지"}]}]""");

        using var store = new PlaylistStore(file, folder);

        var item = Assert.Single(Assert.Single(store.Playlists).Items);
        Assert.Equal(("곡", "2절까지"), (item.Title, item.Note));
        Assert.False(PlaylistStore.IsMissing(item));
        Assert.Null(store.Problem);
    }

    [Fact]
    public void UnreadablePlaylistFileIsSetAsideBeforeStartingOver()
    {
        var file = Path.Combine(folder, "playlists.json");
        File.WriteAllText(file, "{ 망가진");

        using var store = new PlaylistStore(file, folder);

        Assert.True(store.IsUnreadable);
        Assert.True(store.CanStartOver);
        Assert.Equal("{ 망가진", File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "playlists.읽기실패-*"))));
        Assert.True(store.StartOver());
        Assert.Empty(store.Playlists);
    }
}
