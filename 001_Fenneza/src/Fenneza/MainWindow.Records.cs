using System.Windows;
using Fenneza.Captions;
using Fenneza.Playlists;
using Fenneza.Remote;

namespace Fenneza;

public partial class MainWindow : Window, IRemoteHost
{
    /// <summary>재생목록 머리표 — 펼쳐졌는지에 따라 꺾쇠가 바뀐다.</summary>
    public sealed partial record PlaylistHead(Playlist Playlist, bool IsChosen)
    {
        public string Name => Playlist.Name;
        /// <summary>
        /// The glyph depends only on IsChosen, so a chosen head and an unchosen one always show
        /// different chevrons.
        /// </summary>
        public string Chevron => IsChosen ? "\uE70D" : "\uE76C";
    }

    /// <summary>출력 후보 — 화면 하나, 창, 또는 지금은 없는 화면.</summary>
    private sealed record OutputChoice(string Label, DisplayInfo? Display, bool Window, bool Missing = false);

    /// <summary>점검용 통역사 — 받은 글 앞에 EN:을 붙여 그대로 돌려준다.</summary>
    private sealed class EchoTranslator : ISermonTranslator
    {
        /// <summary>
        /// Ignores the language and the cancel token, and always returns an already completed task
        /// whose text is never null, even when the input is.
        /// </summary>
        public Task<string?> Translate(
            string korean,
            TranslationLanguage language,
            CancellationToken cancel) => Task.FromResult<string?>($"EN:{korean}");
    }
}
