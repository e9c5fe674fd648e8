namespace Fenneza.Accounts;

/// <summary>계정·결제·한도 조회 실패 — <paramref name="signedOut"/>이 true면 로그인부터
/// 다시 해 달라는 안내로 바뀐다.</summary>
public sealed class AccountException(string message, bool signedOut = false) : Exception(message)
{
    public bool SignedOut { get; } = signedOut;
}
