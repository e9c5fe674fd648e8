namespace Fenneza;

/// <summary>What the screen said about its own video latency, in its own EDID.</summary>
public static class DisplayLatency
{
    /// <summary>The video latency from a CTA-861 extension's HDMI vendor block — <c>null</c> for an absent or unknown answer.</summary>
    public static double? HdmiVideoLatency(byte[] edid)
    {
        if (edid.Length < 256) return null; // no CTA extension at all

        for (int block = 128; block + 128 <= edid.Length; block += 128)
        {
            if (edid[block] != 0x02) continue; // 0x02 = CTA-861 extension; everything else in an EDID is not what this is looking for

            // Byte 2 of a CTA block is the offset where detailed timings begin. Data blocks run
            // from byte 4 up to it.
            var detailed = block + edid[block + 2];
            int i = block + 4;
            while (i < detailed && i < block + 128)
            {
                // Header byte: top 3 bits are the tag, low 5 bits the payload length.
                int type = (edid[i] >> 5) & 0x07, len = edid[i] & 0x1F;
                // Clamped so a length running past the array end yields a shorter span instead of
                // throwing.
                var data = edid.AsSpan(i + 1, Math.Max(0, Math.Min(len, edid.Length - i - 1)));

                // Vendor-specific data block (tag 3) carrying the HDMI identifier 03 0C 00.
                if (type == 3 && data.Length >= 3 && data[0] == 0x03 && data[1] == 0x0C && data[2] == 0x00)
                {
                    if (data.Length < 9 || (data[7] & 0x80) == 0) return null; // latency fields absent, so nothing to trust

                    var video = data[8];
                    // Example: 21 → (21 − 1) × 2 = 40 ms.
                    return video is 0 or 0xFF ? null : (video - 1) * 2.0; // ms; 0 and 0xFF carry no usable value.
                }
                i += 1 + len;
            }
        }
        return null;
    }
}
