namespace Fenneza.Live;

using Fenneza.Engine;
using Fenneza.Playlists;

/// <summary>
/// 원터치 송출 묶음. 스텝 자체는 기존 송출 명령을 그대로 부른다. 악보를 쏘면 무대 지우기처럼 반복하던 순서를,
/// 이름 하나로 칠 수 있게 묶은 것이지 새 송출 수단을 만드는 게 아니다. 자막·배경·무대·음악·카운트다운
/// 여러 채널에 걸친 순서를 버튼 하나로 묶는다.
/// </summary>
public sealed class Macro
{
    /// 식별자는 절대 바꾸지 않는다. 묶음 이름을 바꿔도 가리키는 곳이 끊기지 않게 한다.
    public string Id { get; set; } = PlaylistStore.NewId();

    public string Name { get; set; } = "";

    public List<MacroStep> Steps { get; set; } = new();

    /// 한 줄 요약. 스텝 이름을 차례로 잇는다.
    public string Summary() => string.Join(" → ", Steps.Select(s => s.Label));
}

/// 묶음 목록을 파일에서 들이고 저장한다.
public sealed class MacroStore : IDisposable
{
    private readonly SafeList<Macro> stored;
    public MacroStore(string path)
    {
        stored = new SafeList<Macro>(path, "list");
        Macros = stored.Load();
    }
    public List<Macro> Macros { get; }
    public string Health => stored.Health("매크로");
    public string? Problem { get; private set; }

    /// 저장에 실패하면 조용히 넘기지 않는다. 메모리의 묶음은 그대로 있어 칠 수는 있고, 끄면 사라진다는
    /// 사실을 화면에 보인다.
    public void Save()
    {
        try { stored.Save(Macros); Problem = null; }
        catch (EngineException e) { Problem = e.Message; }
    }

    public void Dispose() => stored.Dispose();
}
