/*
 * Checks cue sounds and their player. Tones.Notes lists each cue's notes, Mono renders them at a
 * sample rate, and ForOutput scales by Volume and interleaves the channels. CueStream is an
 * endless source that plays the latest cue, then silence.
 */
namespace EvleRio.Core.Tests;

public class TonesTests
{
    [Fact]
    public void Cues_are_short_blips_rising_for_start_and_falling_for_stop()
    {
        Assert.True(Tones.Notes(Cue.Start)[0] < Tones.Notes(Cue.Start)[1]);
        Assert.Equal(Tones.Notes(Cue.Start).Reverse(), Tones.Notes(Cue.Stop));
        Assert.Single(Tones.Notes(Cue.Cancel));

        var mono = Tones.Mono(Tones.Notes(Cue.Start), 48_000);
        // Two notes of 2640 samples each at 48 kHz is 0.055 s per note. The render starts at 0 and
        // peaks between 0.5 and 0.8.
        Assert.Equal(2 * 2640, mono.Length);
        Assert.Equal(0f, mono[0]);
        Assert.InRange(mono.Max(Math.Abs), 0.5f, 0.8f);

        var stereo = Tones.ForOutput(Cue.Start, 48_000, 2);
        Assert.Equal(mono.Length * 2, stereo.Length);
        // Interleaved stereo: mono sample 100 lands at indexes 200 and 201, scaled by Volume.
        Assert.Equal(mono[100] * Tones.Volume, stereo[200]);
        Assert.Equal(stereo[200], stereo[201]);
    }

    [Fact]
    public void The_cue_stream_plays_a_cue_once_then_silence_and_never_ends()
    {
        var stream = new CueStream();
        var buffer = new float[4];
        // Before any Play, Read fills zeros and still returns the full count.
        Assert.Equal(4, stream.Read(buffer, 0, 4));
        Assert.All(buffer, s => Assert.Equal(0f, s));

        stream.Play([1, 2, 3, 4, 5, 6]);
        Assert.Equal(4, stream.Read(buffer.AsSpan()));
        Assert.Equal([1f, 2, 3, 4], buffer);
        stream.Read(buffer, 0, 4);
        Assert.Equal([5f, 6, 0, 0], buffer);

        stream.Play([7, 8, 9]);
        stream.Read(buffer, 1, 2);
        // Read writes only inside the given range, so buffer[0] keeps 5.
        Assert.Equal([5f, 7, 8, 0], buffer);
        // A new Play drops the unplayed 9, so the next read gives 1, then zeros.
        stream.Play([1]);
        stream.Read(buffer, 0, 4);
        Assert.Equal([1f, 0, 0, 0], buffer);
    }
}
