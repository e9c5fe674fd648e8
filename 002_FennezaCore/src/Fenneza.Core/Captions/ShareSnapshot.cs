using System.Security.Cryptography;

namespace Fenneza.Captions;

/// One moment of what is shown, for whoever is reading along: the lines that are finished,
/// and Pending what is still being heard.
public sealed record ShareSnapshot(
    string Title,
    string Language,
    bool Listening,
    IReadOnlyList<(string Ko, string Translation)> Lines,
    string Pending);

/// The address a viewer opens, and the key only this machine has. The address is a code and
/// carries no secret of its own; the key is drawn once and proves which machine may answer
/// for an address, so nobody else can claim it.
public sealed record ShareIdentity(string Code, string Key)
{
    private const string CodeAlphabet = "abcdefghjkmnpqrstuvwxyz23456789";

    public static ShareIdentity Make() => new(
        new string(Enumerable.Range(0, 10).Select(_ => CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)]).ToArray()),
        Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)));
}
