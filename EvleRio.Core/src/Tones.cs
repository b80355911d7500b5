namespace EvleRio.Core;

public static class Tones
{
    const double shortNote = 0.055;
    const double shortFade = 0.004;
    const double shortDecay = 38;

    public const float Volume = 0.35f;
    public static readonly TimeSpan AwakeFor = TimeSpan.FromSeconds(60);

    /// <summary>The sound a cue makes: ascending for start, descending for stop.</summary>
    public static double[] Notes(Cue cue) => cue switch
    {
        Cue.Start => [659.3, 987.8],
        Cue.Stop => [987.8, 659.3],
        _ => [392], // a single note
    };

    /// <summary>
    /// Mono samples for a short blip: sine notes with a quick fade-in and an exponential decay.
    /// </summary>
    public static float[] Mono(IReadOnlyList<double> notes, int rate)
    {
        // Samples per note, e.g. 48000 Hz × 0.055 s = 2640.
        var len = (int)(rate * shortNote);
        var s = new float[len * notes.Count];
        var n = 0;
        foreach (var f in notes)
            for (var i = 0; i < len; i++)
            {
                // Time restarts at zero for each note, so every note starts at phase zero with its
                // own fade and decay.
                var t = i / (double)rate;
                // A linear ramp over rate × 0.004 samples (192 at 48000 Hz) avoids a click at the
                // start.
                var fadeIn = Math.Min(1, i / (rate * shortFade));
                // By the end of a note, exp(-0.055 × 38) ≈ 0.12 of full level.
                var decay = Math.Exp(-t * shortDecay);
                // The 0.8 factor, times Volume 0.35, keeps the peak near 0.28.
                s[n++] = (float)(Math.Sin(2 * Math.PI * f * t) * fadeIn * decay * 0.8);
            }
        return s;
    }

    /// <summary>Interleaved, at our volume, in the output device's rate and channel count.</summary>
    public static float[] ForOutput(Cue cue, int rate, int channels)
    {
        var mono = Mono(Notes(cue), rate);
        var stereo = new float[mono.Length * channels];
        for (var i = 0; i < mono.Length; i++)
            for (var c = 0; c < channels; c++)
                stereo[i * channels + c] = mono[i] * Volume;
        return stereo;
    }
}

/// <summary>A one-shot sound the output thread plays out.</summary>
public sealed class CueStream
{
    readonly object gate = new();
    float[] current = [];
    int position;

    public void Play(float[] samples)
    {
        // A new cue replaces one that is still playing.
        lock (gate) { current = samples; position = 0; }
    }

    public int Read(float[] buffer, int offset, int count) =>
        Read(buffer.AsSpan(offset, count));

    public int Read(Span<float> buffer)
    {
        lock (gate)
        {
            // n is the number of unplayed samples that fit in the buffer, and is never negative.
            var n = Math.Max(0, Math.Min(buffer.Length, current.Length - position));
            current.AsSpan(position, n).CopyTo(buffer);
            position += n;
            // It always reports a full buffer, so the output never treats the stream as ended.
            buffer[n..].Clear(); // silence — the stream never runs out
        }
        return buffer.Length;
    }
}
