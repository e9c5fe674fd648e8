using System.Net;
using Fenneza.Engine;
using Fenneza.Media;
using Fenneza.Midi;
using Fenneza.Playlists;
using Fenneza.Remote;

namespace Fenneza.Core.Tests;

/// <summary>The media bin, music, meters, MIDI, remote and service playlists (J32–J38), through
/// the core classes the way the app's media bin, music card, pads, remote and playlist pane call them.</summary>
public sealed class MediaRemoteTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("fenneza-media-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    // J32: the bin's sort (SortedMedia), then a tile dragged into a manual order (OnBinOrderDrop),
    // kept in media-order.json; files added since go after the ordered ones.
    [Fact]
    public void MediaSortsAndKeepsAManualOrder()
    {
        var keys = new Dictionary<string, MediaSortKey>
        {
            ["b.png"] = new("b", 10, new DateTime(2025, 1, 2), null),
            ["a.png"] = new("a", 10, new DateTime(2025, 1, 3), 4),
            ["c.mp4"] = new("c", 30, new DateTime(2025, 1, 1), 9),
        };
        var bySize = MediaSorting.Sorted(keys.Keys, MediaSort.Size, descending: true, k => keys[k]);
        Assert.Equal(["c.mp4", "a.png", "b.png"], bySize);   // ties by name, also when reversed
        Assert.Equal(["c.mp4", "a.png", "b.png"], MediaSorting.Sorted(keys.Keys, MediaSort.Duration, true, k => keys[k]));
        Assert.Equal(["a.png", "c.mp4", "b.png"], MediaSorting.Sorted(keys.Keys, MediaSort.Duration, false, k => keys[k]));

        var manifest = Path.Combine(folder, "media-order.json");
        var moved = MediaOrders.Moving(bySize, "c.mp4", "b.png", after: true);
        Assert.True(new MediaOrders(manifest).Set("all|배경", MediaOrders.Merge(bySize, moved)));
        Assert.Equal(["a.png", "b.png", "c.mp4", "new.png"],
            new MediaOrders(manifest).Ordered(["new.png", "c.mp4", "b.png", "a.png"], "all|배경"));
        Assert.Equal(bySize, MediaOrders.Moving(bySize, "c.mp4", "gone.png", after: false));
    }

    // J32: a media list made from the bin's menu, filled, reordered, followed through a rename, read back.
    [Fact]
    public void MediaListsKeepTheirPathsAndOrder()
    {
        var manifest = Path.Combine(folder, "media-playlists.json");
        var lists = new MediaPlaylists(manifest);
        var list = lists.Create(" 성탄 ");
        Assert.Equal(2, lists.Add(list.Id, ["a.png", "b.mp4", "A.PNG"]));
        Assert.False(lists.Reorder(list.Id, ["b.mp4", "x.png"]));
        Assert.True(lists.Reorder(list.Id, ["b.mp4", "a.png"]));
        Assert.True(lists.Repoint("a.png", "renamed.png"));
        Assert.True(lists.Remove(list.Id, "B.MP4"));

        var read = new MediaPlaylists(manifest).Find(list.Id);
        Assert.Equal("성탄", read?.Name);
        Assert.Equal(["renamed.png"], read?.Paths);
    }

    // J33: the music card queues two tracks and picks a repeat mode from RepeatModes by its Id.
    [Fact]
    public void MusicQueuesAndRepeats()
    {
        using var player = new MusicPlayer();
        player.Queue(["one.mp3", "two.mp3"]);
        player.SetRepeat(MusicPlayer.RepeatModes[1].Id);
        var state = player.State();
        Assert.Equal(["one.mp3", "two.mp3"], state.Queue);
        Assert.Equal("one", state.Repeat);
    }

    // J35: the program meter reads four levels every frame; the engine answers with its count.
    [Fact]
    public void SoundMetersReadWhenTheEngineAnswersItsCount()
    {
        Assert.NotNull(SoundMeters.Read());
        Assert.Equal(0, SoundMeters.Reading([.. Enumerable.Repeat(float.NaN, 20)])!.Value.Room.PeakLeft);
        Assert.Null(SoundMeters.Reading(new float[19]));
    }

    // J36: a pad being learnt takes the next message; a note off or a soft CC is not a press.
    [Fact]
    public void MidiPadLearnsItsTrigger()
    {
        var pads = new MidiControl([]);
        var binding = pads.Add();
        var note = MidiMessage.FromShort(0x40_3C_91)!;   // note on, channel 2, note 60
        Assert.Null(pads.Handle(note));
        Assert.Equal(new MidiTrigger(MidiTrigger.Kinds.Note, 1, 60), binding.Trigger);
        Assert.Null(pads.Learning);
        Assert.Null(MidiMessage.FromShort(0x00_3C_91));  // velocity 0
        Assert.Null(MidiMessage.FromShort(0x3F_07_B0));  // CC below 64
    }

    // J36: a learnt pad gives the control action the app runs; slide/* takes the velocity as the number.
    [Fact]
    public void MidiPadMapsToAControlAction()
    {
        var pads = new MidiControl([new MidiBinding { Trigger = new(MidiTrigger.Kinds.Note, 0, 20), Action = "slide/*" },
                                    new MidiBinding { Trigger = new(MidiTrigger.Kinds.Control, 0, 7), Action = "next" }]);
        var slide = pads.Handle(MidiMessage.FromShort(0x03_14_90)!);
        Assert.Equal(("slide", 3), (slide?.Name, slide?.Number));
        Assert.Equal("next", pads.Handle(MidiMessage.FromShort(0x7F_07_B0)!)?.Name);
        Assert.Null(pads.Handle(MidiMessage.FromShort(0x40_15_90)!));   // no binding
    }

    // J37: the PIN's shape, a sign-in with it and the token it grants, kept phones read back, URL actions.
    [Fact]
    public void RemoteAccessFollowsItsRules()
    {
        Assert.True(RemoteAccess.IsValidPin("123456"));
        Assert.False(RemoteAccess.IsValidPin("12345"));
        Assert.False(RemoteAccess.IsValidPin("12a456"));

        using var access = new RemoteAccess("123456", []);
        Assert.Equal(RemoteAccess.Outcome.WrongPin, access.Login("654321", "192.168.0.9").outcome);
        var (outcome, token, _) = access.Login("123456", "192.168.0.9");
        Assert.Equal(RemoteAccess.Outcome.Granted, outcome);
        Assert.True(access.IsValid(token!));
        Assert.False(access.IsValid("not-a-token"));

        var hash = new string('a', 64);
        Assert.Equal(new RemoteAccess.KeptPhone(hash, DateTimeOffset.FromUnixTimeSeconds(1_700_000_000)),
            RemoteAccess.Parse($"sha256:{hash}:1700000000"));
        Assert.Null(RemoteAccess.Parse("sha256:short:1700000000"));
        Assert.Equal("iPhone (브라우저)", RemoteAccess.DeviceName("Mozilla/5.0 (iPhone; CPU iPhone OS 17_0)", " "));

        Assert.Equal("next", ControlAction.Parse("next")?.Name);
        Assert.Equal(4, ControlAction.Parse("macro/4")?.Number);
        Assert.Null(ControlAction.Parse("format/c"));
    }

    // J37: a server the engine cannot open says why, so ApplyControl can leave the remote off.
    [Fact]
    public void ControlServerThatCannotStartSaysWhy()
    {
        var refused = Assert.Throws<EngineException>(() => new ControlServer(IPAddress.Loopback, 0, null, null, null));
        Assert.False(string.IsNullOrWhiteSpace(refused.Message));
    }

    // J38: the web editor adds into a list by name (made when missing), a row moves, rows are
    // taken out and put back where they were (OnRestoreRows), and the file keeps it all.
    [Fact]
    public void PlaylistAddMoveRemoveAndUndo()
    {
        var file = Path.Combine(folder, "service-playlists.json");
        using (var store = new PlaylistStore(file, folder))
        {
            var service = store.Create("주일 예배", true);
            var first = store.Add("주일 예배", Path.Combine(folder, "첫 곡.fenneza"))!;
            var second = store.Add("주일 예배", Path.Combine(folder, "둘째 곡.fenneza"))!;
            Assert.Equal("첫 곡", first.Title);
            Assert.NotNull(store.Add("노트", Path.Combine(folder, "메모.fenneza")));
            Assert.Equal(service.Id, store.SelectedId);   // the editor's list does not take the selection

            Assert.True(store.Move(service.Id, second.Id, 0));
            Assert.Equal([second.Id, first.Id], store.Selected!.Items.Select(i => i.Id));

            var taken = store.Selected.Items.Select((item, at) => (item, at)).ToList();
            foreach (var (item, _) in taken) store.Remove(service.Id, item.Id);
            Assert.Empty(store.Selected!.Items);
            foreach (var (item, at) in taken) store.Insert(service.Id, [item], at);
            Assert.Equal([second.Id, first.Id], store.Selected!.Items.Select(i => i.Id));
        }
        using var again = new PlaylistStore(file, folder);
        Assert.Equal(["주일 예배", "노트"], again.Playlists.Select(p => p.Name));
        Assert.Equal(["둘째 곡", "첫 곡"], again.Playlists[0].Items.Select(i => i.Title));
    }
}
