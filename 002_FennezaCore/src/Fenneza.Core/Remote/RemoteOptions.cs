namespace Fenneza.Remote;

/// <summary>원격 접속 설정. 상시 서버(<c>RemoteServer</c>)와 필요할 때만 여는 <c>ControlServer</c>가 함께 씁니다.</summary>
public sealed record RemoteOptions(RemoteAccess Access, IRemoteHost Host, string Page,
                                   string? StagePage = null, string? EditorPage = null);
