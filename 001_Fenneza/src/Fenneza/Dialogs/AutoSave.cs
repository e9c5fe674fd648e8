using System.Windows;
using Fenneza.Playlists;

namespace Fenneza;

/// <summary>The playlist store writes each change as it is made; after one, the view is drawn
/// again and a write that failed is said.</summary>
static class AutoSave
{
    public static void Note(Window owner, PlaylistStore store, Action refresh, Action<string> say)
    {
        refresh();
        if (store.Problem is { } problem) say("플레이리스트를 저장하지 못했습니다 — " + problem);
    }
}
