using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenneza.Engine;

namespace Fenneza.Captions;

/// <summary>
/// One of the models Whisper hears speech with.
/// </summary>
public sealed record SpeechModel(
    string Id,
    string Label,
    string Note,
    long Size,
    string Sha256,
    string FileName,
    Uri Url)
{
    /// <summary>Decimal megabytes, the way a download size is usually shown.</summary>
    public string SizeText => $"{Size / 1_000_000:N0}MB";
}

/// <summary>
/// The models Whisper hears speech with — fetched on first use and checked by the engine, so a
/// changed file never passes.
///
/// The catalogue is the engine's, not a copy of it: what the app offers and what the engine checks
/// come out of one table in one place, so adding a model is a one-place change and they can't
/// drift apart.
/// </summary>
public sealed class SpeechModels
{
    private readonly HttpClient http;

    public SpeechModels(string folder, HttpClient http)
    {
        this.http = http;
        Folder = folder;
    }

    /// <summary>What was measured with these models, shown in place of the engine's own note.
    /// A recommendation, not a promise.</summary>
    private static Dictionary<string, string> MeasuredHere =>
        new() { ["turbo"] = "성경 이름·설교 용어까지 거의 맞습니다. 내장 그래픽이 있는 PC 권장 — 그래픽 없이는 따라가지 못합니다.", ["small"] = "어떤 PC에서도 따라갑니다. 성경 이름 같은 낱말을 소리 나는 대로 적기도 합니다." };

    /// <summary>From the engine — so the app asks it rather than keeping its own list.</summary>
    private static IReadOnlyList<SpeechModel> Load()
    {
        // Runs once, when All is first touched. A throw here surfaces as
        // TypeInitializationException for the rest of the process.
        var json = Native.Take(Native.SpeechModelList())
                   ?? throw new EngineException(Native.LastError() ?? "음성 인식 모델 목록을 읽지 못했습니다");
        var catalogue = JsonNode.Parse(json)!.AsArray();

        return [.. catalogue.Select(node =>
        {
            var id = node!["id"]!.GetValue<string>();
            return new SpeechModel(
                id,
                node["name"]!.GetValue<string>(),
                MeasuredHere.GetValueOrDefault(id) ?? node["note"]!.GetValue<string>(),
                node["bytes"]!.GetValue<long>(),
                node["sha256"]!.GetValue<string>(),
                node["file"]!.GetValue<string>(),
                new Uri(node["url"]!.GetValue<string>()));
        })];
    }

    /// <summary>Every model the engine knows, light to heavy as the catalogue lists them.</summary>
    public static readonly IReadOnlyList<SpeechModel> All = Load();

    public string Folder { get; }

    /// <summary>What we start with — the best one that will run well enough.</summary>
    public static SpeechModel DefaultFor(bool modernCpu) =>
        modernCpu ? All[0] : (Find("base") ?? All[0]);

    /// <summary>What to say about a model on this PC — a weak CPU gets the one that will keep
    /// up, not the one we measured on.</summary>
    public static string NoteFor(SpeechModel model, bool modernCpu) =>
        modernCpu ? model.Note : model.Id == "base"
            ? "이 PC의 CPU에 맞는 모델입니다. 설교를 빠짐없이 따라갑니다."
            : "이 PC의 CPU(AVX2 없음)에서는 따라가지 못해 문장을 건너뜁니다. '가벼움'을 쓰세요.";

    /// <summary>The one that runs after this in the same direction — bigger is heavier, the
    /// catalogue is already light to heavy — so nothing here names a checkpoint or decides
    /// "smaller means faster" a second time.</summary>
    public static SpeechModel? Lighter(SpeechModel model)
    {
        var at = All.ToList().FindIndex(m => m.Id == model.Id);
        // An unknown model, or the last one in the list, gives null.
        return at < 0 || at + 1 >= All.Count ? null : All[at + 1];
    }

    /// <summary>
    /// The id "large-v3-turbo-q5_0" is looked up as "turbo".
    /// </summary>
    public static SpeechModel? Find(string id) => All.FirstOrDefault(m => m.Id == (id == "large-v3-turbo-q5_0" ? "turbo" : id));

    public string PathOf(SpeechModel model) => Path.Combine(Folder, model.FileName);

    /// <summary>Look for the exact bytes, not the right name — a damaged or overwritten file
    /// would otherwise be handed to Whisper.</summary>
    /// <returns>It never throws: something that can't be read is simply not there to use.</returns>
    public bool Has(SpeechModel model)
    {
        try
        {
            var found = new FileInfo(PathOf(model));
            // Only existence and length are compared here. The hash is checked by the engine after
            // each download.
            return found.Exists && found.Length == model.Size;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>A download that stops making progress is taken away, not waited on forever —
    /// the token is put off after every chunk, so a connection that only drips still gets out.</summary>
    private static readonly TimeSpan Stall = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Get the model. Goes to a temporary file and is only put where Whisper will look once the
    /// engine has checked it.
    /// </summary>
    public async Task Download(
        SpeechModel model, IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        Directory.CreateDirectory(Folder);
        var part = PathOf(model) + ".part";

        // Linked to the caller's token, so either the caller or the stall timer can stop the
        // download.
        using var stalled = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        stalled.CancelAfter(Stall);
        try
        {
            using (var response = await http.GetAsync(
                       model.Url, HttpCompletionOption.ResponseHeadersRead, stalled.Token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                await using (var source = await response.Content.ReadAsStreamAsync(stalled.Token).ConfigureAwait(false))
                await using (var file = File.Create(part))
                {
                    var buffer = new byte[64 * 1024];
                    long done = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, stalled.Token).ConfigureAwait(false)) > 0)
                    {
                        // Re-arming after every chunk restarts the 30 seconds, so only a stretch
                        // with no data at all times out.
                        stalled.CancelAfter(Stall);
                        await file.WriteAsync(buffer.AsMemory(0, read), stalled.Token).ConfigureAwait(false);
                        done += read;
                        // The fraction is of the catalogue's size, e.g. 32,000,000 of 64,000,000
                        // bytes reports 0.5.
                        progress?.Report((double)done / model.Size);
                    }
                }
                // Verification runs off the calling thread. A non-null reply from the engine means
                // the file matched.
                var problem = await Task.Run(() =>
                    Native.Take(Native.SpeechVerify(JsonSerializer.Serialize(new { id = model.Id, path = part }))) is not null
                        ? null
                        : Native.LastError() ?? "받은 파일이 원래 모델과 달라 쓰지 않습니다 — 다시 받아 보세요", cancel).ConfigureAwait(false);
                if (problem is not null) throw new InvalidDataException(problem);
                // This is the last point where a cancel can stop the move. After it, an existing
                // model file is replaced.
                cancel.ThrowIfCancellationRequested();
                File.Move(part, PathOf(model), overwrite: true);
            }
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            Remove(part);
            throw new TimeoutException("30초 동안 받은 것이 없어 멈췄습니다 — 인터넷 연결을 확인하고 다시 받아 보세요");
        }
        catch (HttpRequestException ex)
        {
            Remove(part);
            throw new IOException(
                "모델을 받지 못했습니다 — 인터넷 연결을 확인해 주세요 (" + ex.Message + ")", ex);
        }
        catch
        {
            Remove(part);
            throw;
        }
    }

    public void Delete(SpeechModel model) => Remove(PathOf(model));

    /// <summary>
    /// Deleting a file that is not there does not throw.
    /// </summary>
    private static void Remove(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file left behind is fine; a cleanup that throws is not.
        }
    }
}
