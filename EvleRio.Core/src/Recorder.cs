namespace EvleRio.Core;

/// <summary>
/// Holds the microphone's 16 kHz samples. Between takes only the last few are kept, and a take
/// starts with them, so a word begun as the key goes down isn't clipped.
/// </summary>
public sealed class Recorder(int preRoll)
{
    // Feed runs on the capture thread, Begin and End on the UI thread.
    readonly object gate = new();
    readonly List<float> samples = [];
    bool taking;

    public void Feed(float[] block)
    {
        lock (gate)
        {
            samples.AddRange(block);
            if (!taking && samples.Count > preRoll) samples.RemoveRange(0, samples.Count - preRoll);
        }
    }

    public void Begin()
    {
        lock (gate) taking = true;
    }

    /// <summary>The take, pre-roll first. What was handed back is not handed back again.</summary>
    public float[] End()
    {
        lock (gate)
        {
            taking = false;
            var take = samples.ToArray();
            samples.Clear();
            return take;
        }
    }
}
