using Fenneza.Playlists;

namespace Fenneza.Core.Tests;

/// <summary>The core's jobs that go through the engine, as the app joins them, on the engine stand-in.</summary>
public sealed class EngineTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("fenneza-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    // J38: playlists made, filled (also as the web editor adds), reordered, an item removed, noted, renamed,
    // one deleted, the selection kept through it all, and what is left read back when the store opens again.
    [Fact]
    public void PlaylistsAreMadeChangedAndReadBackAfterReopening()
    {
        var file = Path.Combine(folder, "playlists.json");
        using (var store = new PlaylistStore(file, folder))
        {
            var sunday = store.Create("주일 예배");
            var gone = store.Create("지울 목록", select: false);
            store.Insert(sunday.Id, [new PlaylistItem { Path = Path.Combine(folder, "a.fenneza"), Title = "a" },
                                     new PlaylistItem { Path = Path.Combine(folder, "b.fenneza"), Title = "b" }]);
            var added = store.Add("주일 예배", Path.Combine(folder, "c.fenneza"))!;
            // The added item is third (index 2), so moving it to 0 gives c, a, b; removing index 1
            // below then drops a, leaving c, b as read back at the end.
            Assert.True(store.Move(sunday.Id, added.Id, 0));
            Assert.False(store.Move(sunday.Id, sunday.Items[^1].Id, sunday.Items.Count + 1));   // the last one down: nothing moves
            store.Remove(sunday.Id, sunday.Items[1].Id);
            store.SetNote(sunday.Id, added.Id, "2절까지");
            store.Rename(sunday.Id, "주일 2부 예배");
            // The deleted playlist was made with select: false, so deleting it leaves the
            // selection on sunday.
            store.Delete(gone.Id);
            Assert.Equal(sunday.Id, store.SelectedId);
        }

        // The first store is closed before this one opens the same file, so only what was kept on
        // disk is read here.
        using var again = new PlaylistStore(file, folder);

        var read = Assert.Single(again.Playlists);
        Assert.Equal("주일 2부 예배", read.Name);
        Assert.Equal([("c", "2절까지"), ("b", "")], read.Items.Select(i => (i.Title, i.Note)));
    }

    [Fact]
    public void UnreadablePlaylistFileIsSetAsideBeforeStartingOver()
    {
        var file = Path.Combine(folder, "playlists.json");
        File.WriteAllText(file, "{ 망가진");

        using var store = new PlaylistStore(file, folder);

        Assert.True(store.IsUnreadable);
        Assert.True(store.CanStartOver);
        // Exactly one set-aside file exists, and it holds the broken text byte for byte, so
        // starting over cannot lose it.
        Assert.Equal("{ 망가진", File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "playlists.읽기실패-*"))));
        Assert.True(store.StartOver());
        Assert.Empty(store.Playlists);
    }
}
