namespace Fenneza.Captions;

/// <summary>
/// One phrase of the sermon, ready for Whisper: 16kHz mono.
/// </summary>
public sealed record SpeechPiece(float[] Samples, bool Final, int Utterance);

/// <summary>
/// Cuts the sermon into the phrases Whisper works on.
///
/// A phrase ends at a natural pause, or at the longest length allowed; while someone is still
/// speaking, guesses of the phrase so far are offered so the live overlay stays visibly alive.
/// </summary>
public sealed class SpeechSegmenter
{
    /// <summary>
    /// Every TimeSpan below becomes a sample count at this rate. For example, the 700ms pause is
    /// 11,200 samples, or 35 frames.
    /// </summary>
    public const int Rate = 16_000;
    private const int Frame = 320; // 20ms

    public TimeSpan PreRoll { get; init; } = TimeSpan.FromMilliseconds(300);
    public TimeSpan Pause { get; init; } = TimeSpan.FromMilliseconds(700);
    public TimeSpan Longest { get; init; } = TimeSpan.FromSeconds(12);

    /// <summary>How often a live guess is offered while someone is still speaking — the text up
    /// to now, which a later, longer guess replaces. Also the most that can go unheard in the live
    /// view, so it stays well under the longest utterance.</summary>
    public TimeSpan GuessEvery { get; init; } = TimeSpan.FromSeconds(1.5);
    public TimeSpan Shortest { get; init; } = TimeSpan.FromMilliseconds(400);

    /// <summary>The threshold never drops below this, however quiet the room is.</summary>
    public double Floor { get; init; } = -50;

    /// <summary>How far above the room's steady noise speech has to be, in dB. Thresholding
    /// against the room instead of a fixed number is what carries between venues — the level
    /// the speaker sets there isn't the level this room holds.</summary>
    public double Above { get; init; } = 10;

    /// <summary>
    /// This is a running estimate of the room's noise in dB. With the defaults, −60 + 10 lands
    /// exactly on the −50 floor. Reset leaves it as it is.
    /// </summary>
    public double Noise { get; private set; } = -60;

    /// <summary>The level of the latest frame, 0 to 1 — what the indicator shows.</summary>
    public double Level { get; private set; }

    private readonly List<float> pending = [];
    private readonly List<float> utterance = [];
    private readonly Queue<float[]> before = new();
    private bool speaking;
    private int quietFrames;
    private int loudRun;
    private int sinceGuess;
    /// <summary>
    /// Reset leaves this alone, so utterance numbers keep rising across resets. A phrase dropped as
    /// too short still uses up a number.
    /// </summary>
    private int count;

    private static int Samples(TimeSpan span) => (int)(span.TotalSeconds * Rate);

    /// <summary>Feed audio; get back the phrases that are complete enough to send now.</summary>
    public List<SpeechPiece> Push(ReadOnlySpan<float> samples)
    {
        var ready = new List<SpeechPiece>();
        foreach (var sample in samples) pending.Add(sample);

        int at = 0;
        while (pending.Count - at >= Frame)
        {
            var frame = pending.GetRange(at, Frame).ToArray();
            at += Frame;
            Step(frame, ready);
        }
        // Samples past the last whole frame stay in pending for the next call. They are removed
        // once here rather than frame by frame.
        pending.RemoveRange(0, at);
        return ready;
    }

    /// <summary>End of the sermon — send whatever was still being said.</summary>
    public SpeechPiece? Flush()
    {
        // Reset also drops any partial frame still waiting in pending.
        if (!speaking || utterance.Count < Samples(Shortest))
        {
            Reset();
            return null;
        }
        var final = new SpeechPiece(utterance.ToArray(), true, count);
        Reset();
        return final;
    }

    public void Reset()
    {
        pending.Clear();
        utterance.Clear();
        before.Clear();
        speaking = false;
        quietFrames = loudRun = sinceGuess = 0;
    }

    private void Step(float[] frame, List<SpeechPiece> ready)
    {
        double sum = 0;
        foreach (var s in frame) sum += s * s;
        // This is the frame's mean power in dB. The 1e-12 keeps pure silence at −120 instead of
        // negative infinity.
        double db = 10 * Math.Log10(sum / frame.Length + 1e-12);

        // −60dB and below is an empty bar, 0dB a full one.
        Level = Math.Clamp((db + 60) / 60, 0, 1);

        double threshold = Math.Max(Floor, Noise + Above);
        bool loud = db >= threshold;

        if (!speaking)
        {
            // Only while nobody is speaking, so the speaker never raises it.
            // The drop is fast so a room whose heating cycled off is heard
            // within a second; the rise creeps, so a phrase that runs up to
            // the threshold doesn't drag its own bar up behind it.
            Noise = db < Noise ? Noise + (db - Noise) * 0.2 : Noise + (db - Noise) * 0.005;
            before.Enqueue(frame);
            while (before.Count * Frame > Samples(PreRoll)) before.Dequeue();

            // Three loud frames in a row (60ms) start a phrase, so a single click does not.
            loudRun = loud ? loudRun + 1 : 0;
            if (loudRun >= 3)
            {
                speaking = true;
                count++;
                utterance.Clear();
                // The preroll holds up to 15 frames, including the three that triggered, so the
                // phrase starts up to 300ms before it was detected.
                foreach (var kept in before) utterance.AddRange(kept);
                before.Clear();
                quietFrames = 0;
                sinceGuess = 0;
            }
            return;
        }

        utterance.AddRange(frame);
        sinceGuess += Frame;

        quietFrames = loud ? 0 : quietFrames + 1;
        // A pause ends the phrase. Past six seconds a shorter pause does, so a phrase that runs on
        // cannot keep the caption from moving.
        var endsAt = utterance.Count >= Samples(TimeSpan.FromSeconds(6)) ? Samples(TimeSpan.FromMilliseconds(350)) : Samples(Pause);
        // By default this is 35 quiet frames, or 18 once the phrase is past six seconds.
        bool sentenceEnded = quietFrames * Frame >= endsAt;

        if (sentenceEnded)
        {
            // The pause belongs to what was said, not to the next phrase.
            int cut = Math.Max(0, utterance.Count - quietFrames * Frame + Samples(TimeSpan.FromMilliseconds(200)));
            // Too short, once the preroll is allowed for, to be more than a noise.
            if (cut >= Samples(Shortest) + Samples(PreRoll) / 2)
                ready.Add(new SpeechPiece(utterance.GetRange(0, Math.Min(cut, utterance.Count)).ToArray(), true, count));

            speaking = false;
            utterance.Clear();
            loudRun = 0;
            return;
        }

        if (utterance.Count >= Samples(Longest))
        {
            // No pause for twelve seconds — the quietest moment of the last
            // three, which is still where no one is speaking.
            int cut = Quietest(utterance, utterance.Count - Samples(TimeSpan.FromSeconds(3)),
                utterance.Count - Frame);

            // The quiet frame at the cut and everything after it go to the next utterance number,
            // so no audio is lost between the two pieces.
            ready.Add(new SpeechPiece(utterance.GetRange(0, cut).ToArray(), true, count));

            var rest = utterance.GetRange(cut, utterance.Count - cut);
            utterance.Clear();
            utterance.AddRange(rest);
            count++;
            // The carried-over audio already counts toward the next guess.
            sinceGuess = utterance.Count;
            return;
        }

        // Still speaking: offer a guess from the best speech so far. The full utterance is resent each
        // time, because a shorter or cropped guess breaks Whisper badly. The only way to start a fresh
        // utterance is a silence pause or reaching Longest.
        if (sinceGuess >= Samples(GuessEvery) && utterance.Count >= Samples(TimeSpan.FromSeconds(1)))
        {
            // A guess is not final and carries the same number as the final piece that later
            // replaces it.
            ready.Add(new SpeechPiece(utterance.ToArray(), false, count));
            sinceGuess = 0;
        }
    }

    /// <summary>
    /// This scans whole frames stepping from `from` and never starts before the first frame, so the
    /// cut is never zero. If no frame fits, it returns `to`.
    /// </summary>
    private static int Quietest(List<float> samples, int from, int to)
    {
        int best = to;
        double quietest = double.MaxValue;
        for (int at = Math.Max(Frame, from); at + Frame <= to; at += Frame)
        {
            double sum = 0;
            for (int i = at; i < at + Frame; i++) sum += samples[i] * samples[i];
            if (sum < quietest) { quietest = sum; best = at; }
        }
        return best;
    }
}
