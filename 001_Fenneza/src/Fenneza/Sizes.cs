/*
 * Turns byte counts and upload progress into short readable text; Transfer builds its byte figures
 * with Bytes.
 */
using System.Globalization;
using Fenneza.Backup;

namespace Fenneza;

/// <summary>바이트 수와 올리기 진행을 사람이 읽는 말로.</summary>
internal static class Sizes
{
    /// <summary>
    /// Bands use powers of 1024 and hold for negative counts too; 1536 gives "1.5 KB", and 2048
    /// gives "2 KB" because "0.#" drops a trailing zero.
    /// </summary>
    public static string Bytes(long bytes) => bytes switch
    {
        < 1024 and > -1024 => $"{bytes} B",
        < 1024 * 1024 and > -1024 * 1024 => (bytes / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " KB",
        < 1024L * 1024 * 1024 and > -1024L * 1024 * 1024 => (bytes / 1048576.0).ToString("0.#", CultureInfo.InvariantCulture) + " MB",
        _ => (bytes / 1073741824.0).ToString("0.##", CultureInfo.InvariantCulture) + " GB",
    };

    /// <summary>"120 MB / 1.5 GB · 3.2 MB/초 · 6분 남음"</summary>
    public static string Transfer(BackupTransfer transfer)
    {
        var said = $"{Bytes(transfer.BytesDone)} / {Bytes(transfer.BytesTotal)}";
        if (transfer.PerSecond > 0) said += $" · {Bytes((long)transfer.PerSecond)}/초";
        // Time left rounds up below an hour: 59.2 s gives 60초 and 125 s gives 3분, while 5400 s
        // gives 1.5시간.
        if (transfer.SecondsLeft is { } left)
            said += left < 60 ? $" · {Math.Ceiling(left):0}초 남음"
                : left < 3600 ? $" · {Math.Ceiling(left / 60):0}분 남음"
                : $" · {left / 3600:0.#}시간 남음";
        return said;
    }
}
