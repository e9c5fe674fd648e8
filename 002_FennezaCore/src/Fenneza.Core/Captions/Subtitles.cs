namespace Fenneza.Captions;

/// <summary>
/// What the service said, written as an .srt subtitle file.
///
/// Each line the audience saw is a cue for as long as it stayed on screen, split into frames of at most
/// two lines each.
/// </summary>
public static class Subtitles
{
    /// <summary>How many characters a line gets before it is split, about what the deck shows.</summary>
    public const int CharactersPerLine = 22;

    /// <summary>
    /// The transcript as an .srt file, two lines per cue with each timed by its share of the text.
    /// </summary>
    public static string Srt(IEnumerable<CaptionLine> lines, TimeSpan offset = default, int width = CharactersPerLine)
    {
        var cues = new List<string>();

        foreach (var line in lines)
        {
            double begins = Math.Max(0, (line.Start + offset).TotalSeconds);
            double ends = Math.Max(begins + 0.5, (line.End + offset).TotalSeconds);

            List<string> parts = Split(line.Text, width);
            if (parts.Count == 0) continue;

            double characters = parts.Sum(p => p.Length);
            double at = begins;
            for (int i = 0; i < parts.Count; i++)
            {
                double share = characters > 0 ? (ends - begins) * parts[i].Length / characters : ends - begins;
                double stops = i == parts.Count - 1 ? ends : Math.Min(ends, at + share);
                cues.Add($"{cues.Count + 1}\n{Stamp(at)} --> {Stamp(Math.Max(stops, at + 0.5))}\n{parts[i]}");
                at = stops;
            }
        }

        return cues.Count == 0 ? "" : string.Join("\n\n", cues) + "\n";
    }

    /// <summary>Splits words onto lines of roughly this many characters, pairing them into frames.</summary>
    public static List<string> Split(string text, int width = CharactersPerLine)
    {
        string trimmed = text.Trim();
        if (trimmed.Length == 0) return [];
        if (trimmed.Length <= width) return [trimmed];

        var lines = new List<string>();
        string current = "";

        foreach (string word in trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string next = current.Length == 0 ? word : current + " " + word;
            if (current.Length > 0 && next.Length > width)
            {
                lines.Add(current);
                current = word;
            }
            else current = next;
        }

        if (current.Length > 0) lines.Add(current);

        // Two lines to a cue is how the text reads on screen, and splits each cue's time between them.
        var cues = new List<string>();
        for (int i = 0; i < lines.Count; i += 2) cues.Add(string.Join("\n", lines.Skip(i).Take(2)));
        return cues;
    }

    /// <summary>Hours, minutes, seconds and milliseconds for a point in the service.</summary>
    public static string Stamp(double seconds)
    {
        long whole = (long)Math.Floor(seconds);
        int millis = Math.Min(999, (int)Math.Round((seconds - whole) * 1000));
        return $"{whole / 3600:00}:{whole % 3600 / 60:00}:{whole % 60:00},{millis:000}";
    }
}
