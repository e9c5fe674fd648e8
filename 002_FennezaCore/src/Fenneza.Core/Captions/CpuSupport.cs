using System.Runtime.Intrinsics.X86;

namespace Fenneza.Captions;

/// <summary>What this computer's processor can do, as far as Whisper's runtime cares.</summary>
public static class CpuSupport
{
    /// <summary>Whether the usual Whisper runtime runs here: it is built for AVX2 with FMA.</summary>
    public static bool Modern => Avx2.IsSupported && Fma.IsSupported;

    /// <summary>For the log: which of those the processor has.</summary>
    public static string Describe() =>
        $"AVX {(Avx.IsSupported ? "있음" : "없음")} · AVX2 {(Avx2.IsSupported ? "있음" : "없음")} · FMA {(Fma.IsSupported ? "있음" : "없음")} · 코어 {Environment.ProcessorCount}";
}
