/*
 * Runs the core library's jobs through the same public calls the app makes. It covers songs, lyric
 * imports, slide edits with undo, renames, duplicates, Bible passages, usage counts, fonts,
 * templates, PowerPoint decks and Cuebook services. Each test gets its own temporary folder, which
 * the constructor creates and Dispose deletes, so no file written by one test reaches another.
 * Many tests write through one SongLibrary, dispose it and open a second on the same folder, which
 * proves the state was read back from disk. The expected values are traced by hand from the
 * inputs, so a change in splitting, ordering or naming fails an equality check.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Fenneza.Captions;
using Fenneza.Cuebook;
using Fenneza.Engine;
using Fenneza.Fonts;
using Fenneza.Library;
using Fenneza.Playlists;
using Fenneza.Text;

namespace Fenneza.Core.Tests;

/// <summary>The rules the core holds for the library's jobs, as the app calls them.</summary>
public sealed class LibraryTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets a fresh folder with a
    /// random suffix, and parallel tests never share files.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("fenneza-library-").FullName;

    /// <summary>
    /// The delete is recursive, so song files, backups, font folders and JSON stores written under
    /// the folder all go with it.
    /// </summary>
    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Songs go in the "곡" subfolder. The third argument is the list of font folders, left empty
    /// here; the template tests pass their fonts folder in that place. The fourth is where
    /// templates are kept.
    /// </summary>
    private SongLibrary Library() => new(new LibrarySettings(Path.Combine(folder, "곡"), folder, [], folder));

    // J9, J7: a new song's stanzas are its slides, kept in its file, so the library opened again lists it
    // and finds it by a word of its lyrics; a song without a title is refused.
    [Fact]
    public void NewSongIsListedWithItsSlidesAfterTheLibraryIsReopened()
    {
        // Declared outside the using block so the path outlives the first library and can be
        // checked against the reopened one.
        string path;
        using (var library = Library())
        {
            // The lyrics hold a blank line and then a line of one space before the last stanza.
            // Two slides come back, so the space-only line counts as part of the stanza break and
            // not as a slide.
            path = library.NewSong(new NewSongRequest("주 하나님 지으신 모든 세계", "주 하나님 지으신 모든 세계\n내 마음 속에 그리어 볼 때\n\n \n하늘의 별 울려 퍼지는 뇌성", "찬송"));
            library.NewSong(new NewSongRequest("내 주를 가까이", "내 주를 가까이 하게 함은"));
            // A title of only whitespace is refused with EngineException, and nothing is saved:
            // the reopened library counts two songs.
            Assert.Throws<EngineException>(() => library.NewSong(new NewSongRequest(" ", "가사만")));
        }

        using var again = Library();
        // "뇌성" appears only in the second stanza, not in the title, so this single match shows
        // that the search reads lyrics too.
        var found = Assert.Single(again.Songs("뇌성").Songs);
        Assert.Equal((path, "찬송", 2), (found.Path, found.Category, found.Slides));
        Assert.Equal(["주 하나님 지으신 모든 세계\n내 마음 속에 그리어 볼 때", "하늘의 별 울려 퍼지는 뇌성"], again.Song(path).Slides.Select(s => s.Text));
        Assert.Equal(2, again.Status().Songs);
        // The second song was made without a category and adds none, so only one category is
        // listed.
        Assert.Equal(["찬송"], again.Songs().Categories);
    }

    // J10: a lyric .txt comes in as the app's import takes it: its text read, a song of the file's name.
    [Fact]
    public void LyricTextFileImportsAsASong()
    {
        var file = Path.Combine(folder, "은혜.txt");
        // The file starts with a byte order mark, uses CRLF line ends and ends with a trailing
        // CRLF. The slides below show the mark and the CRs stripped and no empty slide made from
        // the tail.
        File.WriteAllText(file, "\uFEFF1절\r\n나 같은 죄인 살리신\r\n\r\n후렴\r\n", Encoding.UTF8);
        using var library = Library();

        Assert.True(LyricDocuments.CanRead(file));
        var (text, error) = LyricDocuments.Read(file);
        // The title is the file name without its extension. The null-forgiving text is safe only
        // because the error is asserted null below.
        var path = library.NewSong(new NewSongRequest(Path.GetFileNameWithoutExtension(file), text!));

        Assert.Null(error);
        Assert.Equal(["1절\n나 같은 죄인 살리신", "후렴"], library.Song(path).Slides.Select(s => s.Text));
        Assert.Equal("은혜", Assert.Single(library.Songs().Songs).Title);
    }

    // J11, J8: the whole text set again is split again; moves and text changes undo and redo in turn.
    [Fact]
    public void SongTextResplitsAndUndoBringsTheOldSlidesBack()
    {
        using var library = Library();
        var path = library.NewSong(new NewSongRequest("곡", "가\n\n나"));
        // A local function that re-reads the song on each call, so every assertion sees the
        // library's current state.
        string[] Texts() => [.. library.Song(path).Slides.Select(s => s.Text)];

        var shown = library.SongText(path);
        Assert.Equal("가\n\n나", shown);
        // SetSongText is given both the text last shown and the new text. It returns true here
        // because the text changed, and the new text splits into three slides.
        Assert.True(library.SetSongText(path, shown, "다\n\n라\n\n마"));
        // Moves the slide at index 2 to group 0, position 0: ["다","라","마"] becomes ["마","다","라"].
        Assert.True(library.MoveSlides(path, [2], 0, 0));
        Assert.Equal(["마", "다", "라"], Texts());
        // Deleting all three would leave no slide, so the call returns false. It adds no history
        // entry either: after one undo, the counts below are exactly 1 and 1.
        Assert.False(library.DeleteSlides(path, [0, 1, 2]));   // a song keeps one slide

        // The first undo takes back the move, the most recent change.
        Assert.True(library.Undo(path).Changed);
        Assert.Equal(["다", "라", "마"], Texts());
        // One undo is left (the text change) and one redo is waiting (the move).
        Assert.Equal((1, 1), (library.History(path).Undo, library.History(path).Redo));
        library.Undo(path);
        Assert.Equal(["가", "나"], Texts());
        // Redo re-applies only the text change, because the move is still one step further on, so
        // the slides come back in text order.
        library.Redo(path);
        Assert.Equal(["다", "라", "마"], Texts());
    }

    // J22: a renamed song takes the new name's file, and its category, both kept for the next opening.
    [Fact]
    public void RenamedAndFiledSongIsKeptSo()
    {
        using (var library = Library())
        {
            var path = library.NewSong(new NewSongRequest("옛 이름", "가"));
            // Rename returns the new path: the new title plus the .fenneza extension, in the songs
            // folder. The old file is gone.
            var renamed = library.Rename(path, "새 이름");
            Assert.Equal(Path.Combine(folder, "곡", "새 이름.fenneza"), renamed);
            Assert.False(File.Exists(path));
            // SetCategory takes many paths. It returns how many were filed, and the names, without
            // folder or extension, of those it could not file, here a path with no file.
            var (filed, failed) = library.SetCategory([renamed, Path.Combine(folder, "없는.fenneza")], "절기");
            Assert.Equal((1, "없는"), (filed, Assert.Single(failed)));
        }

        // A fresh library on the same folder must report the new title and category, so both were
        // written to the song's file.
        using var again = Library();
        var song = Assert.Single(again.Songs().Songs);
        Assert.Equal(("새 이름", "절기"), (song.Title, song.Category));
    }

    // J16: songs whose titles differ only in spaces and case are one group, until the user says they differ.
    [Fact]
    public void DuplicatesAreSongsOfOneTitle()
    {
        using var library = Library();
        var first = library.NewSong(new NewSongRequest("Amazing Grace", "가"));
        // Differs from the first title only in case and a doubled space, which is enough to put
        // both in one group.
        var second = library.NewSong(new NewSongRequest("amazing  grace", "나"));
        library.NewSong(new NewSongRequest("다른 곡", "다"));

        var group = Assert.Single(library.Duplicates());

        // The paths are sorted before comparing, because nothing here fixes their order inside the
        // group.
        Assert.Equal([first, second], group.Paths.Order(StringComparer.Ordinal));
        // The group's own pairs, passed as pairs to ignore, empty the result: marking them as
        // different removes the group.
        Assert.Empty(library.Duplicates(group.Pairs()));
    }

    // J19, J41: a passage looked up by abbreviation or as spoken, a word searched, a passage made a song
    // of one slide a verse; a heard reference is named by its label; a file not of the form is refused.
    [Fact]
    public void BibleLooksUpSearchesAndMakesASongOfAPassage()
    {
        var file = Path.Combine(folder, "bible.json");
        // A two-book Bible. Chapter 3 of the second book has four verses, and both books open with
        // a verse containing "태초에", which the search below relies on.
        File.WriteAllText(file, """
            {"attribution":"시험 번역","books":[
             {"name":"창세기","abbreviation":"창","chapters":[["태초에 하나님이 천지를 창조하시니라"]]},
             {"name":"요한복음","abbreviation":"요","chapters":[["태초에 말씀이 계시니라"],["가나의 혼인 잔치"],
              ["니고데모가 밤에 왔다","하나님이 세상을 이처럼 사랑하사","아들을 보내신 것은","믿는 자는 심판을 받지 아니하고"]]}]}
            """);
        // "books" is a number instead of an array, so opening this file throws at the end of the
        // test.
        File.WriteAllText(Path.Combine(folder, "broken.json"), "{\"books\":3}");
        using var library = Library();
        using var bible = new BibleText(file);

        // Abbreviated reference: the label uses the book's full name, Book is the zero-based index
        // of the second book, and there is one slide per verse, so two.
        var passage = bible.Lookup("요 3:2-3");
        Assert.Equal(("요한복음 3:2-3", 1, 2), (passage.Label, passage.Book, passage.Slides));
        Assert.Equal(["하나님이 세상을 이처럼 사랑하사", "아들을 보내신 것은"], passage.Verses.Select(v => v.Text));
        // Context holds the whole chapter, all four verses, not just the two asked for.
        Assert.Equal(4, passage.Context.Count);
        // The spoken form with "장" and "절" resolves to the same kind of passage, here verse 3
        // alone.
        Assert.Equal([3], bible.Lookup("요한복음 3장 3절").Verses.Select(v => v.Number));
        var search = bible.Search("태초에");
        // Genesis 1:1 and John 1:1 both match. The Genesis verse comes first, and its short form
        // uses the book's abbreviation.
        Assert.Equal((2, "창 1:1"), (search.Total, search.Verses[0].Short));

        // MakeSong saves the passage as a library song and returns its path. Verses 2 to 4 give
        // three slides, titled by the passage label and filed under "성경".
        var song = library.Song(bible.MakeSong(library, "요 3:2-4", showsReference: false));
        Assert.Equal(("요한복음 3:2-4", "성경", 3), (song.Title, song.Category, song.Slides.Count));
        Assert.Equal("믿는 자는 심판을 받지 아니하고", song.Slides[2].Text);
        Assert.Throws<EngineException>(() => new BibleText(Path.Combine(folder, "broken.json")));
    }

    [Fact]
    public void UsageCountsASongOnceADayAndByPeriod()
    {
        var file = Path.Combine(folder, "song-usage.json");
        // Noon today, local time. Two hours later is still the same day, so the third record below
        // counts as a repeat.
        var noon = new DateTimeOffset(DateTime.Today.AddHours(12));
        using (var usage = new SongUsage(file))
        {
            // Forty days back is a different day, so it records. So does today's noon, which also
            // carries a CCLI number and a label.
            Assert.True(usage.Record("a.fenneza", "가", null, null, noon.AddDays(-40)));
            Assert.True(usage.Record("a.fenneza", "가", "123", "주일", noon));
            // The same song on the same day is refused and returns false.
            Assert.False(usage.Record("a.fenneza", "가", null, null, noon.AddHours(2)));
            // A CCLI value of only a space is kept as none, as the null assertion below shows.
            Assert.True(usage.Record("b.fenneza", "나", " ", null, noon));
        }

        using var again = new SongUsage(file);
        // A null start date counts over all time: song a has two days of use and b has one.
        var all = again.Counts(null);
        Assert.Equal(["a.fenneza", "b.fenneza"], all.Select(c => c.Path));
        // The CCLI number from the noon record survives the later record that passed null.
        Assert.Equal((2, "123"), (all[0].Times, all[0].Ccli));
        Assert.Null(all[1].Ccli);
        // Counting from thirty days back drops the forty-day-old record, leaving one use each.
        Assert.All(again.Counts(noon.AddDays(-30)), c => Assert.Equal(1, c.Times));
        // Two distinct days hold use: forty days ago and today.
        Assert.Equal(2, again.Days(null).Count);
    }

    [Fact]
    public void EventProgramBecomesASongAndPhotosComeInNaturalOrder()
    {
        // Items splits on CR and LF, trims each line and drops blank ones, so two items remain
        // from the four raw lines.
        var song = EventProgram.Song("결혼식", EventProgram.Items("개식 선언\r\n\n  혼인 서약  \n"));
        Assert.Equal("식순 — 결혼식", song.Title);
        // The lyrics open with a bracketed part line and the event name, and then give each item
        // its own stanza. CRs are stripped so the check holds whichever line end the lyrics use.
        Assert.Equal("[식순]\n결혼식\n\n개식 선언\n\n혼인 서약", song.Lyrics.Replace("\r", ""));
        Assert.Equal(("행사", 4), (song.Category, song.Lines));

        foreach (var name in new[] { "사진10.jpg", "사진2.JPG", "메모.txt", "사진1.png" })
            File.WriteAllText(Path.Combine(folder, name), "");
        // Natural order puts 1, 2, 10 in numeric order, the upper-case .JPG still counts as a
        // picture, and the .txt file is left out.
        Assert.Equal(["사진1.png", "사진2.JPG", "사진10.jpg"], EventProgram.Photos(folder).Select(Path.GetFileName));
    }

    [Fact]
    public void LyricDocumentsTakeWordTextAndExplainWhatTheyCannotRead()
    {
        Assert.Equal("1절\n가\n나\n\n다", LyricDocuments.FromWord("1절\r\u0007가\u000B나\u000C\r다\u0001"));
        // The extension check ignores case.
        Assert.True(LyricDocuments.CanRead("가사.DOCX"));
        Assert.False(LyricDocuments.CanRead("가사.hwp"));
        // A Hangul word-processor file is refused with a reason that names the format. An unknown
        // extension gets the generic message on the next line.
        Assert.Contains("한글", LyricDocuments.WhyNot("가사.hwp"));
        Assert.Equal("읽을 수 없는 형식", LyricDocuments.WhyNot("가사.xyz"));
    }

    [Fact]
    public void ResizeBacksUpEachChangedSongOnceAndSkipsTheOneOnAir()
    {
        var songs = Path.Combine(folder, "곡");
        // The songs folder is created first because LibraryResize.All is handed the folder itself,
        // not just the library.
        Directory.CreateDirectory(songs);
        using var library = new SongLibrary(new LibrarySettings(songs, folder, [], folder));
        var paths = new[] { "하나", "둘" }.Select(t => library.NewSong(new NewSongRequest(t, t))).ToList();
        // Overwriting each file with a marker means the backup's content shows which write it was
        // copied from.
        foreach (var path in paths) File.WriteAllText(path, "원본");
        var backup = Path.Combine(folder, "백업");

        // Resizes every song to 1280×720, with a predicate that marks the second song as on air.
        var result = LibraryResize.All(library, songs, 1280, 720, backup, onAir: p => p == paths[1]);

        Assert.True(File.Exists(Path.Combine(backup, Path.GetFileName(paths[0]))));
        Assert.False(File.Exists(Path.Combine(backup, Path.GetFileName(paths[1]))));
        // The failure names the skipped song by title, with its reason in parentheses.
        Assert.Contains("둘(송출 중이라 건너뜀)", result.Failed);
        File.WriteAllText(paths[0], "바뀜");
        // The second run changes the first file again, but its backup still holds "원본": an
        // existing backup is not overwritten, so each song is backed up once.
        LibraryResize.All(library, songs, 1280, 720, backup);
        Assert.Equal("원본", File.ReadAllText(Path.Combine(backup, Path.GetFileName(paths[0]))));

        // A library already at the size asked for is left as it is, with no backup.
        var same = LibraryResize.All(library, songs, 1280, 720, Path.Combine(folder, "같은 크기"));
        // Both songs are already 1280×720, so none is changed and both are skipped, and the backup
        // folder is never created.
        Assert.Equal((0, 2), (same.Changed, same.Skipped));
        Assert.False(Directory.Exists(Path.Combine(folder, "같은 크기")));
    }

    [Fact]
    public void DuplicatesAreIgnoredByOrderedPathPairs()
    {
        var group = new DuplicateGroup(["c", "a", "b"], "가사가 같음");
        // From ["c","a","b"], pairs are taken in input order (c-a, c-b, a-b), and each pair is
        // written with its two paths in ordinal order: "a|c", "b|c", "a|b".
        Assert.Equal(["a|c", "b|c", "a|b"], group.Pairs());
    }

    [Fact]
    public void SearchAndNaturalOrder()
    {
        // A query of only whitespace matches nothing, and still returns one result per candidate.
        Assert.Equal([false, false], TextSearch.Matches("  ", ["주님", "은혜"]));
        // J2: the feature finder's line of title, place and key words matches on every word typed, case aside.
        Assert.Equal([true, false], TextSearch.Matches("성경 BIBLE", ["성경 라이브러리 + bible 구절", "새 곡 라이브러리 + 성경"]));
        // No candidates gives an empty result, not an error.
        Assert.Empty(TextSearch.Matches("주님", []));
        // Digit runs compare as numbers, so 2 sorts before 10, leading zeros don't count, and
        // letter case is ignored.
        Assert.True(NaturalOrder.Instance.Compare("Liebe2", "Liebe10") < 0);
        Assert.Equal(0, NaturalOrder.Instance.Compare("곡 0001", "곡 1"));
        Assert.Equal(0, NaturalOrder.Instance.Compare("ABC", "abc"));
    }

    [Fact]
    public void LyricsAreToldFromCodeAndNumbers()
    {
        // Two lines of verse with CRLF ends pass. Markup, a line of dates and amounts, and one
        // unbroken 161-character run do not.
        Assert.True(LyricsGuess.LooksLikeLyrics("주 하나님 지으신 모든 세계\r\n내 마음 속에 그리어 볼 때"));
        Assert.False(LyricsGuess.LooksLikeLyrics("<html><body>가사</body></html>"));
        Assert.False(LyricsGuess.LooksLikeLyrics("2024-10-11 12:30 / 3,000원"));
        Assert.False(LyricsGuess.LooksLikeLyrics(new string('가', 161)));
    }

    [Fact]
    public void GroupKindsAddRenameRemoveAndKeepThem()
    {
        var file = Path.Combine(folder, "group-presets.json");
        using (var kinds = new GroupKinds(file))
        {
            // A file that does not exist yet starts from the standard set.
            Assert.True(kinds.IsStandard);
            var added = kinds.AddNew();
            Assert.Equal("새 그룹", added.Name);
            // A new kind is named "새 그룹" and takes the second palette colour.
            Assert.Equal(GroupKinds.Palette[1].Color, added.Color);   // blue is Verse 1's
            // Rename reports a clash as a message and success as null. The clash check trims the
            // name and ignores case, so " verse 1 " collides with "Verse 1".
            Assert.Equal("같은 이름의 그룹 종류가 이미 있습니다", kinds.Rename(kinds.Kinds.Count - 1, " verse 1 "));
            Assert.Null(kinds.Rename(kinds.Kinds.Count - 1, "간주"));
        }
        using (var again = new GroupKinds(file))
        {
            // The rename was written to the file: a new GroupKinds on it reads "간주" back as the
            // last kind.
            Assert.Equal("간주", again.Kinds[^1].Name);
            while (again.Kinds.Count > 1) Assert.Null(again.Remove(0));
            Assert.NotNull(again.Remove(0));
        }
    }

    /// <summary>
    /// The items are listed out of position order (2, 0, 1). Item 2's song is not in the library,
    /// item 0's title has a doubled space, and item 1 is a header with no song.
    /// </summary>
    private const string Bundle = "{\"church\":{\"id\":\"c\",\"name\":\"시험 교회\"},\"services\":[{\"id\":\"s-1\",\"name\":\"주일 예배\"," +
        "\"startsAt\":\"2026-10-11T02:00:00Z\",\"updatedAt\":1,\"items\":[" +
        "{\"position\":2,\"kind\":\"song\",\"title\":\"\",\"song\":{\"id\":\"x\",\"title\":\"없는 곡\"}}," +
        "{\"position\":0,\"kind\":\"song\",\"title\":\"\",\"song\":{\"id\":\"y\",\"title\":\"주 하나님  지으신\"}}," +
        "{\"position\":1,\"kind\":\"header\",\"title\":\"말씀\"}]}]}";

    [Fact]
    public void CuebookServiceBecomesAPlaylistOfLibrarySongs()
    {
        // Decode parses the bundle text without any network, giving the single service.
        var service = Assert.Single(CuebookClient.Decode(Bundle).Services);
        var songs = Path.Combine(folder, "곡");
        // The library is described by title–path pairs. The one title has a single space, so
        // matching must look past the doubled space in the service.
        var result = CuebookImport.Make(service, [("주 하나님 지으신", Path.Combine(songs, "a.fenneza"))], songs);

        // The expected name is built from the service's own start time in local time, so the check
        // holds in any time zone.
        Assert.Equal($"{service.StartsAt.ToLocalTime().Month}월 {service.StartsAt.ToLocalTime().Day}일 주일 예배", result.Name);
        // Items follow position order and the header is left out. The missing song still gets an
        // item, at a path made from its title in the songs folder.
        Assert.Equal([Path.Combine(songs, "a.fenneza"), Path.Combine(songs, "없는 곡.fenneza")], result.Items.Select(i => i.Path));
        Assert.Equal(["없는 곡"], result.Missing);
        // A bundle with no services key is refused with CuebookException.
        Assert.Throws<CuebookException>(() => CuebookClient.Decode("{\"church\":{\"id\":\"c\",\"name\":\"n\"}}"));
    }

    [Fact]
    public async Task CuebookFetchesWithTheCodeAndSaysWhenRefused()
    {
        // https is allowed to any host. Plain http is allowed to a private-network address but not
        // to a public name.
        Assert.True(CuebookClient.IsAllowed(new Uri("https://book.example/")));
        Assert.True(CuebookClient.IsAllowed(new Uri("http://192.168.0.10:8080/")));
        Assert.False(CuebookClient.IsAllowed(new Uri("http://book.example/")));

        // Binding port 0 makes the system pick a free port. The port is read and released so
        // HttpListener can take it.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);   // a port free on this machine
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The server answers exactly two requests, matching the two Fetch calls. Only the right
        // bearer code on /api/services gets 200 and the bundle; anything else gets 401.
        var answering = Task.Run(async () =>
        {
            foreach (var _ in new[] { 1, 2 })
            {
                var context = await listener.GetContextAsync();
                var good = context.Request.Headers["Authorization"] == "Bearer code-1" && context.Request.Url!.AbsolutePath == "/api/services";
                context.Response.StatusCode = good ? 200 : 401;
                if (good) await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(Bundle));
                context.Response.Close();
            }
        });
        using var http = new HttpClient();

        // The base address has no trailing slash here and one in the next call; both reach
        // /api/services.
        var feed = await CuebookClient.Fetch(http, $"http://127.0.0.1:{port}", "code-1");
        Assert.Equal("시험 교회", feed.Church.Name);
        // The 401 from a wrong code becomes a CuebookException whose message mentions the
        // connection code.
        var refused = await Assert.ThrowsAsync<CuebookException>(() => CuebookClient.Fetch(http, $"http://127.0.0.1:{port}/", "wrong"));
        Assert.Contains("연결 코드", refused.Message);
        // Awaiting the server task makes sure both requests were served, and surfaces any
        // exception it threw.
        await answering;
    }

    [Fact]
    public void DeckSlidesBecomeTextAndPictureElements()
    {
        var pptx = Path.Combine(folder, "덱.pptx");
        // Builds the smallest PowerPoint package the reader needs: presentation, relationships,
        // one slide with its relationships, and two media entries.
        using (var zip = ZipFile.Open(pptx, ZipArchiveMode.Create))
        {
            void Add(string name, string text) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(text); }
            const string p = "xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"";
            const string rels = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">";
            // The slide size is 12192000×6858000 EMU, 960×540 points. The deck has one slide.
            Add("ppt/presentation.xml", $"<p:presentation {p}><p:sldIdLst><p:sldId id=\"256\" r:id=\"rId7\"/></p:sldIdLst><p:sldSz cx=\"12192000\" cy=\"6858000\"/></p:presentation>");
            Add("ppt/_rels/presentation.xml.rels", rels + "<Relationship Id=\"rId7\" Type=\"slide\" Target=\"slides/slide1.xml\"/></Relationships>");
            // The slide has a solid background, a text box of two runs split by a line break (the
            // first 40 pt, red and centred), a picture, and a second picture that links a video.
            Add("ppt/slides/slide1.xml", $"<p:sld {p}><p:cSld><p:bg><p:bgPr><a:solidFill><a:srgbClr val=\"102030\"/></a:solidFill></p:bgPr></p:bg><p:spTree>" +
                "<p:sp><p:spPr><a:xfrm><a:off x=\"1219200\" y=\"685800\"/><a:ext cx=\"6096000\" cy=\"1371600\"/></a:xfrm></p:spPr>" +
                "<p:txBody><a:p><a:pPr algn=\"ctr\"/><a:r><a:rPr sz=\"4000\"><a:solidFill><a:srgbClr val=\"FF0000\"/></a:solidFill><a:ea typeface=\"맑은 고딕\"/></a:rPr><a:t>주님의</a:t></a:r><a:br/><a:r><a:t>은혜</a:t></a:r></a:p></p:txBody></p:sp>" +
                "<p:pic><p:blipFill><a:blip r:embed=\"rId2\"/></p:blipFill><p:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"6096000\" cy=\"6858000\"/></a:xfrm></p:spPr></p:pic>" +
                "<p:pic><p:nvPicPr><p:nvPr><a:videoFile r:link=\"rId3\"/></p:nvPr></p:nvPicPr><p:blipFill><a:blip r:embed=\"rId2\"/></p:blipFill><p:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"6096000\" cy=\"3429000\"/></a:xfrm></p:spPr></p:pic>" +
                "</p:spTree></p:cSld></p:sld>");
            Add("ppt/slides/_rels/slide1.xml.rels", rels + "<Relationship Id=\"rId2\" Type=\"image\" Target=\"../media/image1.png\"/><Relationship Id=\"rId3\" Type=\"video\" Target=\"../media/media1.mp4\"/></Relationships>");
            Add("ppt/media/image1.png", "그림");
            Add("ppt/media/media1.mp4", "영상");
        }
        var pictures = Path.Combine(folder, "장");

        // Asks for two slides at a width of 1920, with pictures copied into "장" and each typeface
        // name passed through the given mapper. The scale is 1920 / 12192000 per EMU, so 1219200
        // EMU becomes x 192.
        var slides = PowerPointObjects.Slides(pptx, 2, pictures, face => face + " Bold", 1920);

        // The deck has only one slide, so the second entry is null.
        Assert.Null(slides[1]);
        var page = slides[0]!;
        Assert.Equal(new PowerPointObjects.Colour(0x10, 0x20, 0x30), page.BackgroundColor);
        var elements = page.Elements.AsArray().Select(e => e!.AsObject()).ToList();
        // The video's picture also comes through as an image element, so there are three elements.
        Assert.Equal(["text", "image", "image"], elements.Select(e => (string)e["kind"]!));
        var text = elements[0];
        Assert.Equal("주님의\n은혜", (string)text["text"]!);
        // "맑은 고딕" gets " Bold" from the mapper. 40 pt becomes 80 because 960 points map to 1920
        // pixels, a factor of 2. The "ctr" alignment becomes 1.
        Assert.Equal(("맑은 고딕 Bold", 80.0, 1), ((string)text["fontName"]!, (double)text["pointSize"]!, (int)text["alignment"]!));
        // 1219200, 685800, 6096000 and 1371600 EMU, scaled by 1920/12192000, give 192, 108, 960
        // and 216.
        Assert.Equal((192.0, 108.0, 960.0, 216.0), ((double)text["frame"]!["x"]!, (double)text["frame"]!["y"]!,
            (double)text["frame"]!["width"]!, (double)text["frame"]!["height"]!));
        // The FF red channel becomes 1.0.
        Assert.Equal(1.0, (double)text["color"]!["red"]!);
        // The picture's bytes were copied into the pictures folder, and its path points there.
        Assert.Equal("그림", File.ReadAllText((string)elements[1]["path"]!));

        // The video on the slide, for the deck's pages.
        var parts = PowerPointParts.Read(pptx)!;
        // Asking for two pages of a one-slide deck gives null, not a partial list.
        Assert.Null(parts.SlidesForPages(2));
        var video = Assert.Single(parts.SlidesForPages(1)![0].Videos);
        // Coverage is the video frame's share of the slide: (6096000/12192000) × (3429000/6858000)
        // = 0.5 × 0.5 = 0.25.
        Assert.Equal(("ppt/media/media1.mp4", 0.25), (video.Entry, video.Coverage));
        parts.Extract(video.Entry, Path.Combine(folder, "영상.mp4"));
        Assert.Equal("영상", File.ReadAllText(Path.Combine(folder, "영상.mp4")));
        // A file that does not exist gives null instead of throwing.
        Assert.Null(PowerPointParts.Read(Path.Combine(folder, "없는.pptx")));
    }

    [Fact]
    public void DraggedFramesSnapToTheMiddleAndKeepTheirProportions()
    {
        // The frame spans 855 to 1055, so its centre is 955, within 6 of the middle line at 960.
        // It moves 5 to x 860, and a guide is reported at 960. Its vertical centre, 60, is far
        // from 540, so y stays.
        var (snapped, guides) = SlideGeometry.Snap(new SlideFrame(855, 10, 200, 100), 1920, 1080, 6);
        Assert.Equal(new SlideFrame(860, 10, 200, 100), snapped);
        Assert.Equal([(true, 960.0)], guides);

        // The original is 200×100, a 2:1 ratio, dragged to 250×110. Keeping 2:1 gives a height of
        // 125, and y moves from 90 to 75 so the bottom edge stays at 200.
        var grown = SlideGeometry.Proportional(new SlideFrame(100, 100, 200, 100), new SlideFrame(50, 90, 250, 110), true, true, 10);
        Assert.Equal(new SlideFrame(50, 75, 250, 125), grown);
    }

    // J8: the slide menu's four steps for a picked run — over an empty group, none past the deck's ends.
    [Fact]
    public void PickedSlidesStepOverEmptyGroupsAndStopAtTheEnds()
    {
        SlideSteps.Target? At(int group, int at) => new SlideSteps.Target(group, at);
        SlideSteps.Target? none = null;
        // Three groups, the middle one empty. Flat slide indices 0–1 fall in group 0 and 2–4 in
        // group 2.
        int[] counts = [2, 0, 3];

        // Traced: the first two targets move toward the start, the last two toward the end. Slide
        // 1's step down skips the empty group and lands at group 2, position 0. The end target is
        // group 2, position 3, after its three slides.
        Assert.Equal((At(0, 0), At(0, 0), At(2, 0), At(2, 3)), SlideSteps.Targets(counts, [1]));
        // The run [0,1] already starts the deck, so both targets toward the start are none.
        Assert.Equal((none, none, At(2, 0), At(2, 3)), SlideSteps.Targets(counts, [0, 1]));
        // Given out of order, [4,3] is still the run at the end of group 2. Stepping up puts it at
        // group 2, position 0; both targets toward the end are none.
        Assert.Equal((At(0, 0), At(2, 0), none, none), SlideSteps.Targets(counts, [4, 3]));
        Assert.Equal((At(0, 0), none, none, At(2, 3)), SlideSteps.Targets(counts, [0, 4]));   // not one run: both ends offered
        // An index past the last slide gets no targets at all.
        Assert.Equal((none, none, none, none), SlideSteps.Targets(counts, [9]));
    }

    // J13: the template picker's choices — the default named after what it is, a removed template shown as the default.
    [Fact]
    public void TemplateChoicesNameTheDefaultAndFallBackToIt()
    {
        // The list starts with a default entry named after the template marked default, then "원본",
        // then each template in the order given.
        var choices = TemplateInfo.Choices([new("t1", "밝게"), new("t2", "어둡게", Default: true)]);

        Assert.Equal(["기본 (어둡게)", "원본", "밝게", "어둡게"], choices.Select(c => c.Name));
        // The id match ignores case: "T2" finds the fourth choice.
        Assert.Equal(3, TemplateInfo.ChoiceOf(choices, "T2"));
        // An id that no longer exists falls back to choice 0, the default.
        Assert.Equal(0, TemplateInfo.ChoiceOf(choices, "지운 템플릿"));
        // With no template marked default, the default entry is named after "원본".
        Assert.Equal(["기본 (원본)", "밝게"], TemplateInfo.Choices([new("t1", "밝게")]).Select(c => c.Name));
    }

    // J15 (and J14's credit line): a playlist's lyric sheet as saved — memo, each item's note over its song,
    // parts in brackets, picture slides left out, a media item and an unreadable song named without words.
    [Fact]
    public void LyricsSheetOfAPlaylistKeepsItsOrderAndSaysWhatHasNoWords()
    {
        // One empty media cue is reused for both cue slots of every slide.
        var cue = new MediaCue("", false, "", false, 1, "", "");
        SlideInfo Slide(int group, string text, int pictures = 0) =>
            new(group, "", text, false, true, "", "", "", "", "", pictures, cue, cue, "");
        var song = new SongDetail("곡.fenneza", "주님", "주님", "", "", [1920, 1080], "",
            [new("Verse 1", [0, 0, 1], 0, 1), new("", [0, 0, 1], 1, 1), new("후렴", [0, 0, 1], 2, 2)],
            [Slide(0, " 주 하나님 "), Slide(1, "", pictures: 1), Slide(2, "나의 영혼"), Slide(2, "  ")], [],
            Copyright: new("김", "2020", "출판"));
        var playlist = new Playlist
        {
            Name = "주일 예배", Memo = " 특송 확인 ",
            Items =
            [
                new PlaylistItem { Path = "곡.fenneza", Title = "주님", Note = "2절까지" },
                new PlaylistItem { Kind = "media", Path = "광고.mp4", Title = "광고" },
                new PlaylistItem { Path = "없는.fenneza", Title = "없는 곡" },
            ],
        };

        // The resolver knows only the one song, so the third item reads as a missing file.
        var sheet = LyricsSheet.Lines(playlist, path => path == song.Path ? song : null);

        // Traced: the name, the trimmed memo, then item 1 with its note and credit line. Named
        // groups appear in brackets with trimmed text. The unnamed picture-only group and the
        // whitespace slide add no words. The media item is labelled as media, and the unresolved
        // song as "파일 없음".
        Assert.Equal("주일 예배\n특송 확인\n\n1. 주님\n2절까지\n작사·작곡 김 · © 2020 출판\n\n[Verse 1]\n주 하나님\n\n\n[후렴]\n나의 영혼\n\n\n" +
            "2. 광고\n영상·이미지\n\n3. 없는 곡\n파일 없음\n", LyricsSheet.Text(sheet));
    }

    // J18: a face is kept only whole and never while on air; half-fetched folders are swept at start.
    [Fact]
    public async Task FontsAreKeptOnlyWholeAndNotWhileOnAir()
    {
        // A face with more than one file is picked so that one file can be served broken while the
        // others are good.
        var face = FontCatalog.Entries.First(e => e.Files.Count > 1);
        var bad = FontCatalog.UrlOf(face.Files[1], face);
        var (asked, broken) = (new List<Uri>(), true);
        // The fake font starts with 00 01 00 00, the version tag of a TrueType file, followed by
        // padding.
        byte[] font = [0, 1, 0, 0, .. new byte[20]];
        // The fake fetch records every address asked for, and serves HTML for the chosen file
        // while broken is true.
        var fonts = new FontDownloads(folder, (uri, _) => { asked.Add(uri); return Task.FromResult(broken && uri == bad ? "<html>"u8.ToArray() : font); });
        // A leftover folder standing in for an interrupted download, for the sweep to remove.
        Directory.CreateDirectory(Path.Combine(folder, "halfway"));

        // While on air the install is refused before any fetch: no address was asked for.
        Assert.Contains("송출 중", await fonts.Install(face, () => true));
        Assert.Empty(asked);
        // An HTML body where a font was expected fails the whole face. Nothing is installed and
        // the state is Failed.
        Assert.Contains("글꼴 파일이 아님", await fonts.Install(face, () => false));
        Assert.False(fonts.IsInstalled(face));
        Assert.Equal(FontDownloads.State.Failed, fonts.StateOf(face).State);

        broken = false;
        // Null means the install succeeded.
        Assert.Null(await fonts.Install(face, () => false));
        // The installed files match the catalog's list in ordinal order.
        Assert.Equal(face.Files.Order(StringComparer.Ordinal), fonts.FilesOf(face).Select(Path.GetFileName));
        Assert.True(File.Exists(Path.Combine(fonts.DirectoryOf(face), "OFL.txt")));
        fonts.SweepUnfinished();
        // The sweep removed "halfway", leaving only the installed face's folder.
        Assert.Equal([fonts.DirectoryOf(face)], Directory.GetDirectories(folder));
        Assert.Null(fonts.Remove(face, live: true));
        Assert.NotNull(fonts.Remove(face, live: false));
        Assert.False(fonts.IsInstalled(face));
    }

    // J22: a renamed song's usage follows it under its new path and title.
    [Fact]
    public void UsageFollowsARenamedSong()
    {
        var file = Path.Combine(folder, "song-usage.json");
        using (var usage = new SongUsage(file))
        {
            usage.Record("곡/a.fenneza", "가", null, null, DateTimeOffset.Now);
            // Repoint moves the record to the new path and gives it the new title.
            usage.Repoint("곡/a.fenneza", "곡/b.fenneza", "나");
        }

        using var again = new SongUsage(file);
        Assert.Equal(("곡/b.fenneza", "나"), (Assert.Single(again.Counts(null)).Path, again.Counts(null)[0].Title));
    }

    // J7: a category is one by its text however it was written; choosing 성경 lists the passage song too.
    [Fact]
    public void ChoosingACategoryListsThePassageSongInIt()
    {
        var file = Path.Combine(folder, "bible.json");
        // A one-book Bible with no attribution field is still accepted.
        File.WriteAllText(file, """{"books":[{"name":"요한복음","abbreviation":"요","chapters":[["태초에 말씀이 계시니라"]]}]}""");
        using var library = Library();
        using var bible = new BibleText(file);
        // A hand-made song is filed under "성경", the same category the passage song gets, so only
        // one category is listed.
        var song = library.NewSong(new NewSongRequest("말씀", "가", "성경"));
        var passage = bible.MakeSong(library, "요 1:1", showsReference: false);

        Assert.Equal(["성경"], library.Songs().Categories);
        // An empty query with a category filter lists every song in that category. The paths are
        // sorted because their order is not fixed.
        Assert.Equal([song, passage], library.Songs("", "성경").Songs.Select(s => s.Path).Order(StringComparer.Ordinal));
    }

    // J8, J22: a group made from a slide on, renamed, and the song's size are kept in its file, a kept frame scaled
    // to the size; a change undoes.
    [Fact]
    public void GroupsAndSizeAreKeptWithTheSong()
    {
        string path;
        using (var library = Library())
        {
            path = library.NewSong(new NewSongRequest("곡", "가\n\n나\n\n다"));
            // Starts a new group named "후렴" at slide 1, so the first group keeps slide 0 and the
            // new one takes slides 1 and 2.
            Assert.True(library.AddGroup(path, 1, "후렴", [1, 0, 0]));
            Assert.True(library.RenameGroup(path, 1, "브릿지"));
            // Undo takes back only the rename, which is why the name is "후렴" again.
            Assert.True(library.Undo(path).Changed);
            Assert.Equal("후렴", library.Song(path).Groups[1].Name);
            library.Redo(path);
            var layout = library.SlideElements(path, 0);
            // This frame covers the lower-right quarter of the 1920×1080 slide.
            var frame = new JsonObject { ["x"] = 960, ["y"] = 540, ["width"] = 960, ["height"] = 540 };
            library.EditSlide(path, 0, layout.Version, [new JsonObject { ["op"] = "frame", ["uuid"] = layout.Elements[0].Uuid, ["frame"] = frame }]);
            // Resizing to 1280×720 scales by 2/3, so the frame's 960 and 540 become 640 and 360,
            // as checked after reopening.
            Assert.True(library.Resize(path, 1280, 720));
        }

        using var again = Library();
        var song = again.Song(path);
        // The first group is left with no name and one slide. The redone rename to "브릿지" was
        // written to the file.
        Assert.Equal([("", 0, 1), ("브릿지", 1, 2)], song.Groups.Select(g => (g.Name, g.First, g.Count)));
        Assert.Equal([0, 1, 1], song.Slides.Select(s => s.Group));
        Assert.Equal([1280.0, 720], song.Size);
        Assert.Equal(new SlideFrame(640, 360, 640, 360), again.SlideElements(path, 0).Elements[0].Frame);
    }

    // J9: a new song's stanza longer than the lines chosen is broken so, unless it is kept whole.
    [Fact]
    public void NewSongBreaksLongStanzasIntoTheLinesChosen()
    {
        using var library = Library();
        // With two lines per slide, the three-line stanza breaks into 2 + 1, and the one-line
        // stanza stays whole.
        var split = library.NewSong(new NewSongRequest("나눔", "1\n2\n3\n\n4", Lines: 2));
        // SplitsLong false keeps the three lines on a single slide despite the limit.
        var whole = library.NewSong(new NewSongRequest("통째", "1\n2\n3", Lines: 2, SplitsLong: false));

        Assert.Equal(["1\n2", "3", "4"], library.Song(split).Slides.Select(s => s.Text));
        Assert.Single(library.Song(whole).Slides);
    }

    // J10: a ProPresenter file is refused with the reason, which the import shows.
    [Fact]
    public void ProPresenterFileIsRefusedWithTheReason()
    {
        using var library = Library();
        var file = Path.Combine(folder, "찬양.pro6");

        // The check goes by file name alone; the file was never written.
        Assert.True(SongLibrary.IsPresentation(file));
        Assert.Contains("ProPresenter", Assert.Throws<EngineException>(() => library.ImportPresentation(file)).Message);
    }

    // J41: references are heard by the books' Korean names with no Bible opened.
    [Fact]
    public void HeardReferencesAreFoundWithNoBibleOpen() =>
        Assert.Equal(["로마서 8:28", "시편 23"], SpokenPassages.In("로마서 8장 28절 말씀과 시편 23편을 봅시다"));

    // J12: the designer's text and frame edits are kept in the song's file and read back as the editor reads them,
    // an edit of a slide changed since it was read is refused, and its undo puts the slide back as it was, and back again.
    [Fact]
    public void SlideDesignerEditsAreKeptAndPutBack()
    {
        using var library = Library();
        var path = library.NewSong(new NewSongRequest("곡", "주 하나님"));
        var layout = library.SlideElements(path, 0);
        var words = Assert.Single(layout.Elements);
        // A new song's slide has one text element filling the whole 1920×1080 slide.
        Assert.Equal(("text", "주 하나님", new SlideFrame(0, 0, 1920, 1080)), (words.Kind, words.Text, words.Frame));

        // EditSlide returns the slide as it was before the edit, used for undo below, and the new
        // version, which the next edit must pass.
        var (before, version) = library.EditSlide(path, 0, layout.Version, [new JsonObject { ["op"] = "text", ["uuid"] = words.Uuid, ["text"] = "지으신 세계" }]);
        var frame = new JsonObject { ["x"] = 100, ["y"] = 50, ["width"] = 800, ["height"] = 300 };
        version = library.EditSlide(path, 0, version, [new JsonObject { ["op"] = "frame", ["uuid"] = words.Uuid, ["frame"] = frame }]).Version;
        // layout.Version is two edits old, so this edit is refused.
        Assert.Throws<EngineException>(() => library.EditSlide(path, 0, layout.Version, [new JsonObject { ["op"] = "notes", ["text"] = "" }]));
        // A second library on the same folder reads both edits from the song's file.
        using (var again = Library())
        {
            var kept = Assert.Single(again.SlideElements(path, 0).Elements);
            Assert.Equal(("지으신 세계", new SlideFrame(100, 50, 800, 300)), (kept.Text, kept.Shown));
        }

        // Restoring the saved "before" puts the slide back, and returns the state it replaced plus
        // a new version, so the restore can itself be undone.
        var (after, undone) = library.RestoreSlide(path, 0, version, before);
        // The restored element equals the original in every field, including its uuid and frame.
        Assert.Equal(words, Assert.Single(library.SlideElements(path, 0).Elements));
        library.RestoreSlide(path, 0, undone, after);
        Assert.Equal("지으신 세계", Assert.Single(library.SlideElements(path, 0).Elements).Text);
    }

    // J13, fonts: a look saved in a face of the fonts folder is listed and read again from its file, made the
    // default, placed on a slide, and deleted.
    [Fact]
    public void TemplateIsSavedListedPlacedAndDeleted()
    {
        var fonts = Directory.CreateDirectory(Path.Combine(folder, "글꼴")).FullName;
        // An empty .ttf file is enough: the face is found by its file name, not its contents.
        File.WriteAllBytes(Path.Combine(fonts, "NanumMyeongjo.ttf"), []);
        // Fonts come from the given folder, and templates are kept in templates.json, so the
        // second library reads the template saved by the first.
        SongLibrary Open() => new(new LibrarySettings(Path.Combine(folder, "곡"), folder, [fonts], Path.Combine(folder, "templates.json")));
        using (var library = Open())
            library.SaveTemplate(new JsonObject { ["id"] = "A", ["name"] = "예배", ["fontName"] = Assert.Single(library.Fonts().Preferred) });

        using var again = Open();
        Assert.Equal("A", again.SetDefaultTemplate("A"));
        Assert.Equal([new TemplateInfo("A", "예배", true)], again.Templates());
        // BakesDefault false leaves the slide without the look until BakeSlides applies template A
        // to slide 0.
        var path = again.NewSong(new NewSongRequest("곡", "가", BakesDefault: false));
        Assert.True(again.BakeSlides(path, "A", [0]));
        Assert.Equal("NanumMyeongjo", again.SlideElements(path, 0).Elements[0].FontName);
        Assert.Empty(again.DeleteTemplate("A"));
    }

    // J13: a new song made as the app makes it takes the look the library chose as its default on each slide, and
    // keeps it when its words are set again or re-broken.
    [Fact]
    public void NewSongTakesTheDefaultLook()
    {
        using var library = new SongLibrary(new LibrarySettings(Path.Combine(folder, "곡"), folder, [], Path.Combine(folder, "templates.json")));
        library.SaveTemplate(new JsonObject { ["id"] = "A", ["name"] = "예배", ["fontName"] = "NanumMyeongjo" });
        library.SetDefaultTemplate("A");
        // BakesDefault true applies the library's default template, A, to each slide as the song
        // is made.
        var path = library.NewSong(new NewSongRequest("곡", "가\n\n나", BakesDefault: true));

        IEnumerable<(bool, string?)> Looks() =>
            library.Song(path).Slides.Select((_, i) => library.SlideElements(path, i)).Select(l => (l.Templated, l.Elements[0].FontName));
        Assert.Equal([(true, "NanumMyeongjo"), (true, "NanumMyeongjo")], Looks());
        // The new text has two stanzas, the first of two lines.
        Assert.True(library.SetSongText(path, "가\n\n나", "다\n라\n\n마"));
        // Re-breaking slide 0 at one line per slide turns its two lines into two slides, so three
        // slides come back, and each still carries the look.
        Assert.True(library.Reline(path, 0, 1));
        Assert.Equal([(true, "NanumMyeongjo"), (true, "NanumMyeongjo"), (true, "NanumMyeongjo")], Looks());
    }
}
