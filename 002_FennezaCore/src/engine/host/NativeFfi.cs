using System;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Fenneza.Engine;

internal static partial class Native
{
    public static string CaptureStatus(string id) => Take(CaptureStatusText(id));
    public static string RtfText(string path) => Take(RtfTextOf(path));

    /// <summary>Copies and frees one of the engine's own strings.</summary>
    public static string? Take(nint text)
    {
        if (text == nint.Zero) return null;
        try { return Marshal.PtrToStringUTF8(text); }
        finally { StringFree(text); }
    }

    public static string? LastError() => Take(LastErrorText());
}
