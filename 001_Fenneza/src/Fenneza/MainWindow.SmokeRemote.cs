/*
 * Runs two smoke tests against the live main window. The full-mode test creates two temporary
 * songs and a playlist, picks a playlist row to enter browsing mode, clicks a slide from the other
 * song, then picks a library song to return to normal mode. Its finally block clears browsing,
 * reopens the song that was open before, and deletes the temporary playlist and files. The remote
 * test starts a control server on a loopback port the system picks, then exercises login, state,
 * the screen image, the page, the web editor and the Bonjour announcement. Each test returns a
 * summary string, and a failed check throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Fenneza.Library;
using Fenneza.Playlists;
using Fenneza.Remote;

namespace Fenneza;

public partial class MainWindow : Window, IRemoteHost
{
    // 전체 모드 시험: 구분선과 다른 곡의 슬라이드
    // 두 군데를 확인하고, 다른 곡의 슬라이드를 누르면 그 곡이 열려 나가고, 라이브러리
    // 곡을 고르면 평소 모드가 돌아오는지 본다.
    private async Task<string> CheckFullModeAsync()
    {
        if (library == null || playlists == null) throw new InvalidOperationException("라이브러리나 플레이리스트 없음");
        // Saved before anything changes so the finally block can reopen it; if nothing was open,
        // nothing is reopened.
        string? before = live.Song?.Path;
        // Rebuilt on every call because the grid changes between checks.
        string Slides() => new SmokeTests(this).GridText();
        // Blank lines split the lyrics into slides, so the first song gives two slides and the
        // second gives three, as the later counts expect.
        string first = library.NewSong(new NewSongRequest("전체 모드 첫째", "1절\r\n가\r\n\r\n나", null, 2,
            Font: "Pretendard-Bold"));
        string second = library.NewSong(new NewSongRequest("전체 모드 둘째", "1절\r\n다\r\n\r\n라\r\n\r\n마", null, 2,
            Font: "Pretendard-Bold"));
        Playlist playlist = playlists.Create("전체 모드 시험", true);
        playlists.Insert(playlist.Id, new[]
        {
            new PlaylistItem { Kind = "song", Path = first, Title = "전체 모드 첫째" },
            new PlaylistItem { Kind = "song", Path = second, Title = "전체 모드 둘째" }
        });
        // The try starts only after everything is created, so the finally block can always remove
        // it.
        try
        {
            // Reloads the library and both lists so the new songs and playlist show up before a
            // row is picked.
            library.Refresh();
            ShowSongs();
            ShowPlaylists();
            var listRows = ((IEnumerable<PlaylistRow>)PlaylistItems.ItemsSource).ToList();
            PlaylistRow row = listRows.First(r => r.Item.Path == first && r.Item.Kind == "song");
            ChooseRow(listRows.IndexOf(row));
            // "|가나|다라마" means each "|" is a divider before a song, followed by that song's slide
            // texts in order.
            Require(IsBrowsing && Slides() == "|가나|다라마", "플레이리스트에서 고르면 모든 곡: " + Slides().Replace("\n", " ")
                + " · 열린 곡 " + Path.GetFileName(live.Song?.Path));
            // 가운데 열은 열린 곡(first)의 슬라이드만 slides에 모아 온다.
            Require(slides.Count == 2 && SongTitle.Text == "전체 모드 시험",
                $"열린 곡의 슬라이드만 slides에, 제목은 플레이리스트 이름: {slides.Count} {SongTitle.Text}");
            // The three slides are 다, 라 and 마 from the second song, which is not the open one.
            Require(gridItems.OfType<SlideItem>().Count(s => Elsewhere(s)) == 3,
                "다른 곡의 슬라이드는 SongPath를 가짐");

            // 다른 곡의 슬라이드를 누르면 그 곡이 열려 나가고, 전체 모드가 풀린다.
            SlideItem target = gridItems.OfType<SlideItem>().First(s => s.SongPath != null && s.Text.Trim() == "라");
            OpenBrowsed(target);
            Require(live.Song?.Path == second && live.LivePosition == 1 && Slides() == "|가나|다라마",
                $"다른 곡의 슬라이드 클릭: {live.Song?.Title} {live.LivePosition} {Slides()}");
            await Task.Delay(TimeSpan.FromSeconds(2)); // 나간 목록이 비워지고도 자기 곡이 빨강인지
            SmokeWindows.Save(this, Path.Combine(AppPaths.Support, "smoke-전체 모드-곡들.png"));
            // After the click, slides holds only the second song's slides, so only 라 may be live
            // and 가 and 나 must not be.
            Require(slides.First(s => s.Text.Trim() == "라").IsLive
                    && !gridItems.OfType<SlideItem>().Where(s => s.Text.Trim() is "가" or "나").Any(s => s.IsLive),
                "나간 것은 그 곡의 그 슬라이드만 빨강");
            Require((PlaylistItems.SelectedItem as PlaylistRow)?.Item.Path == second,
                "플레이리스트의 줄이 따라옴");
            Songs.SelectedItem = (Songs.ItemsSource as IEnumerable<SongEntry>)?.FirstOrDefault(e
                => SamePath(e.Path, first));
            Require(!IsBrowsing && Slides() == "가나" && SongTitle.Text == "전체 모드 첫째",
                "라이브러리의 곡을 고르면 평소로: " + Slides() + " " + SongTitle.Text);
            return "구분선과 모든 곡 · 다른 곡 슬라이드를 누르면 그 곡이 열려 나감 · 라이브러리 곡을 고르면 평소 모드";
        }
        finally
        {
            browsing = false; // 시험이 붙인 상태를 되돌려 둔다
            if (before != null) Open(before);
            playlists.Delete(playlist.Id);
            File.Delete(first);
            File.Delete(second);
            library.Refresh();
            ShowSongs();
            ShowPlaylists();
        }
    }

    // 원격 조종 시험: 로그인, 상태, 화면 그림, 페이지, 웹 편집기, 자동 찾기를 차례로 본다.
    private async Task<string> CheckRemoteControlAsync()
    {
        using ControlServer server = new(IPAddress.Loopback, 0, null, null, new RemoteOptions(
            new RemoteAccess("111111", [], null), this,
            RemotePage(), StagePage(), EditorPage()));
        using HttpClient http = new() { BaseAddress = new Uri($"http://127.0.0.1:{server.Port}"), Timeout = TimeSpan.FromSeconds(15) };
        // Uses the same PIN the server was built with.
        HttpResponseMessage login = await http.PostAsync("/api/login",
            new StringContent("{\"pin\":\"111111\"}", Encoding.UTF8, "application/json"));
        // The token is null if login failed; it is checked together with the other results further
        // down.
        string? token = JsonNode.Parse(await login.Content.ReadAsStringAsync())?["token"]?.GetValue<string>();
        HttpRequestMessage stateRequest = new(HttpMethod.Get, "/api/state");
        stateRequest.Headers.Add("X-Remote-Token", token);
        JsonNode? state = JsonNode.Parse(await (await http.SendAsync(stateRequest)).Content.ReadAsStringAsync());
        string page = await http.GetStringAsync("/");
        // The token goes in the query string here because this request carries no header. The v
        // value is taken from the state reply.
        byte[] image = await http.GetByteArrayAsync($"/api/screen/program.jpg?v={state?["programImage"]}&t={token}");
        // Every JPEG file starts with the bytes FF D8.
        bool jpeg = image.Length > 2 && image[0] == 0xFF && image[1] == 0xD8;
        if (token == null || !jpeg || !page.Contains("리모컨"))
            throw new InvalidOperationException($"로그인 {(int)login.StatusCode} · 그림 {image.Length}바이트");
        // 웹 편집기: 새 곡을 보내면 편집기가 열리고 보여 준다.
        string editor = await http.GetStringAsync("/editor");
        HttpRequestMessage cue = new(HttpMethod.Post, "/api/editor/song")
        {
            Content = new StringContent(new JsonObject {
                ["title"] = "웹 편집기 시험",
                ["lyrics"] = "[1절]\n주 하나님\n지으신 모든 세계\n\n[후렴]\n찬양하라" }.ToJsonString(), Encoding.UTF8, "application/json")
        };
        cue.Headers.Add("X-Remote-Token", token);
        HttpResponseMessage cueResponse = await http.SendAsync(cue);
        JsonNode? cueState = JsonNode.Parse(await cueResponse.Content.ReadAsStringAsync());
        // The editor page, a success status and a returned path must all be present.
        if (!editor.Contains("웹 편집기") || !cueResponse.IsSuccessStatusCode || cueState?["path"] is null)
            throw new InvalidOperationException($"웹 편집기 {(int)cueResponse.StatusCode} · {cueState}");
        // If library is null, the song is left in place.
        SongEntry? cueSong = library?.Songs("웹 편집기 시험", null).Songs.FirstOrDefault();
        if (cueSong != null) File.Delete(cueSong.Path); // 시험 곡을 흩어 두지 않는다
        using Bonjour? bonjour = Bonjour.Announce(server.Port);
        // Waits at most 10 seconds. WhenAny returns the announcement task only when it finishes
        // before the delay.
        bool announced = bonjour != null && await Task.WhenAny(bonjour.Announced, Task.Delay(TimeSpan.FromSeconds(10))) == bonjour.Announced;
        // A result of 0 reads as on. Any other code is shown in parentheses.
        string bonjourResult = bonjour == null ? "못 함" : !announced ? "응답 없음"
            : bonjour.Announced.Result == 0 ? "켜짐" : $"못 함({bonjour.Announced.Result})";
        return $"로그인 · 상태(슬라이드 {state?["slides"]?.AsArray().Count}장, 지금 {state?["live"]}) · 화면 그림 {image.Length / 1024}KB JPEG · 페이지 · 웹 편집기 새 곡 · 자동 찾기 {bonjourResult}";
    }
}
