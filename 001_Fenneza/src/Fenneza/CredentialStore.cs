/*
 * Wraps the advapi32 generic-credential calls so callers deal only in strings. Read asks CredRead
 * for a generic credential, copies its blob into managed bytes and decodes them as UTF-16, and
 * frees the native buffer with CredFree on every path after a successful read. Write encodes the
 * secret as UTF-16 into unmanaged memory, points a Credential struct at it, hands it to CredWrite,
 * then frees that memory. The Credential struct serves both directions.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Fenneza;

// Windows Credential Manager holds API tokens and the Cuebook connection code.
// Read returns null when nothing is stored; writing an empty secret deletes it.
internal static class CredentialStore
{
    /// <summary>
    /// Generic is CRED_TYPE_GENERIC; LocalMachine is CRED_PERSIST_LOCAL_MACHINE, so the secret
    /// outlasts the logon session on this machine.
    /// </summary>
    private const uint Generic = 1, LocalMachine = 2;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWrite(ref Credential credential, uint flags);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredRead(string target, uint type, uint flags, out nint credential);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(nint buffer);

    public static string? Read(string target)
    {
        if (!CredRead(target, Generic, 0, out var pointer)) return null;
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            // A stored credential with no blob reads the same as a missing one, so callers see
            // null either way.
            if (credential.CredentialBlob == nint.Zero || credential.CredentialBlobSize == 0) return null;
            var bytes = new byte[credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, bytes, 0, bytes.Length);
            // The blob size counts bytes, so a code of "abc" is stored as 6 bytes and decodes back
            // to 3 characters.
            return Encoding.Unicode.GetString(bytes);
        }
        finally { CredFree(pointer); }
    }

    public static bool Write(string target, string secret)
    {
        // The result of CredDelete is ignored, so clearing a target that was never stored still
        // returns true.
        if (string.IsNullOrEmpty(secret)) { CredDelete(target, Generic, 0); return true; }
        var bytes = Encoding.Unicode.GetBytes(secret);
        nint blob = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var credential = new Credential
            {
                Type = Generic,
                TargetName = target,
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = blob,
                Persist = LocalMachine,
                UserName = Environment.UserName,
            };
            // The blob is freed in the finally block only after CredWrite has returned, and
            // CredWrite's success flag goes straight back to the caller.
            return CredWrite(ref credential, 0);
        }
        finally { Marshal.FreeHGlobal(blob); }
    }

    /// <summary>
    /// Field order must match the native CREDENTIAL layout, and LastWritten fills its 64-bit
    /// FILETIME slot.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public uint Flags, Type;
        public string TargetName, Comment;
        public long LastWritten;
        public uint CredentialBlobSize;
        public nint CredentialBlob;
        public uint Persist, AttributeCount;
        public nint Attributes;
        public string? TargetAlias, UserName;
    }
}
