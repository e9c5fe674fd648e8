/*
 * Turns a list of dropped or chosen files into songs in the library and reports each file's
 * outcome in the status bar. Song files and presentations are imported as soon as they are met.
 * Decks, lyric documents and old Word files are set aside and handled after the loop, with old
 * Word text read asynchronously. Each outcome goes into one list of messages. When decks are
 * present, the deck import takes over the refresh and the report. Otherwise the library is reread
 * and the last song made may be opened.
 */
using System.Windows;
using Fenneza.Diagnostics;
using Fenneza.Engine;
using Fenneza.Library;
using Fenneza.Media;

namespace Fenneza;

public partial class MainWindow
{
    /// <summary>
    /// 받은 파일을 곡 보관함으로 — 곡 파일은 그대로(든 영상은 풀어서), ProPresenter는 바꿔서, 가사 문서는 파일마다 곡으로,
    /// 옛 워드 문서는 워드로 읽어서, 파워포인트·PDF는 장마다 그림으로.
    /// </summary>
    private async void ImportFiles(IReadOnlyList<string> files)
    {
        if (library == null) { return; }
        var said = new List<string>();
        var decks = new List<string>();
        var documents = new List<string>();
        var oldWord = new List<string>();
        // The path of the song open on the desk, or empty when none, handed to the embedded import
        // together with OnAir.
        var open = live?.Song?.Path ?? "";
        // Only the last song created survives, because each success overwrites this.
        string? made = null;
        foreach (var file in files)
        {
            var title = Path.GetFileNameWithoutExtension(file);
            try
            {
                if (file.EndsWith(".fenneza", StringComparison.OrdinalIgnoreCase))
                {
                    // When the embedded import yields nothing, the file is copied into the song
                    // folder as it is.
                    made = TakeInEmbedded(file, OnAir, open) ?? CopySong(file);
                    said.Add(title + ": 가져왔습니다");
                }
                else if (SongLibrary.IsPresentation(file))
                {
                    made = library.ImportPresentation(file);
                    said.Add(title + ": 가져왔습니다");
                }
                else if (DeckImport.IsDeck(file)) { decks.Add(file); }
                else if (LyricDocuments.CanRead(file)) { documents.Add(file); }
                else if (WordText.IsOldWord(file) && WordText.Installed) { oldWord.Add(file); }
                else { said.Add(title + ": " + LyricDocuments.WhyNot(file)); }
            }
            catch (Exception ex) when (ex is EngineException or IOException or UnauthorizedAccessException)
            {
                // Only engine, IO and access errors are caught here, so one bad file is reported
                // and the loop goes on with the rest.
                said.Add(title + ": 가져오지 못함 — " + ex.Message);
                AppLog.Error("import", ex);
            }
        }

        var texts = ReadDocuments(documents).Select(d => (File: d.Item1, Text: d.Item2.Item1, Error: d.Item2.Item2)).ToList();
        if (oldWord.Count > 0)
        {
            Status.Text = "워드 문서 읽는 중…";
            texts.AddRange(await WordText.Read(oldWord));
        }
        foreach (var (file, text, error) in texts)
        {
            var title = Path.GetFileNameWithoutExtension(file);
            // Blank text creates no song: the reader's error is shown, or a no-lyrics message when
            // the reader gave none.
            if (string.IsNullOrWhiteSpace(text)) { said.Add(title + ": " + (error ?? "가사가 없습니다")); continue; }
            try
            {
                made = library.NewSong(new NewSongRequest(title, text));
                said.Add(title + ": 가져왔습니다");
            }
            catch (EngineException ex) { said.Add(title + ": 가져오지 못함 — " + ex.Message); }
        }
        AppLog.Note("import", $"파일 {files.Count}개 · 덱 {decks.Count}개");

        // 덱은 변환이 오래 걸린다 — 보관함 새로 읽기와 알림은 그쪽에서 끝에 한다.
        if (decks.Count > 0) { ImportDecks(decks, said); return; }
        library.Refresh();
        ShowSongs();
        Status.Text = string.Join(" · ", said);
        // The new song is opened only while nothing has been sent to air, and only if it is not
        // already the open song.
        if (made != null && live is { AnythingSent: false } && live.Song?.Path != made) { Open(made); }
    }

    /// <summary>곡 파일을 곡 폴더로 — 이미 그 안에 있으면 그대로, 같은 이름이 있으면 번호를 붙여.</summary>
    private static string CopySong(string file)
    {
        // Compares the file's folder with the song folder case-insensitively, with trailing
        // separators trimmed, so a file already there is kept in place and not duplicated.
        if (string.Equals(Path.GetDirectoryName(Path.GetFullPath(file)), Path.GetFullPath(AppPaths.Songs).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase)) { return file; }
        Directory.CreateDirectory(AppPaths.Songs);
        // FreeName picks a name in the song folder that does not clash with an existing file.
        var to = MediaStore.FreeName(file, AppPaths.Songs);
        File.Copy(file, to);
        return to;
    }
}
